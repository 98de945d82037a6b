/*
 * Manages ManicTime server user accounts: checking whether an operation is allowed on a user,
 * deactivating users, creating ManicTime users under the license seat limit, and changing a user's
 * email. Deactivation and email changes look the user up in _userDatabase, derive an updated value
 * from it and save that value. Creation builds a new user value and saves it. Permission checks
 * and user creation both call IsUserCountBelowLicenseLimitAsync, so the seat count at the time of
 * the call affects their result. The lock secret and regenerated tokens are encrypted with
 * TripleDesCipher before they are saved.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Builds the full set of allowed operations for the target user from the authentication
        /// type, the caller's id and the license headroom, then checks whether the requested
        /// operation is in that set. The seat count is queried again on every call.
        /// </summary>
        public async Task<bool> CheckAllowedOperationsAsync(
            int currentUserId,
            ServerUser user,
            ServerUserOperation serverUserOperation,
            CancellationToken cancellationToken)
        {
            var authType = _globalAppSettings.GetSnapshot()
                .AuthenticationType();

            var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken)
                .ConfigureAwait(false);

            var usersOperationBuilder = new UsersAllowedOperationsBuilder(
                new UserAllowedOperationsBuilder(authType, currentUserId, isUserCountBelowLicenseLimit)
            );

            return usersOperationBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
        }

        public async Task<ServerUser> DeactivateAsync(
            ServerUser serverUser,
            CancellationToken cancellationToken)
        {
            // Finds the user by user type and key, not by id. SingleOrDefault throws if more than
            // one row matches.
            var user = (await _userDatabase.GetAsync(
                     UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey),
                     cancellationToken)
                .ConfigureAwait(false))
                .SingleOrDefault();
            if (user == null)
            {
                // A missing user is reported as null rather than as an exception, so callers must
                // check for it.
                return null;
            }

            // Deactivate returns a new value. The method returns the value that SaveAsync gives
            // back.
            var userUpdated = user.Deactivate();
            return await _userDatabase.SaveAsync(userUpdated, cancellationToken)
                .ConfigureAwait(false);
        }

        private async Task<ServerUser> CreateUserWithSeatRuleAsync(
            IUserSource manicTimeUser,
            CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.CreateUserAsync");

            // The cast throws InvalidCastException when the source is not a ManicTimeUser.
            var user = (ManicTimeUser)manicTimeUser;

            // Nothing is stored unless the lock secret and username are non-empty and the email
            // validates.
            if (string.IsNullOrEmpty(user.LockSecret) ||
                string.IsNullOrEmpty(user.Username) ||
                user.ValidateEmail() == false)
            {
                throw new ArgumentException($"CreateUser arguments are invalid or missing.");
            }

            var encryptedLockSecret = TripleDesCipher.Encrypt(user.LockSecret);

            var serverUser = ServerUser.CreateNew(
                "ManicTime",
                userKey: user.UserKey,
                username: user.Username,
                displayName: user.DisplayName,
                authenticationSource: null,
                authenticationToken: null,
                authenticationKey: null,
                authenticationData: null,
                lockSecret: encryptedLockSecret,
                isServerAdministrator: 0,
                password: null);

            // When the license is full, the user is still created and saved, but in archived form.
            var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken)
                .ConfigureAwait(false);
            if (!isUserCountBelowLicenseLimit)
            {
                serverUser = serverUser.Archive();
            }

            return await _userDatabase.SaveAsync(serverUser, cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task ChangeUserEmailAsync(
            int userId,
            string email,
            CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.ChangeUserEmailAsync");

            var user = (await _userDatabase.GetAsync(
                     UserDatabaseQuery.All.WithUserIds(userId),
                     cancellationToken)
                .ConfigureAwait(false))
                .SingleOrDefault();
            if (user == null)
            {
                throw new NotFoundException($"User with id {userId} could not be found.");
            }

            switch (user.UserType)
            {
                // For ManicTime users the email becomes both the username and the key. Windows
                // users keep their identity fields and store the email in authenticationSource.
                case "ManicTime":
                    user = user.Update(username: email, displayName: user.Name, userKey: email, authenticationSource: null);
                    break;
                case "Windows":
                    user = user.Update(username: user.Username, displayName: user.DisplayName, userKey: user.UserKey, authenticationSource: email);
                    break;
                default:
                    // Any other user type is rejected.
                    throw new UserNotFoundException();
            }

            // When a password is set, ResetPasswordHard receives the existing password and two
            // newly generated tokens, each encrypted.
            if (user.Password != null)
            {
                user = user.ResetPasswordHard(user.Password, TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
            }

            // The save uses CancellationToken.None, so once execution reaches this line the
            // caller's token cannot cancel the write.
            await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);
            _logger.LogInformation("User updated: {User.UserId},{User.UserKey},{User.Username}", user.UserId, user.UserKey, user.Username);
        }
    }
}
