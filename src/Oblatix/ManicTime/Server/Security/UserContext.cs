using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Who the code runs for: the user (none for the system), its token and its settings scopes.
/// </summary>
public record UserContext(ServerUser? User, AuthorizationToken Token, IReadOnlyList<SettingsScope> Scopes)
{
    public static readonly UserContext System = new(null, AuthorizationToken.System, SettingsScopes.Global);
}

public static class SettingsScopes
{
    public static readonly IReadOnlyList<SettingsScope> Global = [SettingsScope.Global];

    /// <summary>
    /// A user's own settings first, then the global ones.
    /// </summary>
    public static IReadOnlyList<SettingsScope> User(int userId) => [new SettingsScope("User", userId.ToString()), SettingsScope.Global];
}

public interface IUserAccessor
{
    ServerUser? User { get; }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

public interface IUserContextScopeFactory
{
    UserContextScope Create(UserContext userContext);

    UserContextScope Create();
}

/// <summary>
/// Makes its context the ambient one of this async flow until it is disposed, when the context
/// before it comes back.
/// </summary>
public sealed class UserContextScope : IDisposable
{
    private static readonly AsyncLocal<UserContext?> Ambient = new();
    private readonly UserContext? _previous;
    private bool _disposed;

    internal UserContextScope(UserContext context)
    {
        _previous = Ambient.Value;
        Ambient.Value = context;
    }

    internal static UserContext? Current => Ambient.Value;

    public void Run(Action action)
    {
        try
        {
            action();
        }
        finally
        {
            Dispose();
        }
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
            Ambient.Value = _previous;
        }
    }
}

public class UserContextAccessor : IUserAccessor, IAuthorizationTokenAccessor, IUserContextScopeFactory
{
    public ServerUser? User => UserContextScope.Current?.User;

    public AuthorizationToken Token => UserContextScope.Current?.Token ?? AuthorizationToken.NotSet;

    public UserContextScope Create(UserContext userContext) => new(userContext);

    public UserContextScope Create() => new(UserContext.System);
}
