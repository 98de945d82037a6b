/*
 * Records an evaluated licence as a key (kind and formatted text) plus its status; the demo result
 * pairs the empty key with an enabled status allowing five users.
 */
namespace Oblatix.ManicTime.Server;

internal record ApiKey(LicenseKeyKind Type, string Value);

internal record LicenseStatus(bool IsDisabled, LicenseDetails Details);

/// <summary>
/// An evaluated licence: its key and its status.
/// </summary>
internal record ApiKeySettings(ApiKey Key, LicenseStatus Status)
{
    public const int DemoMaxUsers = 5;

    public static readonly ApiKeySettings DemoEvaluationResult = new(LicenseKey.Empty,
        new LicenseStatus(false, new LicenseDetails(false, null, DemoMaxUsers, "Demo")));

    /// <summary>
    /// Turns a parsed key into the stored form by keeping its kind and formatting its value.
    /// </summary>
    public ApiKeySettings(LicenseKey key, LicenseStatus status) : this(new ApiKey(key.Kind, key.Format()), status)
    {
    }
}
