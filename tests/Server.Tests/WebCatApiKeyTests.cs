/*
 * Tests the WebCat API key providers and the document version token. The cloud provider rereads
 * its key from global settings after a change. The document-hash provider builds a key from the
 * earliest WebCat metadata day once a licence is set. The version token keeps its first result,
 * even when that result is null.
 */
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Server.Tests;

public class WebCatApiKeyTests
{
    [Fact]
    public async Task CloudKeyIsReadFromSettingsAgainAfterAChange()
    {
        using var server = new TestServer();
        var provider = server.Get<CloudWebCatApiKeyProvider>();
        Assert.Null(await provider.GetApiKeyAsync());

        using (var updater = await server.Settings.GetUpdaterForGlobalScopeAsync())
        {
            // The value is committed before the updater is disposed, and the provider returns it
            // on the next read.
            updater.Set("automaticCategoryAssignment", new { apiKey = "key-1" });
            await updater.CommitAsync();
        }

        Assert.Equal("key-1", await provider.GetApiKeyAsync());
    }

    [Fact]
    public async Task DocumentHashKeyNeedsALicenceThenComesFromTheFirstMetadataDay()
    {
        using var server = new TestServer();
        var provider = server.Get<DocumentHashApiKeyProvider>();
        Assert.Null(await provider.GetApiKeyAsync());

        await server.Get<LicenseSettingsUpdater>().SetLicenseAsync(LicenseKey.Empty);
        await AddMetadataAsync(server, new DateTime(2024, 5, 6, 10, 0, 0));
        await AddMetadataAsync(server, new DateTime(2024, 5, 7));

        var token = await provider.GetApiKeyAsync();

        Assert.Equal(53, token!.Length);
        // The key starts with the base64 of the earlier row's DayNumber bytes and a dot. The later
        // row and the first row's time of day play no part in that prefix.
        Assert.StartsWith(Convert.ToBase64String(BitConverter.GetBytes(new DateOnly(2024, 5, 6).DayNumber)) + ".", token);
    }

    [Fact]
    public async Task VersionTokenIsCachedIncludingNone()
    {
        using var server = new TestServer();
        var token = server.Get<DocumentVersionToken>();
        Assert.Null(await token.GetVersionTokenAsync());

        await AddMetadataAsync(server, DateTime.UtcNow);

        // Still null, because the first, empty result was kept.
        Assert.Null(await token.GetVersionTokenAsync());
    }

    private static async Task AddMetadataAsync(TestServer server, DateTime updated)
    {
        await using var context = new ServerDbContext(server.Settings);
        context.DocumentMetadata.Add(new DocumentMetadata { Key = "WebCatConversionCountAppId", UpdatedUtcTime = updated });
        await context.SaveChangesAsync();
    }
}
