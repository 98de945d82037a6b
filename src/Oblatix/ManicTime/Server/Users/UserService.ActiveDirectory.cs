/*
 * Refreshes a stored user's username, display name and e-mail from the Windows account with the
 * same security identifier. This happens only when the configured authentication type is Windows,
 * and the user is saved only if something changed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	[SupportedOSPlatform("windows")]
	private async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
	{
		using var profile = Profiler.Task($"{nameof(UserService)}.{nameof(UpdateNameFromActiveDirectory)}");
		var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
			? _windowsUserFinder.FindBySecurityId(user.UserKey)
			: null;

		if (windowsUser == null)
		{
			return;
		}

		var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
		// A null name or e-mail from the directory counts as no change and keeps the stored value,
		// as the Update call below also does.
		if ((userDetails.Name == null || user.DisplayName == userDetails.Name) &&
		    user.Username == windowsUser.Username &&
		    (userDetails.Email == null || user.Email == userDetails.Email))
		{
			return;
		}

		await _userDatabase.SaveAsync(user.Update(
			windowsUser.Username, userDetails.Name ?? user.DisplayName, user.UserKey, userDetails.Email ?? user.Email), cancellationToken).ConfigureAwait(false);
	}
}
