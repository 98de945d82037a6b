using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// A user's timeline of one schema, recorded on one device.
/// </summary>
[Index(nameof(TimelineKey), IsUnique = true)]
public class Timeline
{
    public int Id { get; set; }

    /// <summary>
    /// Unique in the table, so a key matches at most one row.
    /// </summary>
    public string TimelineKey { get; set; } = "";

    public int OwnerId { get; set; }

    public string? DeviceName { get; set; }

    public string SchemaName { get; set; } = "";

    /// <summary>
    /// Built anew on each read from SchemaName and never stored.
    /// </summary>
    [NotMapped]
    public TimelineSchema Schema => new(new TimelineType(SchemaName));
}

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task DeleteUserDataAsync(int userId, CancellationToken cancellationToken);
}

public class TimelineService(GlobalAppSettings settings) : ITimelineService
{
    public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
    {
        await using var context = new ServerDbContext(settings);
        // Returns null when no row matches. The entity is not tracked, so changes to it are not
        // saved.
        return await context.Timelines.AsNoTracking().SingleOrDefaultAsync(t => t.TimelineKey == timelineKey, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteUserDataAsync(int userId, CancellationToken cancellationToken)
    {
        await using var context = new ServerDbContext(settings);
        // A single bulk delete runs in the database at once, bypassing the change tracker and
        // SaveChanges. Zero matching rows is not an error.
        await context.Timelines.Where(t => t.OwnerId == userId).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }
}
