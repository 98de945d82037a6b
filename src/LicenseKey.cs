/*
 * Holds a license key as either a demo kind or a full kind with two trimmed parts, and converts it
 * to and from a single string. Parse turns a stored string into a key, and Format turns a key back
 * into a string. Demo keys carry no parts, so only full keys with both parts format to a joined
 * value.
 */
using System;

internal record LicenseKey(LicenseKeyKind Kind, string Primary, string Secondary)
{
    /// <summary>
    /// The initializer replaces the positional value with its trimmed form; a null argument stays
    /// null.
    /// </summary>
    public string Primary { get; } = Primary?.Trim();

    public string Secondary { get; } = Secondary?.Trim();

    public static LicenseKey Create(string primary, string secondary)
        => new LicenseKey(LicenseKeyKind.Full, primary, secondary);

    public string Format()
    {
        if (Kind == LicenseKeyKind.Demo)
        {
            return StringConstants.yyd(34966);
        }

        // A full key missing either part falls through and formats as an empty string.
        if (Kind == LicenseKeyKind.Full && !string.IsNullOrEmpty(Primary) && !string.IsNullOrEmpty(Secondary))
        {
            return Primary + StringConstants.yyd(34960) + Secondary;
        }

        return string.Empty;
    }

    /// <summary>
    /// Parses a serializable "smart" string into a new instance of <see cref="LicenseKey" />.
    /// </summary>
    public static LicenseKey Parse(string? serializedValue)
    {
        if (string.IsNullOrWhiteSpace(serializedValue))
        {
            return null;
        }

        // A string equal to the demo marker becomes a demo key with no parts.
        if (serializedValue == StringConstants.yyd(34958))
        {
            return new LicenseKey(LicenseKeyKind.Demo, null, null);
        }

        // The text before the first separator becomes the primary part and the text after it the
        // secondary part; any later segments are ignored.
        var parts = serializedValue.Split(StringConstants.yyd(34952), StringSplitOptions.None);
        return new LicenseKey(LicenseKeyKind.Full, parts[0], parts[1]);
    }

    /// <summary>
    /// Empty is a demo key, so calling Format on it returns the demo string, not an empty string.
    /// </summary>
    public static readonly LicenseKey Empty = new LicenseKey(LicenseKeyKind.Demo, null, null);
}
