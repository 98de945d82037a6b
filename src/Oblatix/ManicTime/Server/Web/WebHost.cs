// The web SDK's implicit usings also bring in ASP.NET Core's own IWebHost; this one is meant.
global using IWebHost = Oblatix.ManicTime.Server.Web.IWebHost;
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Web;

public interface IWebHost
{
    /// <summary>
    /// The address the server listens on once started, else null.
    /// </summary>
    string Url { get; }

    void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class;

    bool Start();

    void Stop(string reason);
}

public static class WebRegistrationExtensions
{
    public static void RegisterWeb(this ContainerBuilder builder)
    {
        builder.RegisterType<KestrelWebHost>().As<IWebHost>().SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();
    }
}

/// <summary>
/// Kestrel over a child scope of the program's container: the web services are added to that scope,
/// everything else comes from the container. The "urls" setting gives the addresses.
/// </summary>
public class KestrelWebHost(
    IContainer container,
    IServiceProvider serviceProvider,
    GlobalAppSettings appSettings,
    ServerStartupArguments startupArguments,
    StartupServiceController startupServiceController) : IWebHost, IDisposable
{
    private IHost _host;

    public string Url { get; private set; }

    /// <summary>
    /// The startup is made with the command line's configuration and the additional controller
    /// assemblies; its other constructor arguments come from the container.
    /// </summary>
    public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class
    {
        var urls = appSettings.GetSnapshot().Get<string>("urls");
        _host = new HostBuilder()
            .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container))
            .ConfigureAppConfiguration(configuration => configuration.AddCommandLine(startupArguments.Args))
            .ConfigureLogging(logging => logging.AddProvider(fileLoggerWriter))
            .ConfigureServices(services => services.AddSingleton<IHostLifetime, ControlledHostLifetime>())
            .ConfigureWebHost(web =>
            {
                web.UseKestrel().UseStartup(context => (TStartup)ActivatorUtilities.CreateInstance(
                    serviceProvider, typeof(TStartup), context.Configuration, additionalControllerAssemblies));
                if (urls != null)
                {
                    web.UseUrls(urls);
                }
            })
            .Build();
    }

    /// <summary>
    /// Starts the startup services, then Kestrel; false if either fails.
    /// </summary>
    public bool Start()
    {
        try
        {
            startupServiceController.StartAllServicesAsync(CancellationToken.None).GetAwaiter().GetResult();
            _host.Start();
            Url = _host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            ApplicationLog.WriteInfo("Listening on " + Url);
            return true;
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            ConsoleWriter.Error(ex.Message);
            return false;
        }
    }

    public void Stop(string reason)
    {
        ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
        Url = null;
        _host?.StopAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        _host?.Dispose();
        _host = null;
    }

    /// <summary>
    /// The program starts and stops the host itself, also on Ctrl+C or SIGTERM.
    /// </summary>
    private class ControlledHostLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
