/*
 * Removes leave data from the server database: one user's leaves, or every leave type. Each method
 * opens its own ServerDbContext and deletes with one set-based statement, so no rows are loaded or
 * tracked.
 */
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// A user's leave of absence.
/// </summary>
public class Leave
{
    public int Id { get; set; }

    public int UserId { get; set; }
}

public class LeaveType
{
    public int Id { get; set; }

    public string Name { get; set; } = "";
}

public class LeaveService(GlobalAppSettings settings)
{
    public async Task DeleteUserDataAsync(int userId, CancellationToken cancellationToken)
    {
        // The context is disposed when the method ends, after the delete has run.
        await using var context = new ServerDbContext(settings);
        // A user with no leaves deletes nothing and does not fail.
        await context.Leaves.Where(l => l.UserId == userId).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Delegates unchanged, so both names delete the same rows.
    /// </summary>
    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) => DeleteUserDataAsync(userId, cancellationToken);
}

/// <summary>
/// Leave types; the database serves one tenant, so a tenant's types are all of them.
/// </summary>
public class LeaveTypeDatabase(GlobalAppSettings settings)
{
    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        await using var context = new ServerDbContext(settings);
        await context.LeaveTypes.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }
}
