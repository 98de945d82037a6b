using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Makes the database schema at start; SQLite is the one provider supported.
/// </summary>
public class StorageConfigurationStartupService(GlobalAppSettings settings) : IStartupService
{
    /// <summary>
    /// This is a settable static, and any value but "SQLite" makes StartAsync throw before anything
    /// is made on disk.
    /// </summary>
    public static string DefaultProviderName { get; set; } = "SQLite";

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        if (DefaultProviderName != "SQLite")
        {
            throw new NotSupportedException("Storage provider " + DefaultProviderName + " is not supported.");
        }

        // The data folder is made before the context is opened for the schema step.
        Directory.CreateDirectory(settings.GetSnapshot().DataDir());
        await using var context = new ServerDbContext(settings);
        // This only creates a missing schema; an existing database is never altered or migrated.
        await context.Database.EnsureCreatedAsync(cancellationToken).ConfigureAwait(false);
        return StartupServiceStartResult.Started;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
