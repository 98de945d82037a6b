using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Assignments;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

public class AssignmentUpdaterFactory(GlobalAppSettings settings)
{
    /// <summary>
    /// Each updater gets its own new context. Nothing is awaited, so the returned task is already
    /// complete.
    /// </summary>
    public Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new AssignmentUpdater(new ServerDbContext(settings)));
}
