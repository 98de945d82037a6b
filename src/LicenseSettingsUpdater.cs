/*
 * Stores a license key in the server's global client settings. A composite key is first looked up
 * through the client settings repository, and an exception is thrown when no details come back.
 * Every key is then formatted into a licensing DTO and validated. The result is merged into the
 * global settings under the License property name and committed through a global-scope updater.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseSettingsUpdater
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ClientSettingsRepository _clientSettingsRepository;

    public LicenseSettingsUpdater(
        GlobalAppSettings globalAppSettings,
        ClientSettingsRepository clientSettingsRepository
    )
    {
        _globalAppSettings = globalAppSettings;
        _clientSettingsRepository = clientSettingsRepository;
    }

    public async Task SetLicenseAsync(
        LicenseKey licenseKey,
        CancellationToken cancellationToken = default
    )
    {
        // Only composite keys are checked against stored details; other kinds go straight to
        // formatting and validation.
        if (licenseKey.Kind == LicenseKeyKind.Composite)
        {
            var licenseDetails = _clientSettingsRepository.GetLicenseDetails(
                licenseKey.Primary,
                licenseKey.Secondary
            );
            if (licenseDetails is null)
            {
                throw new InvalidOperationException("License could not be resolved.");
            }
        }

        var clientSettings = new ClientSettingsLicensingDto { License = licenseKey.Format() };
        LicenseChecks.Validate(clientSettings);

        // The using declaration disposes the updater when the method ends, after the commit has
        // been awaited.
        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var serverClientSettings = updater.GetClientSettings();
        // The with expression copies the settings record and replaces only Global, re-serialized
        // from dynamic settings whose License entry comes from the validated DTO.
        updater.SetClientSettings(
            serverClientSettings with
            {
                Global = new DynamicSettings(serverClientSettings.Global).Update(
                        nameof(ClientSettingsLicensingDto.License),
                        clientSettings
                    )
                    .Serialize()
            }
        );
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
