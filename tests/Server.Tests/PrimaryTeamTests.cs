/*
 * Tests how users are tied to primary teams: grouping users by a team dictionary, which
 * memberships make a team eligible, and a startup service that sets a user's primary team after a
 * team is saved. The last test polls the user database through WaitForPrimaryTeamAsync. It first
 * waits for the change to arrive, then stops the service and checks that no change arrives within
 * a shorter wait.
 */
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class PrimaryTeamTests
{
    private static Team NewTeam(int id, params TeamMember[] members) => new() { Id = id, Name = "t" + id, Members = members.ToList() };

    [Fact]
    public void GroupingDropsUsersWithoutAKnownPrimaryTeam()
    {
        var teams = new Dictionary<int, Team> { [1] = NewTeam(1) };
        // User 2 has no PrimaryTeamId and user 3 points at team 9, which is not in the dictionary,
        // so both are expected to drop out of the grouping. That leaves one group, keyed by team 1
        // and holding user 1.
        var users = new[] { new ServerUser { UserId = 1, PrimaryTeamId = 1 }, new ServerUser { UserId = 2 }, new ServerUser { UserId = 3, PrimaryTeamId = 9 } };

        var group = Assert.Single(users.GroupByPrimaryTeam(u => u, teams));

        Assert.Equal((1, 1), (group.Key.Id, Assert.Single(group).UserId));
    }

    [Fact]
    public void OnlyMembershipsWithoutEnvironmentMakeATeamEligible()
    {
        var team = NewTeam(1, new TeamMember { UserId = 1 }, new TeamMember { UserId = 2, EnvironmentId = "env" });

        Assert.True(team.CanBePrimaryTeamForUser(1));
        Assert.False(team.CanBePrimaryTeamForUser(2));
    }

    [Fact]
    public async Task SavedTeamUpdatesThePrimaryTeamUntilTheStartupServiceStops()
    {
        using var server = new TestServer();
        await UserServiceTests.SetDemoLicenceAsync(server);
        var ann = await UserServiceTests.AddUserAsync(server, "ann@x.io");
        var bob = await UserServiceTests.AddUserAsync(server, "bob@x.io");
        var teams = server.Get<TeamDatabase>();

        // The returned team, not the id-0 argument, supplies the Id that the wait compares
        // against.
        var team = await teams.SaveAsync(NewTeam(0, new TeamMember { UserId = ann.UserId }), default);

        Assert.Equal(team.Id, await WaitForPrimaryTeamAsync(server, ann.UserId, id => id == team.Id, TimeSpan.FromSeconds(10)));

        await server.Get<IEnumerable<IStartupService>>().OfType<PrimaryTeamsStartupService>().Single().StopAsync(default);
        await teams.SaveAsync(NewTeam(0, new TeamMember { UserId = bob.UserId }), default);

        Assert.Null(await WaitForPrimaryTeamAsync(server, bob.UserId, id => id != null, TimeSpan.FromSeconds(2)));
    }

    private static async Task<int?> WaitForPrimaryTeamAsync(TestServer server, int userId, Func<int?, bool> done, TimeSpan wait)
    {
        var until = DateTime.UtcNow + wait;
        int? primaryTeamId;
        do
        {
            // The delay comes before each read, so there is always at least one 100 ms wait. The
            // last value read is returned even if done never matched, which leaves the caller's
            // assertion to fail.
            await Task.Delay(100);
            primaryTeamId = (await server.Get<IUserDatabase>().GetAsync(userId, default))!.PrimaryTeamId;
        } while (!done(primaryTeamId) && DateTime.UtcNow < until);

        return primaryTeamId;
    }
}
