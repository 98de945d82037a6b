/*
 * Works out which users the current user may see, optionally narrowed to a given list of user ids,
 * where null means every user. With multitenancy on, only the current user is ever returned.
 * Otherwise users are loaded from the user database. They are returned in full when the token
 * allows ViewUsers, or else filtered down to the current user plus the other team members the
 * current user is authorized to view.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

#pragma warning disable CA1822

namespace Oblatix.ManicTime.Server.Users.Filtering;

public class VisibleUsersChecker
{
	private readonly IUserAccessor _userAccessor;
	private readonly IUserDatabase _userDatabase;
	private readonly IMultitenancySettings _multitenancySettings;
	private readonly TeamMembersChecker _teamMembersChecker;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

	public VisibleUsersChecker(IAuthorizationTokenAccessor authorizationTokenAccessor,
		IUserAccessor userAccessor, IUserDatabase userDatabase, IMultitenancySettings multitenancySettings,
		TeamMembersChecker teamMembersChecker)
	{
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_userAccessor = userAccessor;
		_userDatabase = userDatabase;
		_multitenancySettings = multitenancySettings;
		_teamMembersChecker = teamMembersChecker;
	}

	public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
	{
		return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
	}

	public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[] userIdsToCheck, CancellationToken cancellationToken = default)
	{
		// An empty list returns nothing without any lookup, while null skips this check and means
		// all users.
		if (userIdsToCheck?.Length == 0)
		{
			return [];
		}

		if (_multitenancySettings.Enabled)
		{
			return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId)
				? [_userAccessor.User]
				: [];
		}

		// Asking only for oneself needs no database or permission check.
		if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
		{
			return [_userAccessor.User];
		}

		var users = userIdsToCheck == null
			? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
			: await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

		if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
		{
			// authorized to view all users
			return users;
		}

		var otherTeamMembers = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false);
		// Example: ids [3, 7, 9], current user 3 and team members [9] give the set {9, 3}, so
		// users 3 and 9 are returned if the database found them.
		var returnUserIds = otherTeamMembers.Select(a => a.UserId).Append(_userAccessor.User.UserId).ToHashSet();

		return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
	}
}
