/*
 * Implements the SQL-backed part of the user service: building user sources, deactivating users
 * who forget their password, removing per-user data through stored procedures, checking the
 * license user limit, and working out which operations the current user may perform on given
 * users. Each database step opens its own context through CreateContextAsync and disposes it when
 * the method ends. Permission checks all go through one query, so CheckAllowedOperationsAsync
 * agrees with the dictionary built by GetAllowedOperationsAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.EntityFrameworkCore;

namespace Oblatix.ManicTime.Server.Users {
    public partial class UserService: IUserService {
        public IUserSource
            CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null,
                string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null) {
            // Only constructs the user object from the given values; nothing here stores it.
            return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret,
                passwordResetSecret);
        }

        public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser,
            CancellationToken cancellationToken) {
            // The user is deactivated and saved before the lock secrets are regenerated.
            var user = await DeactivateAsync(manicTimeUser, cancellationToken);
            // The returned user is the instance DeactivateAsync produced, so callers receive it in
            // its deactivated state.
            await GenerateNewLockSecretsAsync(user, cancellationToken);
            return user;
        }

        [SupportedOSPlatform("windows")]
        private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user,
            CancellationToken cancellationToken) {
            var details = await ActiveDirectoryHelper.GetUserDetailsAsync(user.SecretKey);
            // A null lookup leaves the display name unchanged; the lookup is keyed by the user's
            // SecretKey and only the display name is copied back.
            if (details != null) user.DisplayName = details.Value.DisplayName;
        }

        private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken) {
            await using var context = await CreateContextAsync();
            await context.Database.ExecuteSqlInterpolatedAsync(
                $"EXEC dbo.spUser_RemoveAllUserReferences @UserId = {user.UserId}", cancellationToken);
            // These resets run only after the procedure completes and are then saved by
            // UpdateAsync, so the user looks like one who has never logged on.
            user.LastLogOnDateTime = null;
            user.IsFirstLogOn = true;
            await UpdateAsync(user, cancellationToken);
        }

        private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken) {
            await using var context = await CreateContextAsync();
            await context.Database.ExecuteSqlInterpolatedAsync(
                $"EXEC dbo.spUser_DeleteCustomWorkTimeSettings @UserId = {userId}",
                cancellationToken);
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken) {
            await using var context = await CreateContextAsync();
            await context.Database.ExecuteSqlInterpolatedAsync(
                $"EXEC dbo.spUser_DeleteUserTimelines @UserId = {userId}",
                cancellationToken);
        }

        public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default) {
            var licenseInfo = LicenseController.GetLicenseInfo();
            var userCount = await GetUserCountAsync(true, cancellationToken);

            // True when the license does not count server users; otherwise the count must stay
            // strictly under the limit, so a limit of 10 with 9 counted users gives true and with
            // 10 gives false.
            return !licenseInfo.AreServerUsersCounted || licenseInfo.LicensedServerUserCount > userCount;
        }

        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
            IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default) {
            await using var context = await CreateContextAsync();
            // Rows for the current user keep only operations flagged IsAllowedForSelf; rows for
            // any other user keep only the five listed operations. SqlQuery sends the interpolated
            // currentUserId as a SQL parameter rather than as literal text.
            var collection = await context.Database.SqlQuery<ServerUserAllowedOperation>($"""
                SELECT
                    su.[UserId],
                    aop.[ServerUserOperation],
                    aop.[IsAllowedForSelf]
                FROM @ServerUsers su
                CROSS JOIN @AllowedOperations aop
                WHERE (aop.[IsAllowedForSelf] = 1 AND su.[UserId] = {currentUserId})
                OR (su.[UserId] != {currentUserId}
                    AND aop.[ServerUserOperation] IN (
                        'UpdateOtherUsersSettings', 'SetUserPasswordHardReset', 'EditOtherUsersGroups',
                        'EditOtherUsersTags', 'ChangeLoggedInUsersPassword'))
                """).ToArrayAsync(cancellationToken: cancellationToken);
            // Grouping gives one set per user id; a user with no matching rows gets no key at all.
            return collection.GroupBy(x => x.UserId)
                .ToDictionary(x => x.Key, v => (IReadOnlySet<ServerUserOperation>)v.Select(x => x.ServerUserOperation)
                                                                                   .ToHashSet());
        }

        public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId,
            ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default) {
            var allowed = await GetAllowedOperationsAsync([user], currentUserId, cancellationToken);
            // A missing key means no operation is allowed, so the result is false rather than an
            // exception.
            return allowed.TryGetValue(user.UserId, out var operations) && operations.Contains(serverUserOperation);
        }
    }
}
