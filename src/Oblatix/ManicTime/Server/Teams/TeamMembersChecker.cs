using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Teams;

public class TeamMembersChecker(IUserAccessor userAccessor, IAuthorizationTokenAccessor authorizationTokenAccessor, TeamDatabase teamDatabase)
{
    /// <summary>
    /// The other members of the current user's teams, when the token allows the operation over
    /// team members; else none.
    /// </summary>
    public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        var user = userAccessor.User;
        if (user == null || !authorizationTokenAccessor.Token.IsAuthorizedForTeamMembers(operation))
        {
            return [];
        }

        var teams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return teams.Where(t => t.Members.Any(m => m.UserId == user.UserId))
            .SelectMany(t => t.Members)
            .Where(m => m.UserId != user.UserId)
            .ToArray();
    }
}
