namespace Oblatix.ManicTime.Server;

/// <summary>
/// Licence verification. The build's own verification is not part of this source, so no full or
/// composite key is accepted: both calls answer that the key is not valid.
/// </summary>
internal class ClientSettingsRepository
{
    public LicenseStatus? EvaluateLicense(string primary, string secondary) => null;

    public LicenseDetails? GetLicenseDetails(string primary, string secondary) => null;
}
