/*
 * Clears stale password-reset data from users: it loads every user, picks those holding a reset
 * secret whose reset date is missing or older than one day, and saves each one back with the reset
 * removed.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
	{
		using (Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync", null))
		{
			// A reset made 30 hours ago gives 1.25 days and is removed. One made exactly 24 hours
			// ago gives 1.0 and is kept. A secret with no date counts as expired.
			var users = (await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false)).Where(a =>
				a.PasswordResetSecret != null &&
				(a.PasswordResetDate == null ||
				Clock.System.DateTimeNow().Subtract(a.PasswordResetDate.Value).TotalDays > 1));

			foreach (var user in users)
			{
				// Saves run one at a time, so cancelling partway leaves the earlier users already
				// saved.
				await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
