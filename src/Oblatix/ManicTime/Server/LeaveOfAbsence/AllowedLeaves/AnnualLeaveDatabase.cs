/*
 * Deletes and lists annual leave rows. Each method opens its own ServerDbContext from the settings
 * and disposes it before returning. Reads are untracked, and deletes run as single set-based
 * statements.
 */
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// A user's allowed annual leave.
/// </summary>
public class AnnualLeave
{
    public int Id { get; set; }

    public AnnualLeaveUser User { get; set; } = new();
}

/// <summary>
/// Owned: the user part is stored with its AnnualLeave and cannot exist without it, so User.UserId
/// can be filtered directly.
/// </summary>
[Owned]
public class AnnualLeaveUser
{
    public int UserId { get; set; }
}

public class AnnualLeaveDatabase(GlobalAppSettings settings)
{
    public async Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken)
    {
        await using var context = new ServerDbContext(settings);
        return await context.AnnualLeaves.AsNoTracking().ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken)
    {
        await using var context = new ServerDbContext(settings);
        // One DELETE runs without loading entities; an unknown id deletes nothing and does not
        // throw.
        await context.AnnualLeaves.Where(l => l.Id == id).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteUserDataAsync(int userId, CancellationToken cancellationToken)
    {
        await using var context = new ServerDbContext(settings);
        // Removes every leave of the user; a user without leave affects no rows.
        await context.AnnualLeaves.Where(l => l.User.UserId == userId).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }
}
