/*
 * Sets up, runs and takes down the web server process. Initialize runs once: it sets the working
 * directory, prepares the settings and directories, builds the service provider, then takes the
 * startup service controller and the web host from it and can start the host. Stop undoes this in
 * order: it stops and disposes the host, stops the startup services, then stops the profiler. Each
 * stop step runs in its own error-logging wrapper, so a failing step does not skip the ones after
 * it.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Shell
{
    public class WebHostController
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly FileLoggerWriter _fileLoggerWriter;
        private readonly Func<TimeSpan> _getAppTime;
        /// <summary>
        /// These three are null until Initialize fills them, and Stop checks them for null, so Stop
        /// can be called before Initialize.
        /// </summary>
        private IServiceProvider _serviceProvider;
        private IWebHost _webHost;
        private StartupServiceController _startupServiceController;
        
        public WebHostController(GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter, Func<TimeSpan> getAppTime)
        {
            _appSettings = appSettings;
            _fileLoggerWriter = fileLoggerWriter;
            _getAppTime = getAppTime;
        }
        
        /// <summary>
        /// The "stopped" message in the finally block is printed even when the profiler task itself
        /// throws.
        /// </summary>
        public void Stop(string reason)
        {
            try
            {
                using (Profiler.NewTask(nameof(WebHostController) + "." + nameof(Stop)))
                {
                    ExecuteAndLogError(() =>
                    {
                        // With no host (never initialized), only the reason is logged.
                        if (_webHost != null)
                        {
                            _webHost.Stop(reason);
                        }
                        else
                        {
                            ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
                        }
                    });

                    ExecuteAndLogError(() =>
                    {
                        // The field is cleared only when the host is disposable; a host that is
                        // not disposable stays referenced after Stop.
                        if (_webHost is IDisposable webHostDisposable)
                        {
                            webHostDisposable.Dispose();
                            _webHost = null;
                        }
                    });

                    ExecuteAndLogError(() =>
                    {
                        var cts = new CancellationTokenSource();
                        // The token caps the whole wait at three minutes, while the services get
                        // one minute to stop; if the token fires first, Wait throws and
                        // ExecuteAndLogError logs it.
                        cts.CancelAfter(TimeSpan.FromMinutes(3));

                        // The null-conditional skips the call and the Wait together when
                        // Initialize never got the controller.
                        _startupServiceController?.StopAllServicesAsync(TimeSpan.FromMinutes(1), cts.Token).Wait(cts.Token);
                    });
                }

                // The profiler is stopped outside the profiler task scope, after that scope has
                // been disposed.
                ExecuteAndLogError(() => { ProfilerController.Stop(_getAppTime); });
            }
            finally
            {
                ConsoleWriter.Info("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " stopped.");
            }
        }

        /// <summary>
        /// Logs and swallows every exception, so callers go on with the next step.
        /// </summary>
        private void ExecuteAndLogError(Action a)
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }
        
        /// <summary>
        /// Initializes the server.
        /// </summary>
        /// <param name="startupArguments">Startup arguments.</param>
        /// <param name="additionalControllerAssemblies">Additional controller assemblies.</param>
        /// <param name="start">If <c>true</c> automatically starts the server after initialization.</param>
        /// <returns>
        /// Server URL if started or <c>null</c> if not started or cannot be resolved (we don't have server URL cached).
        /// </returns>
        /// <exception cref="System.InvalidOperationException">Already initialized.</exception>
        public string Initialize<TStartup>(ServerStartupArguments startupArguments, Assembly[] additionalControllerAssemblies, bool start)
            where TStartup : class
        {
            // The guard is keyed on _serviceProvider, which is set only once the container is
            // built. A failure before that point allows Initialize to be retried; a failure after
            // it blocks any retry.
            if (_serviceProvider != null)
            {
                throw new InvalidOperationException("Already initialized.");
            }
            
            // Force working directory since starting the server differs from Windows/Linux/whatever system startups.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location));
            
            // The Windows service setup runs only on Windows; other platforms go straight on to
            // the file server.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                WindowsServiceHelper.Initialize(_appSettings);
            }

            FileServer.Initialize(_appSettings);
            
            // The settings are read once here, before the try, so the finally block can use the
            // same snapshot even when setup fails.
            var settings = _appSettings.GetSnapshot();

            EnsureDirectoryExists(settings.DataDir());
            EnsureDirectoryExists(settings.LogsDir());
            
            try
            {
                Console.WriteLine("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " started.");

                StorageConfigurationStartupService.DefaultProviderName = "SQLite";
                ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";
                
                _serviceProvider = AutofacConfiguratorFactory.Create(_appSettings, startupArguments).Configure();
                _startupServiceController = _serviceProvider.GetRequiredService<StartupServiceController>();
                _webHost = _serviceProvider.GetRequiredService<IWebHost>();
                _webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);
                
                // Start is called only when start is true, because && short-circuits; either start
                // being false or Start returning false gives null.
                return start && _webHost.Start() ? _webHost.Url : null;
            }
            finally
            {
                // These lines are in the finally block, so the environment details are logged
                // whether initialization succeeded or threw.
                ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
                ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);
                
                var minActivityDate = settings.MinActivityDate();
                if (minActivityDate != null)
                {
                    // The invariant culture keeps the date in the same yyyy-MM-dd form on any
                    // system locale.
                    ApplicationLog.WriteInfo("Minimum activity date: {0}", minActivityDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                }
            }
        }
        
        /// <summary>
        /// Only writes the stop entry to the log; it does not stop the host, which is Stop's job.
        /// </summary>
        public void Shutdown()
        {
            ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
        }

        /// <summary>
        /// CreateDirectory also creates any missing parent directories, so a nested data or logs
        /// path works from nothing.
        /// </summary>
        private static void EnsureDirectoryExists(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Console.WriteLine("Creating directory: {0}", dir);
                Directory.CreateDirectory(dir);
            }
        }
    }
}
