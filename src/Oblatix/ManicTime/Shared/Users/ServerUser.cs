using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A row of the users table. Names read in pairs (Id/UserId, Name/DisplayName, IsActive/IsInactive,
/// SID/ObjectSid) hold one value. Secrets (token, cookie, lock and reset secrets) are stored
/// encrypted, the password as a hash. The change methods return a changed copy.
/// </summary>
public class ServerUser : IUserSource
{
    /// <summary>
    /// Needed so EF Core can materialize rows.
    /// </summary>
    public ServerUser()
    {
    }

    /// <summary>
    /// Shallow copy of every property with a public setter. Strings and values are shared, and the
    /// paired mirrors (Name, SID, IsActive, PasswordHash) rewrite the same values.
    /// </summary>
    public ServerUser(ServerUser user)
    {
        foreach (var property in typeof(ServerUser).GetProperties().Where(p => p.SetMethod?.IsPublic == true))
        {
            property.SetValue(this, property.GetValue(user));
        }
    }

    [Key]
    public int UserId { get; set; }

    [NotMapped]
    public int Id => UserId;

    public string UserType { get; set; } = "";

    public string UserKey { get; set; } = "";

    public string Username { get; set; } = "";

    public string DisplayName { get; set; } = "";

    [NotMapped]
    public string Name { get => DisplayName; set => DisplayName = value; }

    public string Initials { get; set; } = "";

    public string? Email { get; set; }

    public string? ObjectGuid { get; set; }

    public string? ObjectSid { get; set; }

    [NotMapped]
    public string? SID { get => ObjectSid; set => ObjectSid = value; }

    /// <summary>
    /// For a Windows user the key is its security identifier.
    /// </summary>
    [NotMapped]
    public string SecretKey => UserKey;

    public int? DomainId { get; set; }

    public bool IsSuperAdmin { get; set; }

    public int ServerAdministrator { get; set; }

    public bool IsInactive { get; set; }

    [NotMapped]
    public bool IsActive { get => !IsInactive; set => IsInactive = !value; }

    public bool IsDeleted { get; set; }

    public string? Password { get; set; }

    [NotMapped]
    public string? PasswordHash { get => Password; set => Password = value; }

    public string? PasswordValue { get; set; }

    public string? PasswordSalt { get; set; }

    public int? PasswordHashIterations { get; set; }

    public string? Token { get; set; }

    public string? CookieSecret { get; set; }

    public string? LockSecret { get; set; }

    public string? PasswordResetSecret { get; set; }

    public DateTime? PasswordResetDate { get; set; }

    public string? MailErrorMessage { get; set; }

    public int? PrimaryTeamId { get; set; }

    public DateTime? LastLogOnDateTime { get; set; }

    public bool IsFirstLogOn { get; set; } = true;

    /// <summary>
    /// A new user locked by its encrypted lock secret (lockSecret) until it is unlocked. The
    /// e-mail is authenticationSource, or for the server's own users their username.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string? displayName,
        string? authenticationSource, string? authenticationToken, string? authenticationKey, string? authenticationData,
        string? lockSecret, int isServerAdministrator, string? password) =>
        new()
        {
            UserType = userType,
            UserKey = userKey,
            Username = username,
            DisplayName = displayName ?? username,
            Initials = MakeInitials(displayName ?? username),
            Email = authenticationSource ?? (userType == "ManicTime" ? username : null),
            Token = authenticationToken,
            CookieSecret = authenticationKey,
            LockSecret = lockSecret,
            ServerAdministrator = isServerAdministrator,
            Password = password,
        };

    /// <summary>
    /// Takes the first letter of up to two parts split on space, dot, @, backslash and underscore,
    /// upper-cased. For example, "a.b@c" gives "AB", "x" gives "X", and "" gives "".
    /// </summary>
    private static string MakeInitials(string name) =>
        string.Concat(name.Split(' ', '.', '@', '\\', '_').Where(p => p.Length > 0).Take(2).Select(p => char.ToUpperInvariant(p[0])));

    /// <summary>
    /// Sets only IsInactive; IsDeleted stays as it was.
    /// </summary>
    public ServerUser Archive() => new(this) { IsInactive = true };

    public ServerUser Deactivate() => new(this) { IsInactive = true };

    /// <summary>
    /// For the server's own users, a null source sets the e-mail to the new username; other users
    /// keep their old e-mail.
    /// </summary>
    public ServerUser Update(string username, string displayName, string userKey, string? authenticationSource) =>
        new(this)
        {
            Username = username,
            DisplayName = displayName,
            UserKey = userKey,
            Email = authenticationSource ?? (UserType == "ManicTime" ? username : Email),
        };

    /// <summary>
    /// Clears LockSecret and any mail error; the reset secret and date are left as they are.
    /// </summary>
    public ServerUser Unlock(string passwordHash, string token, string cookieSecret) =>
        new(this) { Password = passwordHash, Token = token, CookieSecret = cookieSecret, LockSecret = null, MailErrorMessage = null };

    public ServerUser ResetPassword(string passwordHash, string token, string cookieSecret) =>
        ResetPasswordHard(passwordHash, token, cookieSecret);

    /// <summary>
    /// Along with the new credentials, clears the reset secret and date; LockSecret is left as it
    /// is.
    /// </summary>
    public ServerUser ResetPasswordHard(string passwordHash, string token, string cookieSecret) =>
        new(this) { Password = passwordHash, Token = token, CookieSecret = cookieSecret, PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser RemoveResetPassword() => new(this) { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => new(this) { PrimaryTeamId = primaryTeamId };

    public ServerUser SetMailError(string? mailError) => new(this) { MailErrorMessage = mailError };
}
