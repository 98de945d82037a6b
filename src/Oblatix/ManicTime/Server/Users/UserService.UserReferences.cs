/*
 * Deletes everything tied to a user, then the user record itself. The first group of deletions
 * runs inside a scope created from a user context built for this user: timelines, server roles,
 * leaves, notifications and annual leaves go here. In multitenant mode this group also clears
 * tenant-wide leave types, tag combination lists and every assignment. After that scope is
 * disposed, the user is removed from teams, and their work-time settings, screenshots and
 * User-scoped settings are deleted. Outside multitenant mode, only this user's assignments are
 * deleted.
 */
using System.Security;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Assignments;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// The user record is deleted last, so an exception from any earlier await leaves the record in
    /// place with part of its data already removed.
    /// </summary>
    private async Task RemoveAllUserReferences(
        ServerUser user,
        CancellationToken cancellationToken)
    {
        using var p = Profiler.Task("UserService.RemoveAllUserReferences");

        // The context carries AuthorizationToken.NotSet and the user's own settings scope; the
        // scope created from it stays open only until the multitenant branch finishes.
        var userContext = new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId));
        using (var sys =
                   _userContextScopeFactory
                       .Create(userContext))
        {
            await DeleteUserTimelinesAsync(user.UserId, cancellationToken)
                .ConfigureAwait(false);
            await _serverRoleDatabase
                .RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);

            await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
            await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

            // Every annual leave is loaded and filtered in memory by user id, so this step's cost
            // grows with the total number of leaves, not just this user's.
            var annualLeaves = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                .Where(l => user.UserId.Equals(l.User.UserId))
                .ToArray();

            foreach (var leave in annualLeaves)
            {
                // Each delete receives CancellationToken.None, so cancelling the method's token
                // does not abort a delete the loop has already started.
                await _annualLeaveDatabase
                    .DeleteAsync(leave.Id, CancellationToken.None)
                    .ConfigureAwait(false);
            }

            if (_multitenancySettings.Enabled)
            {
                // This branch deletes data for the whole tenant, not rows filtered by this user.
                await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                using var assignmentUpdater = await _assignmentUpdaterFactory
                                       .CreateAsync(cancellationToken)
                                       .ConfigureAwait(false)
                    ;

                // DeleteAll only changes the updater's pending state; nothing is stored until
                // CommitAsync runs.
                assignmentUpdater.DeleteAll();

                await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false)
                    ;
            }
        }

        // Remove user from any teams they are a member of
        var allTeams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var team in allTeams)
        {
            // Only teams that contain the user are saved, each replaced by the team that
            // RemoveMember returns.
            if (team.Members.Any(m => m.UserId.Equals(user.UserId)))
            {
                await _teamDatabase
                    .SaveAsync(team.RemoveMember(user.UserId), cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken)
            .ConfigureAwait(false);

        await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken)
            .ConfigureAwait(false);

        // Remove settings
        using (var settings = await _globalAppSettings
                                  .GetUpdaterAsync(new[] { new SettingsScope("User", user.UserId.ToString()) },
                                      cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            // Every root key found in this user's User scope is deleted; nothing is stored until
            // the commit below.
            foreach (var rootKey in settings.GetAllRootKeys())
            {
                settings.Delete(rootKey);
            }

            // The email-report cleanup runs on the same updater, so a single CommitAsync stores it
            // together with the key deletions.
            settings.CollectUserEmailReportGarbage(user.UserId, _logger, _timeProvider);

            await settings.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        if (!_multitenancySettings.Enabled)
        {
            using var assignmentUpdater = await _assignmentUpdaterFactory
                                              .CreateAsync(cancellationToken)
                                              .ConfigureAwait(false)
                ;

            // Unlike the multitenant branch, only assignments whose UserId matches this user are
            // removed.
            assignmentUpdater.DeleteRange(a => a.UserId == user.UserId);

            await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false)
                ;
        }

        await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
    }
}
