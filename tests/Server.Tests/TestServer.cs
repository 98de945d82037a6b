/*
 * Builds the server's Autofac container over a fresh temporary data folder and starts its startup
 * services, so tests can resolve real services through Get. Dispose undoes this in order: it stops
 * those services, disposes the container, releases pooled SQLite connections and deletes the
 * folder.
 */
using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// The program's container over a temporary data folder, with its startup services started.
/// </summary>
internal sealed class TestServer : IDisposable
{
    public TestServer(params (string Key, string Value)[] values)
    {
        CryptoSetup.InitializeKey();
        CryptoSetup.InitializeIv();
        // A GUID in the folder name gives each instance its own data, including its own database
        // files.
        DataDir = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(values.Select(v => KeyValuePair.Create<string, string?>(v.Key, v.Value))
                .Append(KeyValuePair.Create<string, string?>("DataDir", DataDir)))
            .Build();
        Settings = new GlobalAppSettings(configuration);
        Services = AutofacConfiguratorFactory.Create(Settings, new ServerStartupArguments([])).Configure();
        // The constructor cannot await, so it waits on the start synchronously before any test
        // code runs.
        Get<StartupServiceController>().StartAllServicesAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    public string DataDir { get; }

    public GlobalAppSettings Settings { get; }

    public IServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Dispose()
    {
        Get<StartupServiceController>().StopAllServicesAsync(TimeSpan.FromMinutes(1), CancellationToken.None).GetAwaiter().GetResult();

        Services.GetRequiredService<IContainer>().Dispose();
        // Pooled connections can keep the database files open, which would make the recursive
        // delete below fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(DataDir, true);
    }
}
