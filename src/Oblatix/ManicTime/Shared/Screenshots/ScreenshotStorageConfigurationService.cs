namespace Oblatix.ManicTime.Shared.Screenshots;

public static class ScreenshotStorageConfigurationService
{
    /// <summary>
    /// The screenshot storage used when the settings name none; the start sets it.
    /// </summary>
    public static string DefaultProviderName { get; set; }
}
