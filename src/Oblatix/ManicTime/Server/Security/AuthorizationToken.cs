using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    ViewUsers,
    EditScreenshotsSettings,
    CreateSetup,
}

/// <summary>
/// Thrown when the current token does not allow an operation (HTTP 403).
/// </summary>
public class OperationNotAuthorizedException(Operation operation)
    : Exception($"Operation {operation} is not authorized.")
{
    public Operation Operation { get; } = operation;
}

/// <summary>
/// What the current user may do: operations over everyone, and operations only over the other
/// members of the user's teams. A super admin (and the system) may do everything.
/// </summary>
public class AuthorizationToken
{
    public static readonly AuthorizationToken NotSet = new(false, [], []);

    public static readonly AuthorizationToken System = new(true, [], []);

    private readonly bool _isAuthorizedForAll;
    private readonly IReadOnlySet<Operation> _operations;
    private readonly IReadOnlySet<Operation> _teamMemberOperations;

    private AuthorizationToken(bool isAuthorizedForAll, IEnumerable<Operation> operations, IEnumerable<Operation> teamMemberOperations)
    {
        _isAuthorizedForAll = isAuthorizedForAll;
        _operations = operations.ToHashSet();
        _teamMemberOperations = teamMemberOperations.ToHashSet();
    }

    public static AuthorizationToken ForUser(ServerUser user, IEnumerable<Operation>? operations = null,
        IEnumerable<Operation>? teamMemberOperations = null) =>
        new(user.IsSuperAdmin, operations ?? [], teamMemberOperations ?? []);

    public bool IsAuthorized(Operation operation) => _isAuthorizedForAll || _operations.Contains(operation);

    public bool IsAuthorizedForTeamMembers(Operation operation) => IsAuthorized(operation) || _teamMemberOperations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
        {
            throw new OperationNotAuthorizedException(operation);
        }
    }
}
