/*
 * Keeps server roles and their members. Removing a user loads every role that lists the user,
 * drops the matching member entries in memory and saves once.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public class ServerRole
{
    public int Id { get; set; }

    public string Name { get; set; } = "";

    public List<ServerRoleMember> Members { get; set; } = [];
}

/// <summary>
/// Members are owned by their role, so taking one out of the list deletes its row on save.
/// </summary>
[Owned]
public class ServerRoleMember
{
    /// <summary>
    /// Each member in the owned collection gets its own key.
    /// </summary>
    [Key]
    public int Id { get; set; }

    public int UserId { get; set; }
}

public class ServerRoleDatabase(GlobalAppSettings settings)
{
    public Task RemoveForUserAsync(int userId, CancellationToken cancellationToken) =>
        RemoveUserFromAllServerRolesAsync(userId, cancellationToken);

    public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        await using var context = new ServerDbContext(settings);
        // The query is tracked, so SaveChangesAsync detects the removed members.
        foreach (var role in await context.ServerRoles.Where(r => r.Members.Any(m => m.UserId == userId)).ToArrayAsync(cancellationToken).ConfigureAwait(false))
        {
            role.Members.RemoveAll(m => m.UserId == userId);
        }

        // One save covers all roles; with no matching roles there is nothing to write.
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
