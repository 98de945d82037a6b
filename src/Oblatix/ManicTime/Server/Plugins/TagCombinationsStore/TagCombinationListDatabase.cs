using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// A user's list of tag combinations.
/// </summary>
public class TagCombinationList
{
    public int Id { get; set; }

    public int UserId { get; set; }
}

public class TagCombinationListDatabase(GlobalAppSettings settings)
{
    public async Task DeleteUserAsync(int userId, CancellationToken cancellationToken)
    {
        await using var context = new ServerDbContext(settings);
        await context.TagCombinationLists.Where(l => l.UserId == userId).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The database serves one tenant, so the tenant's lists are all of them.
    /// </summary>
    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        await using var context = new ServerDbContext(settings);
        await context.TagCombinationLists.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }
}
