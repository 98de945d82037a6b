using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Gives each user a primary team that it can have: the current one while it still qualifies,
/// else the first team (by id) that qualifies, else none.
/// </summary>
public class PrimaryTeamUpdater
{
    private readonly IUserDatabase _userDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly IUserService _userService;

    public PrimaryTeamUpdater(IUserDatabase userDatabase, TeamDatabase teamDatabase, IUserService userService)
    {
        _userDatabase = userDatabase;
        _teamDatabase = teamDatabase;
        _userService = userService;
    }

    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        var teams = (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).OrderBy(t => t.Id).ToArray();
        foreach (var user in await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
        {
            var eligible = teams.Where(t => t.CanBePrimaryTeamForUser(user.UserId)).ToArray();
            var primaryTeamId = eligible.Any(t => t.Id == user.PrimaryTeamId)
                ? user.PrimaryTeamId
                : eligible.FirstOrDefault()?.Id;
            if (primaryTeamId != user.PrimaryTeamId)
            {
                await _userService.SetPrimaryTeamAsync(user.UserId, primaryTeamId, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
