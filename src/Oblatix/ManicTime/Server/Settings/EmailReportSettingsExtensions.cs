using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

public static class EmailReportSettingsExtensions
{
    /// <summary>
    /// E-mail reports are kept under "emailReports" as a list of entries with a "userId"; this
    /// drops the user's entries from the updater's scopes (stored on CommitAsync).
    /// </summary>
    public static void CollectUserEmailReportGarbage(this GlobalAppSettings.Updater settings, int userId, ILogger logger, TimeProvider timeProvider)
    {
        if (settings.Get<JArray>("emailReports") is not { } reports)
        {
            return;
        }

        var kept = new JArray(reports.Where(r => r.Value<int?>("userId") != userId));
        if (kept.Count != reports.Count)
        {
            settings.Set("emailReports", kept);
            logger.LogInformation("Removed {Count} e-mail reports of user {UserId} at {Time}.", reports.Count - kept.Count, userId, timeProvider.GetUtcNow());
        }
    }
}
