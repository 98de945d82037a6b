/*
 * Groups items by the team each one resolves to, dropping items whose team is null so no group
 * ever has a null key.
 */
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamAggregationExtensions
{
    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(
        this IEnumerable<T> source,
        Func<T, ServerUser> getUser,
        IReadOnlyDictionary<int, Team> teamById)
    {
        return source.GroupByPrimaryTeam(a =>
        {
            var user = getUser(a);
            // A null user, a user without a primary team id, or an id missing from teamById all
            // yield null, which the overload below filters out.
            if (user?.PrimaryTeamId is not null)
            {
                return teamById.GetValueOrDefault(user.PrimaryTeamId.Value);
            }

            return null;
        });
    }

    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(
        this IEnumerable<T> source,
        Func<T, Team?> getPrimaryTeam)
    {
        return source
            .Select(a => new { Item = a, Team = getPrimaryTeam(a) })
            .Where(a => a.Team != null)
            .GroupBy(a => a.Team!, a => a.Item);
    }
}
