/*
 * Reads the global client settings, parses their stored license string, and turns it into API key
 * settings. A demo key returns a fixed demo result without contacting the checker. A full key's
 * two parts go to the repository for evaluation, and a null result there, or a missing license
 * string, makes the resolver return null.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.ClientSettings.Impexp;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseResolver
{
    private readonly GlobalAppSettings _globalSettings;
    private readonly ClientSettingsRepository _licenseChecker;

    public LicenseResolver(GlobalAppSettings globalSettings, ClientSettingsRepository licenseChecker)
    {
        _globalSettings = globalSettings;
        _licenseChecker = licenseChecker;
    }

    /// <summary>
    /// Null means no usable license: either no license string is stored or the checker rejected the
    /// full key.
    /// </summary>
    public ApiKeySettings? Evaluate()
    {
        var clientSettings = _globalSettings
            .GetSnapshotForGlobalScope(null, false)
            .GetClientSettings()
            .DeserializeGlobal();
        var licensing = clientSettings?.Licensing;
        LicenseChecks.ThrowIfNull(licensing);
        var parsedLicense = LicenseKey.Parse(licensing?.License);
        if (parsedLicense == null)
        {
            return null;
        }

        if (parsedLicense.Kind == LicenseKeyKind.Demo)
        {
            return ApiKeySettings.DemoEvaluationResult;
        }

        // Primary and Secondary are already trimmed by LicenseKey, so the checker receives values
        // without surrounding whitespace.
        var evaluationResult = _licenseChecker.EvaluateLicense(parsedLicense.Primary, parsedLicense.Secondary);
        if (evaluationResult == null)
        {
            return null;
        }

        // The parsed key is paired with the checker's result so that callers get both.
        return new ApiKeySettings(parsedLicense, evaluationResult);
    }
}
