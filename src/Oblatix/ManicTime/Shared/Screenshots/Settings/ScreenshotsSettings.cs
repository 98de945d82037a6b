using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// Whether screenshots are kept, in which folder (null: the default one) and for how many days
/// (null: without limit).
/// </summary>
public record ScreenshotsSettings
{
    public ScreenshotsSettings(bool enabled, string? dir, int? keepDays)
    {
        Enabled = enabled;
        Dir = dir;
        KeepDays = keepDays;
    }

    public bool Enabled { get; init; }

    public string? Dir { get; init; }

    public int? KeepDays { get; init; }
}

public static class ScreenshotsSettingsExtensions
{
    private const string Key = "screenshots";

    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<ScreenshotsSettings>(Key) ?? new ScreenshotsSettings(false, null, null);

    public static void SetScreenshotsSettings(this GlobalAppSettings.Updater updater, ScreenshotsSettings settings) =>
        updater.Set(Key, settings);

    /// <summary>
    /// Only the switch changes; the folder and days are kept.
    /// </summary>
    public static void SetScreenshotsEnabled(this GlobalAppSettings.Updater updater, bool enabled) =>
        updater.SetScreenshotsSettings(updater.GetScreenshotsSettings() with { Enabled = enabled });
}
