/*
 * Maintains user accounts in the user database: it renames users whose usernames collide when case
 * is ignored, and it resets passwords either after checking a reset secret or without any check.
 * Each method runs inside a profiler task for its whole duration. Both reset methods need a
 * password, token and cookie secret, and they look up one user by type and key. They hash the
 * password, encrypt the token and cookie secret, then save and return the updated user, or return
 * null when the lookup or the secret check fails.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
	{
		using var task = Profiler.Task(nameof(UserService) + "." + nameof(RenameDuplicateUsernames));
		// Users with a null username are left out, and only groups with two or more members go on
		// to renaming; for example "Ann" and "ann" share one group.
		var usersByUsername = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
			.Where(u => u.Username != null)
			.GroupBy(u => u.Username!, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(g => g.Key, g => g.ToArray())
			.Where(kv => kv.Value.Length > 1);

		foreach (var (username, users) in usersByUsername)
		{
			// Under Windows authentication, the user whose display name matches the Windows
			// account keeps the name; otherwise, or if none matches, the first user in the group
			// keeps it.
			var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
				? _windowsUserFinder.Find(username)
				: null;
			var activeUser = (windowsUser != null
				? users.SingleOrDefault(u => windowsUser.Name?.Match(u.DisplayName) ?? false)
				: null) ?? users[0];
			int i = 0;
			foreach (var user in users.Where(u => u != activeUser))
			{
				// Each renamed user gets its own username plus a suffix, so three extra copies of
				// "ann" become "ann_old", "ann_old1" and "ann_old2".
				var oldUsername = user.Username! + "_old" + (i == 0 ? "" : i.ToString());
				await _userDatabase.SaveAsync(user.Update(oldUsername, user.DisplayName, user.UserKey, null), cancellationToken).ConfigureAwait(false);
				ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {oldUsername}.");
				i += 1;
			}
		}
	}

	public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
	{
		using var task = Profiler.Task(nameof(UserService) + "." + nameof(ResetPasswordAsync));
		if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret)
			|| string.IsNullOrEmpty(manicTimeUser.Password)
			|| string.IsNullOrEmpty(manicTimeUser.Token)
			|| string.IsNullOrEmpty(manicTimeUser.CookieSecret)
			)
		{
			throw new ArgumentException("ResetPassword arguments are missing.");
		}

		var user = (await _userDatabase.GetAsync(
			UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
		// The stored secret is decrypted before it is compared, and a missing user, a missing
		// stored secret or a mismatch all return null.
		if (user?.PasswordResetSecret == null || !ResetSecretsEqual(TripleDesCipher.Decrypt(user.PasswordResetSecret), manicTimeUser.PasswordResetSecret!))
			return null;

		var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password!);
		var token = TripleDesCipher.Encrypt(manicTimeUser.Token!);
		var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret!);
		var resetted = user.ResetPassword(hashedPassword, token, cookieSecret);
		return await _userDatabase.SaveAsync(resetted, cancellationToken).ConfigureAwait(false);
	}

	public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
	{
		using var task = Profiler.Task(nameof(UserService) + "." + nameof(ResetPasswordHardAsync));
		if (string.IsNullOrEmpty(manicTimeUser.Password)
			|| string.IsNullOrEmpty(manicTimeUser.Token)
			|| string.IsNullOrEmpty(manicTimeUser.CookieSecret)
			)
		{
			throw new ArgumentException("ResetPasswordHard arguments are missing.");
		}

		var user = (await _userDatabase.GetAsync(
			UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
		if (user == null)
			return null;

		var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password!);
		var token = TripleDesCipher.Encrypt(manicTimeUser.Token!);
		var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret!);
		var resetted = user.ResetPasswordHard(hashedPassword, token, cookieSecret);
		return await _userDatabase.SaveAsync(resetted, cancellationToken).ConfigureAwait(false);
	}

	private static bool ResetSecretsEqual(string? stored, string given)
	{
		if (stored == null)
			return false;
		// FixedTimeEquals returns false when the lengths differ, and for equal lengths its running
		// time does not depend on where the bytes differ.
		return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(stored), Encoding.UTF8.GetBytes(given));
	}
}
