using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user of the server's own store, as a request gives it: the username is its e-mail address
/// and its key the lower-cased username; the password and secrets are plain values.
/// </summary>
public class ManicTimeUser : ServerUser
{
    public ManicTimeUser(string username, string? displayName = null, string? password = null, string? token = null,
        string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
    {
        UserType = "ManicTime";
        Username = username;
        UserKey = username?.ToLowerInvariant() ?? "";
        DisplayName = displayName ?? username ?? "";
        Email = username;
        Password = password;
        Token = token;
        CookieSecret = cookieSecret;
        LockSecret = lockSecret;
        PasswordResetSecret = passwordResetSecret;
    }

    public bool ValidateEmail() => MailAddress.TryCreate(Email, out var address) && address.Address == Email;
}
