namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// The server's own authentication: user name and password checked against the user store.
/// </summary>
public class ManicTimeAuthenticationModule
{
    public const string SchemeName = "ManicTime";
}
