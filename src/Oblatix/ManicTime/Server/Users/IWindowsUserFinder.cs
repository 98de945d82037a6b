using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.Users;

public enum UserSearchError
{
    UserNotFound,
    SearchFailed,
}

/// <summary>
/// Finds Windows accounts (Windows only).
/// </summary>
public interface IWindowsUserFinder
{
    [SupportedOSPlatform("windows")]
    WindowsUser Find(string username);

    [SupportedOSPlatform("windows")]
    (WindowsUser, UserSearchError?) FindByName(string username);

    [SupportedOSPlatform("windows")]
    WindowsUser FindBySecurityId(string securityIdentifier);
}

[SupportedOSPlatform("windows")]
internal static class ActiveDirectoryHelper
{
    /// <summary>
    /// The directory's name and e-mail of the account with this security identifier; null when
    /// it has no name there.
    /// </summary>
    public static async Task<(string DisplayName, string? Email)?> GetUserDetailsAsync(string securityIdentifier)
    {
        var details = await new WindowsUserFinder().GetUserDetailsAsync(securityIdentifier, CancellationToken.None).ConfigureAwait(false);
        return details?.Name == null ? null : (details.Name, details.Email);
    }
}
