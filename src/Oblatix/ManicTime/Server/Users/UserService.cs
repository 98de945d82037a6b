using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>
    /// Class that is used as a service layer for UserDatabase class.
    /// It adds additional logic that is required: firing events, password hashing, checks.
    /// </summary>
    public partial class UserService : IUserService
    {
        private readonly IUserDatabase _userDatabase;
        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly LeaveService _leaveService;
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        private readonly IWindowsUserFinder _windowsUserFinder;
        private readonly ITimelineService _timelineService;
        private readonly PasswordHasher _passwordHasher;
        private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ILogger<UserService> _logger;
        private readonly TokenGenerator _tokenGenerator;
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly NotificationService _notificationService;
        private readonly TagCombinationListDatabase _tagCombinationListDatabase;
        private readonly AnnualLeaveDatabase _annualLeaveDatabase;
        private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
        private readonly TimeProvider _timeProvider;
        private readonly LicenseResolver _licenseReader;

        public bool CanEditUsers => true;

        private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);

        public UserService(
            IUserDatabase userDatabase,
            ServerRoleDatabase serverRoleDatabase,
            TeamDatabase teamDatabase,
            LeaveService leaveService,
            LeaveTypeDatabase leaveTypeDatabase,
            IWindowsUserFinder windowsUserFinder,
            ITimelineService timelineService,
            PasswordHasher passwordHasher,
            ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
            GlobalAppSettings globalAppSettings,
            ILogger<UserService> logger,
            TokenGenerator tokenGenerator,
            IUserContextScopeFactory userContextScopeFactory,
            IMultitenancySettings multitenancySettings,
            NotificationService notificationService,
            IServiceProvider serviceProvider,
            TagCombinationListDatabase tagCombinationListDatabase,
            AnnualLeaveDatabase annualLeaveDatabase,
            AssignmentUpdaterFactory assignmentUpdaterFactory,
            TimeProvider timeProvider
        )
        {
            _userDatabase = userDatabase;
            _serverRoleDatabase = serverRoleDatabase;
            _teamDatabase = teamDatabase;
            _leaveService = leaveService;
            _leaveTypeDatabase = leaveTypeDatabase;
            _windowsUserFinder = windowsUserFinder;
            _timelineService = timelineService;
            _passwordHasher = passwordHasher;
            _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
            _globalAppSettings = globalAppSettings;
            _logger = logger;
            _tokenGenerator = tokenGenerator;
            _userContextScopeFactory = userContextScopeFactory;
            _multitenancySettings = multitenancySettings;
            _notificationService = notificationService;
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _annualLeaveDatabase = annualLeaveDatabase;
            _assignmentUpdaterFactory = assignmentUpdaterFactory;
            _timeProvider = timeProvider;
            // LicenseResolver is taken from the service provider instead of the constructor
            // parameters.
            _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
        }

        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            // The user row is removed first, then each store's data for that id, and tag
            // assignments last. The steps are not wrapped together, so if one throws, the earlier
            // deletions stay and the later ones are not run.
            await _userDatabase.DeleteAsync(userId, cancellationToken);
            await _timelineService.DeleteUserDataAsync(userId, cancellationToken);
            await _screenshotsDiagnosticsService.DeleteUserData(userId, cancellationToken);
            await _serverRoleDatabase.RemoveForUserAsync(userId, cancellationToken);
            await _teamDatabase.RemoveUserRefForUserAsync(userId, cancellationToken);
            await _leaveService.DeleteUserDataAsync(userId, cancellationToken);
            await _tagCombinationListDatabase.DeleteUserAsync(userId, cancellationToken);
            await _annualLeaveDatabase.DeleteUserDataAsync(userId, cancellationToken);

            await UnassignAssignedTagsAsync(userId, cancellationToken);
        }

        /// <summary>
        /// Removes all references to user and then user, which is deleted on all users.
        /// </summary>
        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            var deletedUsers = await _userDatabase.GetAllDeletedUsersAsync(cancellationToken);
            foreach (var userId in deletedUsers.Select(u => u.Id))
            {
                // Each deleted user is purged in turn through DeleteAsync. The token is checked
                // only by the calls it is passed to.
                await DeleteAsync(userId, cancellationToken);
            }
        }

        /// <summary>
        /// Iterates over all users in the provided list. If user is still not disabled, it will disable it, if it does not exist in active directory any more.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            foreach (var manicTimeUser in users)
            {
                (WindowsUser windowsUser, UserSearchError? error) = _windowsUserFinder.FindByName(manicTimeUser.Username);

                // Only users the directory cannot find are touched. Users that are found are left
                // unchanged, and this method never reactivates anyone.
                if (windowsUser == null)
                {
                    // we only care if an error other than user not found occurs
                    if (error.HasValue && error.Value != UserSearchError.UserNotFound)
                        _logger.LogWarning($@"An error occurred while trying to search for '{manicTimeUser.Username}' Windows user with active directory, error: {error}.");

                    // ActiveDirectory user no longer exists
                    if (!manicTimeUser.IsInactive && error is null or UserSearchError.UserNotFound)
                    {
                        // The current IsSuperAdmin value is passed on, so only the inactive flag
                        // changes.
                        var userUpdate = new UserUpdate(manicTimeUser.IsSuperAdmin)
                        {
                            IsInactive = true
                        };
                        await _userDatabase.UpdateAsync(manicTimeUser.Id, userUpdate, cancellationToken);
                    }
                }

            }
        }

        /// <summary>
        /// Iterates over all the windows active users and checks if some has the same user name with another GUID or has the same SID with another user name.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            // Only active users (GetAllAsync(false)) are checked, and of those only
            // Windows-sourced ones.
            var activeUsers = await _userDatabase.GetAllAsync(false).ToArrayAsync(cancellationToken);
            var windowsUsersInDomain = activeUsers.Where(u => u.GetUserSourceType() == UserSourceType.Windows).ToArray();

            // Keep track of which users in database we checked by GUID
            HashSet<string> checkedUsersAsGuids = [];

            // Iterate through all windows users. Find out if a user with a different GUID exists.
            foreach (var windowsUser in windowsUsersInDomain)
            {
                // Users without a GUID cannot be compared by GUID and are left for the SID pass.
                if (string.IsNullOrEmpty(windowsUser.ObjectGuid))
                    continue;

                if (checkedUsersAsGuids.Contains(windowsUser.ObjectGuid))
                    continue;

                // A clash means another user, not renamed in this run, has the same username but a
                // different GUID. The current user is the one renamed, and its GUID is left as is.
                var duplicateUserAsGuid = windowsUsersInDomain.FirstOrDefault(u => u.Username == windowsUser.Username && u.ObjectGuid != windowsUser.ObjectGuid && !checkedUsersAsGuids.Contains(u.ObjectGuid));
                if (duplicateUserAsGuid != null)
                {
                    // Rename username for the windowsUser with the same GUID, so now we will have two different users with unique user names
                    string newUsername = await FindNewUsernameAsync(windowsUser.Username, u => u.Username, cancellationToken);
                    await _userDatabase.UpdateAsync(windowsUser.Id, new UserUpdate(windowsUser.IsSuperAdmin) { Username = newUsername, UpdateObjectGuid = false }, cancellationToken);
                    checkedUsersAsGuids.Add(windowsUser.ObjectGuid);
                }
            }

            // Iterate through all windows users. Find out if a user with a different SID exists.
            HashSet<string?> checkedUserAsSids = [];
            // Users renamed in the GUID pass are left out, so no user is renamed twice in one run.
            var windowsUsersInDomainExceptChecked = windowsUsersInDomain.Where(u => !checkedUsersAsGuids.Contains(u.ObjectGuid)).ToArray();
            foreach (var windowsUser in windowsUsersInDomainExceptChecked)
            {
                if (string.IsNullOrEmpty(windowsUser.ObjectSid))
                    continue;

                if (checkedUserAsSids.Contains(windowsUser.ObjectSid))
                    continue;

                // A clash here means the same SID under a different username.
                var duplicateUserAsSid = windowsUsersInDomainExceptChecked.FirstOrDefault(u => u.Username != windowsUser.Username && u.ObjectSid == windowsUser.ObjectSid);
                if (duplicateUserAsSid != null)
                {
                    // Rename username for the windowsUser with the same SID, so now we will have two different users with unique user names
                    string newUsername = await FindNewUsernameAsync(windowsUser.Username, u => u.Username, cancellationToken);
                    await _userDatabase.UpdateAsync(windowsUser.Id, new UserUpdate(windowsUser.IsSuperAdmin) { Username = newUsername, UpdateObjectGuid = false }, cancellationToken);
                    checkedUserAsSids.Add(windowsUser.ObjectSid);
                }
            }
        }

        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            var result = new List<ServerUser>();
            foreach (var userSource in userSources)
            {
                var user = await GetOrCreateUserAsync(userSource, cancellationToken);
                result.Add(user.User);
            }

            // Users are returned in the same order as the sources, one per source, created where
            // needed.
            return result.ToArray();
        }

        /// Note: If user by windows identity is not found, then new user will be created for requested identity, but with username and initials updated, because those can change.
        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            // Only allow one invocation at a time.
            // This method should only be called once per web request,
            // but I suspect OWIN/WebAPI is calling it multiple times, which is unfortunate.
            var @lock = _getOrCreateUserLock.TakeLockUsingKey(userSource, s => s.Username);
            using (await @lock.LockAsync())
            {
                var user = await GetAsync(userSource, cancellationToken);
                GetOrCreateUserResult result;
                if (user == null)
                {
                    user = await CreateUserAsync(userSource, cancellationToken);
                    result = new GetOrCreateUserResult(user, wasCreated: true);
                }
                else
                {
                    result = new GetOrCreateUserResult(user, wasCreated: false);
                }

                return result;
            }
        }

        public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(userSource);

            var user = await _userDatabase.GetAsync(userSource.Username, cancellationToken);

            if (user != null && user.GetUserSourceType() == UserSourceType.Windows)
            {
                if (OperatingSystem.IsWindows())
                {
                    // The same username belongs to a different directory object, by GUID or,
                    // failing that, by SID. Returning null here makes GetOrCreateUserAsync create
                    // a new user instead of reusing this one.
                    if (!string.IsNullOrEmpty(userSource.ObjectGuid) && !string.IsNullOrEmpty(user.ObjectGuid) && userSource.ObjectGuid != user.ObjectGuid)
                    {
                        return null;
                    }
                    else if (!string.IsNullOrEmpty(userSource.ObjectSid) && !string.IsNullOrEmpty(user.ObjectSid) && userSource.ObjectSid != user.ObjectSid)
                    {
                        return null;
                    }
                } 
                else
                {
                    // When not running on Windows, the directory checks are skipped. The stored
                    // user is written back unchanged apart from IsInactive = false, so a matching
                    // sign-in reactivates the account.
                    await _userDatabase.UpdateAsync(user.Id, new UserUpdate(user.IsSuperAdmin) { IsInactive = false, DomainId = user.DomainId, Name = user.Name, Email = user.Email, Username = user.Username, Initials = user.Initials, UpdateObjectGuid = false }, cancellationToken);
                }
            }

            // if username changed and we don't find the user by username, we need to find it by GUID
            if (user == null && !string.IsNullOrEmpty(userSource.ObjectGuid))
                user = await _userDatabase.GetByGloballyUniqueIdAsync(userSource.ObjectGuid, cancellationToken);

            return user;
        }

        public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
        {
            if (manicTimeUser is ManicTimeUser)
                return await CreateUserWithSeatRuleAsync(manicTimeUser, cancellationToken);

            var activeUsers = Array.Empty<ServerUser>();

            if (manicTimeUser.GetUserSourceType() == UserSourceType.Windows) // we only care about windows users for now
            {
                activeUsers = await _userDatabase.GetAllAsync(false).ToArrayAsync(cancellationToken);
                var windowsUsersInDomain = activeUsers.Where(u => u.GetUserSourceType() == UserSourceType.Windows).ToArray();

                // Before adding, any active Windows user that already has this GUID is renamed.
                // This frees its username, so the new row and the old one end up with unique
                // usernames.
                if (!string.IsNullOrEmpty(manicTimeUser.ObjectGuid))
                {
                    var sameUserAsGuid = windowsUsersInDomain.FirstOrDefault(u => u.ObjectGuid == manicTimeUser.ObjectGuid);
                    // Rename username for the windowsUser with the same GUID, so now we will have two different users with unique user names
                    if (sameUserAsGuid != null)
                    {
                        string newUsername = await FindNewUsernameAsync(sameUserAsGuid.Username, u => u.Username, cancellationToken);
                        await _userDatabase.UpdateAsync(sameUserAsGuid.Id, new UserUpdate(sameUserAsGuid.IsSuperAdmin) { Username = newUsername, UpdateObjectGuid = false }, cancellationToken);
                    }
                }

                // Note: if windows user with the same SID will be found, user name should not be renamed, but initials should be changed.
                // At the time the user is logged in, PC name can change frequently, so windows sid is not the best choice for matching names.
                if (!string.IsNullOrEmpty(manicTimeUser.ObjectSid) && !string.IsNullOrEmpty(manicTimeUser.ObjectGuid))
                {
                    // Only users whose GUID differs from the incoming one are considered here. A
                    // same-GUID user was already handled above.
                    var windowsUsersAndDomainUsersWithDifferentGuids = windowsUsersInDomain.Where(u => u.ObjectGuid != manicTimeUser.ObjectGuid && !string.IsNullOrEmpty(manicTimeUser.ObjectGuid)).ToArray();
                    var sameUserAsSid = windowsUsersAndDomainUsersWithDifferentGuids.FirstOrDefault(u => u.ObjectSid == manicTimeUser.ObjectSid);

                    if (sameUserAsSid != null)
                    {
                        // same users with different names (at least one of the users is non windows user)
                        if (!string.IsNullOrEmpty(manicTimeUser.ObjectGuid) && sameUserAsSid.Username != manicTimeUser.Username)
                        {
                            string newUsername = await FindNewUsernameAsync(sameUserAsSid.Username, u => u.Username, cancellationToken);
                            await _userDatabase.UpdateAsync(sameUserAsSid.Id, new UserUpdate(sameUserAsSid.IsSuperAdmin) { Username = newUsername, UpdateObjectGuid = true }, cancellationToken);
                        }
                        else
                        {
                            // Same SID and the same username: the existing user takes the incoming
                            // email and SID, and all of its password fields are cleared.
                            var editedUser = new ServerUser(sameUserAsSid)
                            {
                                Email = manicTimeUser.Email,
                                SID = manicTimeUser.ObjectSid,
                                PasswordValue = null,
                                PasswordHash = null,
                                PasswordHashIterations = null,
                                PasswordSalt = null
                            };

                            // This is read from the stored user before the update, so it shows
                            // whether the user had no SID until now.
                            bool sidWasEmpty = string.IsNullOrEmpty(sameUserAsSid.ObjectSid);

                            var updateUserModel = ServerUserConverter.Create(editedUser, true)!;

                            // A user that gains a SID here also has its GUID updated. Its initials
                            // are then given a suffix, like "AB" becoming "AB-1".
                            if (sidWasEmpty)
                                updateUserModel.UpdateObjectGuid = true;

                            await _userDatabase.UpdateAsync(sameUserAsSid.Id, updateUserModel, cancellationToken);

                            if (sidWasEmpty)
                            {
                                string newInitials = await FindNewUsernameAsync(sameUserAsSid.Initials, u => u.Initials, cancellationToken);
                                await _userDatabase.UpdateAsync(editedUser.Id, new UserUpdate(editedUser.IsSuperAdmin) { Initials = newInitials }, cancellationToken);
                            }
                        }
                    }
                }
            }

            // The new user is always added here, whatever renames happened above. The row is then
            // read back, and the method throws if it cannot be found.
            var id = await _userDatabase.AddAsync(manicTimeUser, cancellationToken);
            var user = await _userDatabase.GetAsync(id, cancellationToken) ?? throw new InvalidOperationException($@"Newly added user with id '{id}' was not found.");
            // The welcome notification and the log entry run inside a user context scope created
            // for this call.
            _userContextScopeFactory.Create().Run(() =>
            {
                _notificationService.WelcomeToKepler(user.Email);
                _logger.LogInformation("User with an id '{UserId}' was successfully created.", id);
            });
            return user;

            // Builds a free name by adding "-1", "-2" and so on to oldName. It checks only against
            // the activeUsers snapshot, which is read before any rename in this call. It is used
            // only inside the Windows branch, where that snapshot has been filled.
            async Task<string> FindNewUsernameAsync(string oldName, Func<ServerUser, string> property, CancellationToken cancellationToken)
            {
                int index = 1;
                for (; ; )
                {

                    string newName = $"{oldName}-{index++}";

                    // Compares against the selected property (username or initials), so the same
                    // routine can free up either.
                    var user = activeUsers.FirstOrDefault(u => property(u) == newName);
                    if (user == null)
                        return newName;

                    // Runs when the candidate name is already taken. If no active user holds a
                    // longer name that starts with oldName and ends with "-" plus the candidate,
                    // it gives up counting and returns oldName plus the holder's id. Example:
                    // oldName "ann", "ann-1" is held by user 42, and nothing like "ann-N-ann-1"
                    // exists, so the result is "ann-42". Otherwise the loop goes on to "ann-2".
                    if (!activeUsers.Any(u => (oldName.Length + 1 + u.Id.ToString().Length) > property(u).Length && property(u).EndsWith(newName) && property(u)[^newName.Length] == '-' && int.TryParse(property(u)[(oldName.Length + 1)..^newName.Length], out _)))
                        return $"{oldName}-{user.Id}";
                }
            }
        }

        public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            return await _userDatabase.LockAsync(user.Username, cancellationToken);
        }
    }

    /// <summary>
    /// Tells callers whether the user was found or created in this call, for example so they can
    /// run first-sign-in handling.
    /// </summary>
    public class GetOrCreateUserResult
    {
        public GetOrCreateUserResult(ServerUser user, bool wasCreated)
        {
            User = user;
            WasCreated = wasCreated;
        }

        public ServerUser User { get; }
        public bool WasCreated { get; }
    }
}
