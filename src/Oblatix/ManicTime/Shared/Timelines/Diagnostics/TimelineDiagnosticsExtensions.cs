namespace Oblatix.ManicTime.Shared.Timelines.Diagnostics;

public static class TimelineDiagnosticsExtensions
{
    /// <summary>
    /// Null and empty names both read as "unknown device".
    /// </summary>
    public static string GetDeviceDisplayName(this Timeline timeline) =>
        string.IsNullOrEmpty(timeline.DeviceName) ? "unknown device" : timeline.DeviceName;
}
