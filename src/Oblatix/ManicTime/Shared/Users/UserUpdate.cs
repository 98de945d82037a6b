namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A change to a stored user: null values are left as they are. The object GUID is written
/// (also when null) only with UpdateObjectGuid, the password only with UpdatePassword.
/// </summary>
public class UserUpdate(bool isSuperAdmin)
{
    public bool IsSuperAdmin { get; } = isSuperAdmin;

    public bool? IsInactive { get; set; }

    public string? Username { get; set; }

    public string? Name { get; set; }

    public string? Email { get; set; }

    public string? Initials { get; set; }

    public int? DomainId { get; set; }

    public string? ObjectSid { get; set; }

    public string? ObjectGuid { get; set; }

    public bool UpdateObjectGuid { get; set; }

    public string? Password { get; set; }

    public bool UpdatePassword { get; set; }

    public void ApplyTo(ServerUser user)
    {
        user.IsSuperAdmin = IsSuperAdmin;
        user.IsInactive = IsInactive ?? user.IsInactive;
        user.Username = Username ?? user.Username;
        user.DisplayName = Name ?? user.DisplayName;
        user.Email = Email ?? user.Email;
        user.Initials = Initials ?? user.Initials;
        user.DomainId = DomainId ?? user.DomainId;
        user.ObjectSid = ObjectSid ?? user.ObjectSid;
        if (UpdateObjectGuid)
        {
            user.ObjectGuid = ObjectGuid;
        }

        if (UpdatePassword)
        {
            user.Password = Password;
            user.PasswordValue = null;
            user.PasswordSalt = null;
            user.PasswordHashIterations = null;
        }
    }
}

public static class ServerUserConverter
{
    /// <summary>
    /// An update that writes the user's values; with updatePassword also its password.
    /// </summary>
    public static UserUpdate? Create(ServerUser? user, bool updatePassword) =>
        user == null
            ? null
            : new UserUpdate(user.IsSuperAdmin)
            {
                IsInactive = user.IsInactive,
                Username = user.Username,
                Name = user.DisplayName,
                Email = user.Email,
                Initials = user.Initials,
                DomainId = user.DomainId,
                ObjectSid = user.ObjectSid,
                ObjectGuid = user.ObjectGuid,
                Password = user.Password,
                UpdatePassword = updatePassword,
            };
}

/// <summary>
/// Which users to read; All sets no filter.
/// </summary>
public sealed record UserDatabaseQuery
{
    public static readonly UserDatabaseQuery All = new();

    public string? UserType { get; init; }

    public string? UserKey { get; init; }

    public int[]? UserIds { get; init; }

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);
}
