/*
 * Starts the web server once. It reads settings from the command line, sets up the crypto key and
 * IV, file logging and console output, then builds one WebHostController that every later step
 * uses. Under a Windows service host it hands the controller to ServiceBase and shuts it down
 * after the service ends. Otherwise it starts the server itself, blocks until a stop signal, then
 * stops and shuts down. It returns 0, or 1 when start gave no URL.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;

namespace Server.Shell;

public static class Program
{
    /// <summary>
    /// Settings come from the command line (DataDir, LogsDir, AuthenticationType, urls). On Windows
    /// without a console the server runs as a Windows service; else it runs until Ctrl+C or SIGTERM.
    /// </summary>
    public static int Main(string[] args)
    {
        // Started first so that the elapsed time handed to the controller covers all of startup.
        var appTime = Stopwatch.StartNew();
        var appSettings = new GlobalAppSettings(new ConfigurationBuilder().AddCommandLine(args).Build());
        // Key and IV are set before the host starts, because TripleDesCipher needs them to encrypt
        // and decrypt.
        CryptoSetup.InitializeKey();
        CryptoSetup.InitializeIv();
        var fileLoggerWriter = new FileLoggerWriter(appSettings.GetSnapshot().LogsDir());
        ApplicationLog.Initialize(fileLoggerWriter);
        ConsoleWriter.Initialize(new JsonSerializedConsoleWriterOutput());
        var webHostController = new WebHostController(appSettings, fileLoggerWriter, () => appTime.Elapsed);

        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            // Run blocks until the service is stopped; the controller is shut down only after
            // that.
            ServiceBase.Run(new WebHostService(webHostController));
            webHostController.Shutdown();
            return 0;
        }

        using var stopRequested = new ManualResetEventSlim();
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, RequestStop);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, RequestStop);
        // A null URL means the host did not start, so the wait is skipped and the exit code
        // becomes 1.
        var url = webHostController.Initialize<Startup>(new ServerStartupArguments(args), [], true);
        if (url != null)
        {
            ConsoleWriter.Info("Listening on " + url + ". Press Ctrl+C to stop.");
            stopRequested.Wait();
        }

        webHostController.Stop(url != null ? "stop signal received" : "start failed");
        webHostController.Shutdown();
        return url != null ? 0 : 1;

        void RequestStop(PosixSignalContext context)
        {
            // Setting Cancel keeps the runtime from ending the process at once, so Main can go on
            // to stop the host and return.
            context.Cancel = true;
            stopRequested.Set();
        }
    }

    /// <summary>
    /// The Windows service's start: the server with the process's command line.
    /// </summary>
    public static void Start(this WebHostController webHostController, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // GetCommandLineArgs puts the program path first, so it is dropped to match the args Main
        // receives.
        webHostController.Initialize<Startup>(new ServerStartupArguments(Environment.GetCommandLineArgs()[1..]), [], true);
    }
}
