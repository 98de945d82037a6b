/*
 * Exercises the server's user service against a real container: creating and reusing users by
 * name, licence seats, deletion and purging, and lock and unlock. It also covers password reset,
 * e-mail changes, mail errors, primary teams, expiry of reset secrets, renaming duplicate
 * usernames and allowed operations. Other test classes share AddUserAsync, which creates a locked
 * user with a known lock secret and can unlock it with Source. Source carries that secret along
 * with a new password, token and cookie. SetDemoLicenceAsync sets the licence under which new
 * users come out active.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Assignments;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class UserServiceTests
{
    /// <summary>
    /// The user is created with lock secret "lock". With unlock set, the same secret is sent back
    /// so UnlockUserAsync succeeds, and its non-null result replaces the created user.
    /// </summary>
    internal static async Task<ServerUser> AddUserAsync(TestServer server, string name, bool unlock = false)
    {
        var service = server.Get<UserService>();
        var user = (await service.GetOrCreateUserAsync(service.CreateUserSource(name, lockSecret: "lock"), default)).User;
        return unlock ? (await service.UnlockUserAsync(Source(service, name, lockSecret: "lock"), default))! : user;
    }

    internal static Task SetDemoLicenceAsync(TestServer server) => server.Get<LicenseSettingsUpdater>().SetLicenseAsync(LicenseKey.Empty);

    private static ManicTimeUser Source(UserService service, string name, string? lockSecret = null, string? resetSecret = null) =>
        (ManicTimeUser)service.CreateUserSource(name, null, "new-pw", "token", "cookie", lockSecret, resetSecret);

    [Fact]
    public async Task GetOrCreateCreatesOnceLockedAndReactivatesAWindowsUserOnSignIn()
    {
        using var server = new TestServer();
        await SetDemoLicenceAsync(server);
        var service = server.Get<UserService>();

        var first = await service.GetOrCreateUserAsync(service.CreateUserSource("Ann@x.io", lockSecret: "lock"), default);
        // Results come back in input order, and the second entry reuses the row created above
        // rather than making a new one.
        var users = await service.GetOrCreateUsersAsync([service.CreateUserSource("Bob@x.io", lockSecret: "l"), service.CreateUserSource("Ann@x.io")], default);

        Assert.True(first.WasCreated);
        // The key is the lowercased name while Email keeps its case. The lock secret is stored
        // encrypted, so it is decrypted here, and the new user is not a server administrator.
        Assert.Equal(("ann@x.io", "Ann@x.io", "lock", 0), (first.User.UserKey, first.User.Email, TripleDesCipher.Decrypt(first.User.LockSecret!), first.User.ServerAdministrator));
        Assert.Equal(["Bob@x.io", "Ann@x.io"], users.Select(u => u.Username));
        Assert.Equal(first.User.Id, users[1].Id);
        // A name that differs only in case matches the existing key, so nothing is created and
        // only one row with that key remains.
        Assert.False((await service.GetOrCreateUserAsync(service.CreateUserSource("BOB@x.io", lockSecret: "l"), default)).WasCreated);
        Assert.Single(await server.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", "bob@x.io"), default));
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateUserAsync(service.CreateUserSource("not-an-address", lockSecret: "l"), default));

        var windows = new WindowsUser("S-1-5-21-7", "DOM\\carl");
        var carl = (await service.GetOrCreateUserAsync(windows, default)).User;
        // Marking the Windows user inactive directly in the database sets up the case where
        // signing in again must reactivate it rather than create a new user.
        await server.Get<IUserDatabase>().UpdateAsync(carl.Id, new UserUpdate(false) { IsInactive = true }, default);
        Assert.False((await service.GetOrCreateUserAsync(windows, default)).WasCreated);
        Assert.Equal(("S-1-5-21-7", true), (carl.ObjectSid, (await server.Get<IUserDatabase>().GetAsync(carl.Id, default))!.IsActive));
    }

    [Fact]
    public async Task NewUsersTakeLicensedSeatsAndAreArchivedPastThem()
    {
        using var server = new TestServer();
        var service = server.Get<UserService>();

        // Without any licence a new user is saved inactive, and the count check already reports no
        // room.
        Assert.True((await AddUserAsync(server, "a@x.io")).IsInactive);
        Assert.False(await service.IsUserCountBelowLicenseLimitAsync());

        await SetDemoLicenceAsync(server);
        // The inactive user from above takes no seat: every one of the DemoMaxUsers users added
        // here is expected active, and only the next one is saved inactive.
        for (var i = 0; i < ApiKeySettings.DemoMaxUsers; i++)
        {
            Assert.True((await AddUserAsync(server, $"u{i}@x.io")).IsActive);
        }

        Assert.True((await AddUserAsync(server, "over@x.io")).IsInactive);
    }

    [Fact]
    public async Task DeleteRemovesTheUserAndItsDataAndDeletedUsersArePurged()
    {
        using var server = new TestServer();
        await SetDemoLicenceAsync(server);
        var service = server.Get<UserService>();
        var ann = await AddUserAsync(server, "ann@x.io");
        var bob = await AddUserAsync(server, "bob@x.io");
        await server.Get<TeamDatabase>().SaveAsync(new Team { Name = "T", Members = [new() { UserId = ann.Id }, new() { UserId = bob.Id }] }, default);
        await using (var context = new ServerDbContext(server.Settings))
        {
            context.Timelines.Add(new Timeline { TimelineKey = "k", OwnerId = ann.Id });
            context.Assignments.AddRange(new Assignment { UserId = ann.Id }, new Assignment { UserId = bob.Id });
            await context.SaveChangesAsync();
        }

        // The first user is removed at once, while the second is only flagged deleted.
        // RemoveAllDeletedUserReferencesAsync then purges the second user's row and assignment.
        await service.DeleteAsync(ann.Id, default);
        await server.Get<IUserDatabase>().SaveAsync(new ServerUser(bob) { IsDeleted = true }, default);
        await service.RemoveAllDeletedUserReferencesAsync(default);

        await using var check = new ServerDbContext(server.Settings);
        // Both users' rows, the timeline and both assignments are gone, while the team survives
        // with an empty member list.
        Assert.Equal((0, 0, 0), (check.Users.Count(), check.Timelines.Count(), check.Assignments.Count()));
        Assert.Empty((await server.Get<TeamDatabase>().GetAllAsync(default)).Single().Members);
    }

    [Fact]
    public async Task UnlockNeedsTheLockSecretAndLockSetsANewOne()
    {
        using var server = new TestServer();
        await SetDemoLicenceAsync(server);
        var service = server.Get<UserService>();
        await AddUserAsync(server, "ann@x.io");

        // A source with only a lock secret, lacking the password and other values Source supplies,
        // is rejected with an exception. A wrong secret just yields null.
        await Assert.ThrowsAsync<ArgumentException>(() => service.UnlockUserAsync(service.CreateUserSource("ann@x.io", lockSecret: "lock"), default));
        Assert.Null(await service.UnlockUserAsync(Source(service, "ann@x.io", "wrong"), default));
        // A correct secret clears LockSecret and stores the password hashed and the cookie secret
        // encrypted.
        var unlocked = (await service.UnlockUserAsync(Source(service, "ann@x.io", "lock"), default))!;

        Assert.Null(unlocked.LockSecret);
        Assert.True(server.Get<PasswordHasher>().VerifyHashedPassword(unlocked.Password!, "new-pw"));
        Assert.Equal("cookie", TripleDesCipher.Decrypt(unlocked.CookieSecret!));
        Assert.NotNull((await service.LockUserAsync(unlocked, default)).LockSecret);
    }

    [Fact]
    public async Task ForgottenPasswordDeactivatesThenResetNeedsTheSecretAndHardResetDoesNot()
    {
        using var server = new TestServer();
        await SetDemoLicenceAsync(server);
        var service = server.Get<UserService>();
        var hasher = server.Get<PasswordHasher>();
        await AddUserAsync(server, "ann@x.io", unlock: true);

        // Forgetting the password deactivates the user and sets a lock secret, along with an
        // encrypted reset secret that the next steps read back.
        var forgotten = await service.ForgetPasswordAsync(new ManicTimeUser("ann@x.io"), default);
        Assert.Equal((false, true), (forgotten.IsActive, forgotten.LockSecret != null));

        Assert.Null(await service.ResetPasswordAsync(Source(service, "ann@x.io", resetSecret: "guess"), default));
        // Only the decrypted stored reset secret works. The reset stores the new password hashed
        // and clears the reset secret.
        var reset = (await service.ResetPasswordAsync(Source(service, "ann@x.io", resetSecret: TripleDesCipher.Decrypt(forgotten.PasswordResetSecret!)), default))!;
        Assert.Equal((true, null), (hasher.VerifyHashedPassword(reset.Password!, "new-pw"), reset.PasswordResetSecret));

        // A hard reset needs no reset secret but does need a password: an unknown user gives null,
        // and a source carrying only a name throws.
        var hard = (await service.ResetPasswordHardAsync((ManicTimeUser)service.CreateUserSource("ann@x.io", null, "hard", "t", "c"), default))!;
        Assert.True(hasher.VerifyHashedPassword(hard.Password!, "hard"));
        Assert.Null(await service.ResetPasswordHardAsync(Source(service, "nobody@x.io"), default));
        await Assert.ThrowsAsync<ArgumentException>(() => service.ResetPasswordHardAsync(new ManicTimeUser("ann@x.io"), default));
    }

    [Fact]
    public async Task DeactivateSavesTheUserInactive()
    {
        using var server = new TestServer();
        await SetDemoLicenceAsync(server);
        var service = server.Get<UserService>();
        var ann = await AddUserAsync(server, "ann@x.io");

        await service.DeactivateAsync(ann, default);
        Assert.True((await server.Get<IUserDatabase>().GetAsync(ann.Id, default))!.IsInactive);
        // An unknown user gives null rather than an exception.
        Assert.Null(await service.DeactivateAsync(new ManicTimeUser("nobody@x.io"), default));
    }

    [Fact]
    public async Task ChangeEmailRenamesAServerUserAndRenewsItsTokens()
    {
        using var server = new TestServer();
        await SetDemoLicenceAsync(server);
        var service = server.Get<UserService>();
        var ann = await AddUserAsync(server, "ann@x.io", unlock: true);

        // Changing the e-mail rewrites username, key and e-mail together, keeps the password hash
        // and replaces the cookie secret. An unknown id throws NotFoundException.
        await service.ChangeUserEmailAsync(ann.Id, "ann@x.org", default);

        var changed = (await server.Get<IUserDatabase>().GetAsync(ann.Id, default))!;
        Assert.Equal(("ann@x.org", "ann@x.org", "ann@x.org", ann.Password), (changed.Username, changed.UserKey, changed.Email, changed.Password));
        Assert.NotEqual("cookie", TripleDesCipher.Decrypt(changed.CookieSecret!));
        await Assert.ThrowsAsync<NotFoundException>(() => service.ChangeUserEmailAsync(999, "x@x.io", default));
    }

    [Fact]
    public async Task MailErrorIsKeptOnlyForAUserAwaitingUnlock()
    {
        using var server = new TestServer();
        await SetDemoLicenceAsync(server);
        var service = server.Get<UserService>();
        var ann = await AddUserAsync(server, "ann@x.io");
        var bob = await AddUserAsync(server, "bob@x.io", unlock: true);

        // The mail error is stored only for a user still waiting to be unlocked. An unlocked user
        // gives InvalidOperationException and an unknown id gives ArgumentException.
        await service.SetMailErrorAsync(ann.Id, "mailbox full", default);

        Assert.Equal("mailbox full", (await server.Get<IUserDatabase>().GetAsync(ann.Id, default))!.MailErrorMessage);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SetMailErrorAsync(bob.Id, "x", default));
        await Assert.ThrowsAsync<ArgumentException>(() => service.SetMailErrorAsync(999, "x", default));
    }

    [Fact]
    public async Task PrimaryTeamIsSetThroughTheInterface()
    {
        using var server = new TestServer();
        var ann = await AddUserAsync(server, "ann@x.io");
        // The call goes through the IUserService interface. No team 7 is saved in this test, yet
        // the id is stored as given, and an unknown user gives null.
        var service = server.Get<IUserService>();

        Assert.Equal(7, (await service.SetPrimaryTeamAsync(ann.Id, 7, default)).PrimaryTeamId);
        Assert.Equal(7, (await server.Get<IUserDatabase>().GetAsync(ann.Id, default))!.PrimaryTeamId);
        Assert.Null(await service.SetPrimaryTeamAsync(999, 7, default));
    }

    [Fact]
    public async Task ResetsOlderThanADayAreRemoved()
    {
        using var server = new TestServer();
        var database = server.Get<IUserDatabase>();
        var old = await AddUserAsync(server, "old@x.io");
        var recent = await AddUserAsync(server, "recent@x.io");
        // The dates use local time. 25 hours ago is past the one-day limit and 23 hours ago is
        // within it, so only the first reset secret is cleared.
        await database.SaveAsync(new ServerUser(old) { PasswordResetSecret = "s", PasswordResetDate = DateTime.Now.AddHours(-25) }, default);
        await database.SaveAsync(new ServerUser(recent) { PasswordResetSecret = "s", PasswordResetDate = DateTime.Now.AddHours(-23) }, default);

        await server.Get<UserService>().RemoveAllExpiredPasswordResetsAsync(default);

        Assert.Null((await database.GetAsync(old.Id, default))!.PasswordResetSecret);
        Assert.Equal("s", (await database.GetAsync(recent.Id, default))!.PasswordResetSecret);
    }

    [Fact]
    public async Task DuplicateUsernamesAreRenamed()
    {
        using var server = new TestServer();
        var database = server.Get<IUserDatabase>();
        var service = server.Get<UserService>();
        var withGuid = await database.SaveAsync(new ServerUser { UserType = "Windows", Username = "DOM\\ann", ObjectGuid = "g1" }, default);
        var withoutGuid = await database.SaveAsync(new ServerUser { UserType = "Windows", Username = "DOM\\ann" }, default);
        var bea = await database.SaveAsync(new ServerUser { UserType = "Windows", Username = "DOM\\bea", ObjectGuid = "g2" }, default);
        var beaAgain = await database.SaveAsync(new ServerUser { UserType = "Windows", Username = "DOM\\bea", ObjectGuid = "g3" }, default);
        var upper = await AddUserAsync(server, "Bob@x.io");
        // Copying the user with UserId 0 saves a second row whose name differs from the first only
        // in case.
        var lower = await database.SaveAsync(new ServerUser(upper) { UserId = 0, Username = "bob@x.io" }, default);

        // Both rename methods run over the same data before the names are read back.
        await service.RenameDuplicateUsernamesAsync(default);
        await service.RenameDuplicateUsernames(default);

        var names = (await database.GetAllUsersAsync(default)).ToDictionary(u => u.Id, u => u.Username);
        // When two Windows users share a name and only one has an ObjectGuid, that one gets -1.
        // When both have one, the earlier-saved row gets -1. The lowercase copy of a mixed-case
        // name gets _old.
        Assert.Equal(["DOM\\ann-1", "DOM\\ann", "DOM\\bea-1", "DOM\\bea", "Bob@x.io", "bob@x.io_old"],
            new[] { withGuid, withoutGuid, bea, beaAgain, upper, lower }.Select(u => names[u.Id]));
    }

    [Fact]
    public async Task AllowedOperationsFollowTheUserTheStoreAndTheSeats()
    {
        using var server = new TestServer();
        var service = server.Get<UserService>();
        // Added before any licence, this user stays inactive and serves as the archived user.
        var archived = await AddUserAsync(server, "ann@x.io");
        await SetDemoLicenceAsync(server);
        var bob = await AddUserAsync(server, "bob@x.io");

        // With the same id and user, ChangeLoggedInUsersPassword is allowed and
        // UpdateOtherUsersSettings is not.
        Assert.True(await service.CheckAllowedOperationsAsync(bob.Id, bob, ServerUserOperation.ChangeLoggedInUsersPassword, default));
        Assert.False(await service.CheckAllowedOperationsAsync(bob.Id, bob, ServerUserOperation.UpdateOtherUsersSettings, default));
        Assert.True(await service.CheckAllowedOperationsAsync(archived.Id, bob, ServerUserOperation.SetUserPasswordHardReset, default));
        Assert.True(await service.CheckAllowedOperationsAsync(bob.Id, archived, ServerUserOperation.ActivateUser, default));

        // Activating the archived user passes under the demo licence and fails once another
        // licence key is set.
        await server.Get<LicenseSettingsUpdater>().SetLicenseAsync(LicenseKey.Create("a", "b"));
        Assert.False(await service.CheckAllowedOperationsAsync(bob.Id, archived, ServerUserOperation.ActivateUser, default));
    }

    [Fact]
    public async Task ExtensionGivesTheOneUsersOperations()
    {
        var user = new ServerUser { UserId = 3 };
        IReadOnlySet<ServerUserOperation> operations = new HashSet<ServerUserOperation> { ServerUserOperation.EditOtherUsersTags };

        // The extension returns the very set stored under the user's id, not a copy. When the
        // result lacks that id, it throws InvalidOperationException.
        Assert.Same(operations, await new FakeUserService(new() { [3] = operations }).GetAllowedOperationsAsync(user, 1));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new FakeUserService(new()).GetAllowedOperationsAsync(user, 1));
    }

    /// <summary>
    /// Returns the given dictionary whatever users are asked for. SetPrimaryTeamAsync is not used
    /// by these tests and throws.
    /// </summary>
    private class FakeUserService(Dictionary<int, IReadOnlySet<ServerUserOperation>> result) : IUserService
    {
        public Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
            IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default) => Task.FromResult(result);
    }
}
