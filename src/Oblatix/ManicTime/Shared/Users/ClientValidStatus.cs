namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Whether a tracker's user can sign in to the server.
/// </summary>
public enum ClientValidStatus
{
    Invalid,
    Valid,
    Locked
}
