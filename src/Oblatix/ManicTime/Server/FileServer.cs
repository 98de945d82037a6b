using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

public static class FileServer
{
    /// <summary>
    /// The folder the server keeps its files in: the settings' data folder.
    /// </summary>
    public static string RootDir { get; private set; }

    public static void Initialize(GlobalAppSettings settings)
    {
        RootDir = settings.GetSnapshot().DataDir();
    }
}
