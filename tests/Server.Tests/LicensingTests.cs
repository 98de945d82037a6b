/*
 * Checks licence keys and how the server reads them. A key formats to text that parses back, and
 * the demo licence set through LicenseSettingsUpdater is what LicenseResolver evaluates. A missing
 * or unverified licence evaluates to null, a rejected key leaves the stored settings untouched,
 * and a null Licensing section throws. The key hash is the Base64 text of an MD5 digest.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Tests;

public class LicensingTests
{
    [Fact]
    public void KeyFormatsToTextThatParsesBack()
    {
        // Create trims its parts and gives a Full key, so the parsed key equals one built from the
        // trimmed text.
        var key = LicenseKey.Create(" first ", "second");

        var parsed = LicenseKey.Parse(key.Format());

        Assert.Equal(new LicenseKey(LicenseKeyKind.Full, "first", "second"), parsed);
        // The empty key formats to text that parses as Demo; blank text parses to null, and a null
        // second part formats to an empty string.
        Assert.Equal(LicenseKeyKind.Demo, LicenseKey.Parse(LicenseKey.Empty.Format())!.Kind);
        Assert.Null(LicenseKey.Parse("  "));
        Assert.Equal("", new LicenseKey(LicenseKeyKind.Full, "first", null!).Format());
    }

    [Fact]
    public async Task DemoLicenceSetIsWhatEvaluateReads()
    {
        using var server = new TestServer();

        await server.Get<LicenseSettingsUpdater>().SetLicenseAsync(LicenseKey.Empty);

        Assert.Same(ApiKeySettings.DemoEvaluationResult, server.Get<LicenseResolver>().Evaluate());
        Assert.Equal(ApiKeySettings.DemoMaxUsers, LicenseController.GetLicenseInfo().LicensedServerUserCount);
    }

    [Fact]
    public async Task BlankOrUnverifiedLicenceEvaluatesToNone()
    {
        using var server = new TestServer();
        var resolver = server.Get<LicenseResolver>();

        Assert.Null(resolver.Evaluate());

        await server.Get<LicenseSettingsUpdater>().SetLicenseAsync(LicenseKey.Create("a", "b"));

        // The updater accepts this key without throwing, yet it evaluates to null, and the licence
        // info reports null, true and zero users.
        Assert.Null(resolver.Evaluate());
        Assert.Equal(new LicenseInfo(null, true, 0), LicenseController.GetLicenseInfo());
    }

    [Fact]
    public async Task InvalidOrUnresolvedKeyLeavesSettingsUnchanged()
    {
        using var server = new TestServer();
        var updater = server.Get<LicenseSettingsUpdater>();
        await updater.SetLicenseAsync(LicenseKey.Empty);

        // An empty second part throws ArgumentException and a Composite key throws
        // InvalidOperationException; after both, the demo result is still what Evaluate returns.
        await Assert.ThrowsAsync<ArgumentException>(() => updater.SetLicenseAsync(LicenseKey.Create("a", "")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => updater.SetLicenseAsync(new LicenseKey(LicenseKeyKind.Composite, "a", "b")));

        Assert.Same(ApiKeySettings.DemoEvaluationResult, server.Get<LicenseResolver>().Evaluate());
    }

    [Fact]
    public async Task MissingLicensingSectionThrows()
    {
        using var server = new TestServer();
        using (var updater = await server.Settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.SetClientSettings(new("{\"Licensing\":null}"));
            await updater.CommitAsync();
        }

        Assert.Throws<InvalidOperationException>(() => server.Get<LicenseResolver>().Evaluate());
    }

    [Fact]
    public void HashIsBase64OfMd5()
    {
        Assert.Equal("kAHHuPzBC9QOgt10VAS/im==", LicenseKeyHashGenerator.GenerateHash("abc"));
    }
}
