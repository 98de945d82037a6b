using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server;

internal static class LicenseChecks
{
    public static void ThrowIfNull(object? licensing)
    {
        if (licensing is null)
        {
            throw new InvalidOperationException("Licensing settings are missing.");
        }
    }

    /// <summary>
    /// A licence must be given and parse; a full key with a missing part formats as empty.
    /// </summary>
    public static void Validate(ClientSettingsLicensingDto licensing)
    {
        if (LicenseKey.Parse(licensing.License) is null)
        {
            throw new ArgumentException("License key is missing or invalid.");
        }
    }

    /// <summary>
    /// Throws unless the server has a valid licence; a demo licence counts only where allowed.
    /// </summary>
    public static void CheckLicense(DeploymentFileDto? deploymentContent, bool allowDemo)
    {
        var license = LicenseController.GetLicenseInfo().License;
        if (license is null || license.Status.IsDisabled || (license.Key.Type == LicenseKeyKind.Demo && !allowDemo))
        {
            throw new LicenseException("No valid license.");
        }
    }
}

public class LicenseException(string message) : Exception(message);
