/*
 * Applies single-user updates to stored user records, plus a loop that refreshes names from Active
 * Directory. Each update method follows the same path: query _userDatabase for matching users,
 * take the single match, build the changed user through a method on ServerUser, assign that result
 * back to the local variable, and save it through _userDatabase. Unlocking also checks the stored
 * lock secret against the caller's before hashing the new password and encrypting the token and
 * cookie secret.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
        {
            using var task = Profiler.Task("UserService.SetPrimaryTeamAsync", null);

            var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false);
            // SingleOrDefault yields null when no user matches and throws if the query returns
            // more than one.
            var serverUser = serverUsers.SingleOrDefault();
            // A missing user returns null rather than throwing, unlike SetMailErrorAsync.
            if (serverUser == null) return null;
            serverUser = serverUser.SetPrimaryTeamId(primaryTeamId);
            return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using var task = Profiler.Task("UserService.UnlockUserAsync", null);

            // The cast throws InvalidCastException for any source that is not a ManicTimeUser.
            var mtUser = (ManicTimeUser)user;
            if (string.IsNullOrEmpty(mtUser.LockSecret) || string.IsNullOrEmpty(mtUser.Password) || string.IsNullOrEmpty(mtUser.Token) || string.IsNullOrEmpty(mtUser.CookieSecret))
            {
                throw new ArgumentException("UnlockUser arguments are missing.");
            }

            var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(mtUser.UserType, mtUser.UserKey), CancellationToken.None).ConfigureAwait(false);
            var serverUser = serverUsers.SingleOrDefault();
            // The stored lock secret is kept encrypted, so it is decrypted before being compared
            // with the supplied one; a missing user, a user without a lock secret, or a mismatch
            // all return null.
            if (serverUser == null || serverUser.LockSecret == null || !ResetSecretsEqual(TripleDesCipher.Decrypt(serverUser.LockSecret), mtUser.LockSecret)) return null;

            var passwordHash = _passwordHasher.HashPassword(mtUser.Password);
            var authToken = TripleDesCipher.Encrypt(mtUser.Token);
            var cookieValue = TripleDesCipher.Encrypt(mtUser.CookieSecret);
            // Unlock receives the password only as a hash, and the token and cookie secret only as
            // TripleDesCipher ciphertext.
            var result = serverUser.Unlock(passwordHash, authToken, cookieValue);
            return await _userDatabase.SaveAsync(result, cancellationToken).ConfigureAwait(false);
        }

        public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
        {
            using var task = Profiler.Task("UserService.SetMailErrorAsync", null);

            var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
            var serverUser = serverUsers.SingleOrDefault();
            if (serverUser == null) throw new ArgumentException($"User with id {userId} could not be found.");
            // A mail error is recorded only for ManicTime users that still carry a lock secret;
            // any other user makes these checks throw.
            if (serverUser.UserType != "ManicTime") throw new InvalidOperationException("Invalid user type");
            if (string.IsNullOrEmpty(serverUser.LockSecret)) throw new InvalidOperationException("Invalid user active status.");

            serverUser = serverUser.SetMailError(mailError);
            await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
        }

        public async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            using var task = Profiler.Task("UserService.UpdateNamesFromActiveDirectory", null);

            // Users are updated one at a time, each awaited before the next starts.
            foreach (var user in users)
            {
                await UpdateNameFromActiveDirectory(user, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
