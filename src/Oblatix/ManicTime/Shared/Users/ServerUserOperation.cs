namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// What may be done to a user; the first one only to oneself.
/// </summary>
public enum ServerUserOperation
{
    ChangeLoggedInUsersPassword,
    UpdateOtherUsersSettings,
    SetUserPasswordHardReset,
    EditOtherUsersGroups,
    EditOtherUsersTags,
    ActivateUser,
    DeactivateUser,
}

/// <summary>
/// A row of the allowed-operations query.
/// </summary>
public class ServerUserAllowedOperation
{
    public int UserId { get; set; }

    public ServerUserOperation ServerUserOperation { get; set; }

    public bool IsAllowedForSelf { get; set; }
}

public interface IUserService
{
    Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken);

    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);
}

/// <summary>
/// The operations the current user may do to one user. Passwords are only the server's own
/// store's; an inactive user may be activated only while the licence has a free seat.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
{
    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user)
    {
        var ownStore = authenticationType == "ManicTime" && user.UserType == "ManicTime";
        if (user.UserId == currentUserId)
        {
            return ownStore ? new HashSet<ServerUserOperation> { ServerUserOperation.ChangeLoggedInUsersPassword } : new HashSet<ServerUserOperation>();
        }

        var operations = new HashSet<ServerUserOperation>
        {
            ServerUserOperation.UpdateOtherUsersSettings,
            ServerUserOperation.EditOtherUsersGroups,
            ServerUserOperation.EditOtherUsersTags,
            user.IsInactive ? ServerUserOperation.ActivateUser : ServerUserOperation.DeactivateUser,
        };
        if (user.IsInactive && !isUserCountBelowLicenseLimit)
        {
            operations.Remove(ServerUserOperation.ActivateUser);
        }

        if (ownStore)
        {
            operations.Add(ServerUserOperation.SetUserPasswordHardReset);
        }

        return operations;
    }
}

public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userBuilder)
{
    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => userBuilder.GetAllowedOperations(user);
}
