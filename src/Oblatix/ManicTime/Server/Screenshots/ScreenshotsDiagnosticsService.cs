/*
 * Deletes screenshot diagnostics rows for a user, matched on the user id stored as a string.
 */
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// What is recorded of a user's screenshot for diagnostics.
/// </summary>
public class ScreenshotDiagnostics
{
    public int Id { get; set; }

    public string UserId { get; set; } = "";
}

public class ScreenshotsDiagnosticsService(GlobalAppSettings settings)
{
    /// <summary>
    /// The id is converted with ToString, so 42 matches rows whose UserId is "42" but not "042".
    /// </summary>
    public Task DeleteUserData(int userId, CancellationToken cancellationToken) =>
        DeleteScreenshotsForUserAsync(userId.ToString(), cancellationToken);

    public async Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        await using var context = new ServerDbContext(settings);
        await context.ScreenshotsDiagnostics.Where(s => s.UserId == userId).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }
}
