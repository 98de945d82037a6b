namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user comes from: its type (such as "Windows"), its key within that type,
/// and what the directory knows of it.
/// </summary>
public interface IUserSource
{
    string UserType { get; }

    string UserKey { get; }

    string Username { get; }

    string? ObjectGuid { get; }

    string? ObjectSid { get; }

    string? Email { get; }
}

public enum UserSourceType
{
    Other,
    Windows,
}

public static class UserSourceExtensions
{
    public static UserSourceType GetUserSourceType(this IUserSource source) =>
        source.UserType == "Windows" ? UserSourceType.Windows : UserSourceType.Other;

    /// <summary>
    /// Names match when they are equal, ignoring case.
    /// </summary>
    public static bool Match(this string name, string? other) => string.Equals(name, other, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// What the directory holds of a user.
/// </summary>
public class UserDetails(string? name, string? email)
{
    public string? Name { get; } = name;

    public string? Email { get; } = email;
}

public class UserNotFoundException() : Exception("User not found.");
