namespace Oblatix.ManicTime.Server;

internal record LicenseInfo(ApiKeySettings? License, bool AreServerUsersCounted, int LicensedServerUserCount);

/// <summary>
/// The server's licence state, read from the resolver that the container hands in at start.
/// Without a licence no server user seat is licensed.
/// </summary>
internal static class LicenseController
{
    private static LicenseResolver? _resolver;

    public static void Initialize(LicenseResolver resolver) => _resolver = resolver;

    public static LicenseInfo GetLicenseInfo()
    {
        var license = _resolver?.Evaluate();
        var maxUsers = license is null || license.Status.IsDisabled ? 0 : license.Status.Details.MaxUsers;
        return new LicenseInfo(license, maxUsers.HasValue, maxUsers ?? 0);
    }
}
