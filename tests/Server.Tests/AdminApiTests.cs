/*
 * Drives the screenshot settings and setup endpoints over HTTP against a started server.
 * SignInAsync puts a user straight into the server's store with the password pw and sets or clears
 * its super-admin flag. It then returns a client that sends Basic credentials, so each test can
 * compare an admin, a plain user and no credentials. The setup test also checks how client
 * usernames are rated and what happens once the licence is cleared.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

/// <summary>
/// The screenshot settings and setup APIs over HTTP, signed in with the server's own user store.
/// </summary>
public class AdminApiTests
{
    private static async Task<HttpClient> SignInAsync(StartedServer server, string name, bool isSuperAdmin)
    {
        // A container built on the server's settings gives the services used here to seed the
        // licence and the users.
        var services = AutofacConfiguratorFactory.Create(server.Settings, new ServerStartupArguments([])).Configure();
        var userService = services.GetRequiredService<UserService>();
        // Sets the demo licence only while no client settings exist yet, so later sign-ins on the
        // same server leave it alone.
        if (server.Settings.GetSnapshot().Get<JObject>("clientSettings") == null)
        {
            await services.GetRequiredService<LicenseSettingsUpdater>().SetLicenseAsync(LicenseKey.Empty);
        }

        // The user is created locked with the secret lock. The unlock that follows uses that same
        // secret and gives the password pw that the Basic header sends.
        var user = (await userService.GetOrCreateUserAsync(userService.CreateUserSource(name, lockSecret: "lock"), default)).User;
        await userService.UnlockUserAsync(userService.CreateUserSource(name, null, "pw", "token", "cookie", "lock"), default);
        // Every other UserUpdate field is null and both update flags are false, so ApplyTo changes
        // only IsSuperAdmin.
        await services.GetRequiredService<IUserDatabase>().UpdateAsync(user.Id, new UserUpdate(isSuperAdmin), default);
        var client = new HttpClient { BaseAddress = new Uri(server.Url) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(name + ":pw")));
        return client;
    }

    [Fact]
    public async Task ScreenshotSettingsNeedTheRightAndAreSavedAndRead()
    {
        using var server = new StartedServer();
        var admin = await SignInAsync(server, "admin@x.io", true);
        var user = await SignInAsync(server, "user@x.io", false);

        // server.Client sends no credentials and gets 401; a signed-in non-admin gets 403 for both
        // the read and the write.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client.GetAsync("ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true", null)).StatusCode);

        (await admin.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true&path=/shots&isPathDefault=false&daysLimitValue=5", null)).EnsureSuccessStatusCode();
        // The posted path and day limit come back as dir and keepDays.
        Assert.Equal("{\"enabled\":true,\"dir\":\"/shots\",\"keepDays\":5}", await admin.GetStringAsync("ui-api/screenshotsSettings"));

        (await admin.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=false", null)).EnsureSuccessStatusCode();
        // Turning screenshots off leaves the stored dir and keepDays as they were.
        Assert.Equal("{\"enabled\":false,\"dir\":\"/shots\",\"keepDays\":5}", await admin.GetStringAsync("ui-api/screenshotsSettings"));
    }

    [Fact]
    public async Task OpenIdConnectServerShowsAndChangesOnlyTheSwitch()
    {
        using var server = new StartedServer(("AuthenticationType", "OpenIdConnect"));
        var admin = await SignInAsync(server, "admin@x.io", true);

        (await admin.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true&path=/shots&isPathDefault=false", null)).EnsureSuccessStatusCode();

        // With OpenIdConnect authentication the post succeeds, yet the read still reports
        // screenshots off, with no dir or keepDays.
        Assert.Equal("{\"enabled\":false,\"dir\":null,\"keepDays\":null}", await admin.GetStringAsync("ui-api/screenshotsSettings"));
    }

    [Fact]
    public async Task SetupFileIsLicenceCheckedAndUsersAreChecked()
    {
        using var server = new StartedServer();
        var admin = await SignInAsync(server, "admin@x.io", true);
        await SignInAsync(server, "user@x.io", false);
        var services = AutofacConfiguratorFactory.Create(server.Settings, new ServerStartupArguments([])).Configure();
        var userService = services.GetRequiredService<UserService>();
        // This user is created with a lock secret and never unlocked.
        await userService.GetOrCreateUserAsync(userService.CreateUserSource("locked@x.io", lockSecret: "lock"), default);

        var other = await SignInAsync(server, "other@x.io", false);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync("ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync("ui-api/setup/checkUser?clientUsername=user@x.io")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.PostAsync("ui-api/setup", null)).StatusCode);
        // With a licence set, the setup check answers 204 with no body.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync("ui-api/setup")).StatusCode);
        // Per name: blank gives 0, an existing user written in different case gives 1, the locked
        // user gives 2, and an unknown name gives 0.
        Assert.Equal(["0", "1", "2", "0"], await Task.WhenAll(new[] { "", "User@x.io", "locked@x.io", "nobody@x.io" }
            .Select(name => admin.GetStringAsync("ui-api/setup/checkUser?clientUsername=" + name))));

        // Clearing the licence in the client settings makes the setup check fail with 500.
        using (var updater = await server.Settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.SetClientSettings(new("{\"Licensing\":{\"License\":null}}"));
            await updater.CommitAsync();
        }

        Assert.Equal(HttpStatusCode.InternalServerError, (await admin.GetAsync("ui-api/setup")).StatusCode);

        // The settings file still downloads without a licence. It carries the server URL without
        // its trailing slash and an _override of forbid.
        var download = await admin.PostAsync("ui-api/setup", null);
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", download.Content.Headers.ContentDisposition?.ToString());
        var file = JObject.Parse(await download.Content.ReadAsStringAsync());
        Assert.Equal(server.Url.TrimEnd('/'), (string?)file["server"]?["url"]);
        Assert.Equal("forbid", (string?)file["_override"]);
    }
}
