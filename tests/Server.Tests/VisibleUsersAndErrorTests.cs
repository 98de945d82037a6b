/*
 * Tests which users the visible-users checker returns to a current user, depending on
 * multitenancy, the token's global rights and its team-scoped rights. It also tests how timeline
 * error messages name a timeline. VisibleAsync runs each query inside a user context scope for the
 * given user and token and returns the visible ids sorted. AddUsersAsync sets the demo licence
 * first so its three users come out active.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class VisibleUsersAndErrorTests
{
    private static async Task<int[]> VisibleAsync(TestServer server, ServerUser user, AuthorizationToken token, int[]? ids = null)
    {
        // The scope is disposed when the method returns, after the query. A null ids array asks
        // for every visible user.
        using var scope = server.Get<IUserContextScopeFactory>().Create(new UserContext(user, token, SettingsScopes.User(user.UserId)));
        var users = await server.Get<VisibleUsersChecker>().GetUsersVisibleToCurrentUserAsync(ids);
        return users.Select(u => u.UserId).Order().ToArray();
    }

    private static async Task<ServerUser[]> AddUsersAsync(TestServer server)
    {
        await UserServiceTests.SetDemoLicenceAsync(server);
        return [await UserServiceTests.AddUserAsync(server, "ann@x.io"), await UserServiceTests.AddUserAsync(server, "bob@x.io"),
            await UserServiceTests.AddUserAsync(server, "carl@x.io")];
    }

    [Fact]
    public async Task WithMultitenancyOnlyTheCurrentUserIsVisible()
    {
        using var server = new TestServer(("multitenancy:enabled", "true"));
        var users = await AddUsersAsync(server);
        // When multitenancy is on, even a super-administrator token sees only the current user,
        // and asking for another user gives nothing.
        var admin = AuthorizationToken.ForUser(new ServerUser { IsSuperAdmin = true });

        Assert.Equal([users[0].Id], await VisibleAsync(server, users[0], admin));
        Assert.Empty(await VisibleAsync(server, users[0], admin, [users[1].Id]));
    }

    [Fact]
    public async Task WithoutRightsOnlyTheCurrentUserIsVisible()
    {
        using var server = new TestServer();
        var users = await AddUsersAsync(server);
        var token = AuthorizationToken.ForUser(users[0]);

        Assert.Equal([users[0].Id], await VisibleAsync(server, users[0], token));
        Assert.Equal([users[0].Id], await VisibleAsync(server, users[0], token, [users[0].Id]));
        // An empty id array yields no users, unlike null. With an unset token, another user is not
        // visible.
        Assert.Empty(await VisibleAsync(server, users[0], token, []));
        Assert.Empty(await VisibleAsync(server, users[0], AuthorizationToken.NotSet, [users[1].Id]));
    }

    [Fact]
    public async Task ViewUsersRightShowsEveryRequestedUser()
    {
        using var server = new TestServer();
        var users = await AddUsersAsync(server);

        var token = AuthorizationToken.ForUser(users[0], [Operation.ViewUsers]);

        Assert.Equal(users.Select(u => u.Id), await VisibleAsync(server, users[0], token));
        // Requested ids are narrowed to existing users, so the unknown 999 is dropped.
        Assert.Equal([users[2].Id], await VisibleAsync(server, users[0], token, [users[2].Id, 999]));
    }

    [Fact]
    public async Task TeamRightShowsTheMembersOfTheUsersTeams()
    {
        using var server = new TestServer();
        var users = await AddUsersAsync(server);
        await server.Get<TeamDatabase>().SaveAsync(new Team { Name = "T", Members = [new() { UserId = users[0].Id }, new() { UserId = users[1].Id }] }, default);

        // ViewUsers granted only for team members shows the members of the user's teams, here the
        // first two users. Yet the global check for the same operation still throws.
        var token = AuthorizationToken.ForUser(users[0], teamMemberOperations: [Operation.ViewUsers]);

        Assert.Equal([users[0].Id, users[1].Id], await VisibleAsync(server, users[0], token));
        Assert.Throws<OperationNotAuthorizedException>(() => token.AssertAuthorized(Operation.ViewUsers));
    }

    [Fact]
    public async Task TimelineErrorNamesTheKnownTimelineAndItsOwner()
    {
        using var server = new TestServer();
        var ann = await UserServiceTests.AddUserAsync(server, "ann@x.io");
        await using (var context = new ServerDbContext(server.Settings))
        {
            context.Timelines.Add(new Timeline { TimelineKey = "t1", OwnerId = ann.Id, DeviceName = "PC-1", SchemaName = "Applications" });
            await context.SaveChangesAsync();
        }

        var helper = server.Get<ErrorHelper>();
        var error = new InvalidOperationException("boom");

        // A known key adds the owner's name, device and schema, while an unknown key gives only
        // the key. Both messages end with the exception's text.
        Assert.Equal($"Error on timeline t1, ann@x.io, PC-1, Applications. {error}", await helper.CreateTimelineErrorMessageAsync(error, "t1", default));
        Assert.Equal($"Error on timeline t2. {error}", await helper.CreateTimelineErrorMessageAsync(error, "t2", default));
    }
}
