using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Host.WindowsService;

public static class WindowsServiceHelper
{
    /// <summary>
    /// The Windows service name: "ServiceName" from the settings, else "Server".
    /// </summary>
    public static string ServiceName { get; private set; } = "Server";

    public static void Initialize(GlobalAppSettings settings)
    {
        ServiceName = settings.GetSnapshot().Get<string>("ServiceName") ?? ServiceName;
    }
}
