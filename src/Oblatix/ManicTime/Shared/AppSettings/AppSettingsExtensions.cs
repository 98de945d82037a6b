/*
 * Typed accessors for named settings keys, with defaults where a missing key must still give a
 * value.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class AppSettingsExtensions
{
    /// <summary>
    /// A relative path is made absolute against the current directory; when unset, it is Data under
    /// the application's base folder.
    /// </summary>
    public static string DataDir(this IGlobalAppSettingsSnapshot settings) =>
        Path.GetFullPath(settings.Get<string>("DataDir") ?? Path.Combine(AppContext.BaseDirectory, "Data"));

    /// <summary>
    /// When unset, it follows DataDir: a data dir of /srv/mt gives /srv/mt/Logs.
    /// </summary>
    public static string LogsDir(this IGlobalAppSettingsSnapshot settings) =>
        Path.GetFullPath(settings.Get<string>("LogsDir") ?? Path.Combine(settings.DataDir(), "Logs"));

    public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot settings) => settings.Get<DateTime?>("MinActivityDate");

    /// <summary>
    /// The server's own user store unless "Windows" or "OpenIdConnect" is set.
    /// </summary>
    public static string AuthenticationType(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<string>("AuthenticationType") ?? "ManicTime";

    public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<DeploymentFileDto>("deploymentContent");

    /// <summary>
    /// A missing entry gives settings built with null instead of null, so callers need no null
    /// check.
    /// </summary>
    public static ServerClientSettingsDto GetClientSettings(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<ServerClientSettingsDto>("clientSettings") ?? new ServerClientSettingsDto(null);

    public static void SetClientSettings(this GlobalAppSettings.Updater updater, ServerClientSettingsDto clientSettings) =>
        updater.Set("clientSettings", clientSettings);
}
