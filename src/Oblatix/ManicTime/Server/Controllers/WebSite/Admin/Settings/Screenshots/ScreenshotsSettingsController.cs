/*
 * Reads and saves the global screenshot settings through two authorized actions. Both actions
 * first require the EditScreenshotsSettings operation on the caller's token. When the
 * authentication type is OpenIdConnect, the read returns only the enabled flag and the save writes
 * nothing. Otherwise the read also returns the directory and retention days, and the save writes
 * through a global-scope updater that is committed before it is disposed.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;

[Route("ui-api/screenshotsSettings")]
[Authorize]
public class ScreenshotsSettingsController(
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    IGlobalAppSettingsSnapshot appSettingsSnapshot,
    GlobalAppSettings globalAppSettings) : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor = authorizationTokenAccessor;
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot = appSettingsSnapshot;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;

    [HttpGet]
    [Route("")]
    public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
    {
        var snapshot = _globalAppSettings.GetSnapshot();
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        var screenshotsSettings = snapshot.GetScreenshotsSettings();

        // Under OpenIdConnect, Dir and KeepDays are left unset, so the response carries null for
        // both.
        if (snapshot.AuthenticationType() == "OpenIdConnect")
        {
            return new ScreenshotsSettingsViewModel
            {
                Enabled = screenshotsSettings.Enabled
            };
        }

        return new ScreenshotsSettingsViewModel
        {
            Enabled = screenshotsSettings.Enabled,
            KeepDays = screenshotsSettings.KeepDays,
            Dir = screenshotsSettings.Dir
        };
    }

    [HttpPost]
    [Route("")]
    public async Task SaveScreenshotsSettings(
        bool screenshotsEnabled,
        string? path,
        bool isPathDefault,
        int? daysLimitValue)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        // Under OpenIdConnect the request still succeeds, but nothing is written.
        if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
        {
            if (screenshotsEnabled)
            {
                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                // Enabling stores a whole new settings object. When isPathDefault is true, dir is
                // stored as null whatever path holds. A null daysLimitValue is stored as a null
                // keepDays.
                updater.SetScreenshotsSettings(new ScreenshotsSettings(
                    enabled: true,
                    dir: isPathDefault ? null : path,
                    keepDays: daysLimitValue
                    ));
                // The new values are committed inside the using scope, before the updater is
                // disposed.
                await updater.CommitAsync();
            }
            else
            {
                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                // Disabling sets only the enabled flag and passes no dir or keepDays.
                updater.SetScreenshotsEnabled(screenshotsEnabled);
                await updater.CommitAsync();
            }
        }
    }
}

/// <summary>
/// Response shape for the GET action; Dir and KeepDays stay null when the OpenIdConnect branch
/// trims them.
/// </summary>
public class ScreenshotsSettingsViewModel
{
    public bool Enabled { get; set; }
    public string? Dir { get; set; }
    public int? KeepDays { get; set; }
}
