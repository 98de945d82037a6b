using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// A message waiting to be sent to a user or an e-mail address.
/// </summary>
public class Notification
{
    public int Id { get; set; }

    public int? UserId { get; set; }

    public string? Email { get; set; }

    public string Kind { get; set; } = "";
}

public class NotificationService(GlobalAppSettings settings)
{
    public const string WelcomeKind = "Welcome";

    /// <summary>
    /// Queues the welcome message for a new user; without an address there is no one to send it to.
    /// </summary>
    public void WelcomeToKepler(string? email)
    {
        if (string.IsNullOrEmpty(email))
        {
            return;
        }

        using var context = new ServerDbContext(settings);
        context.Notifications.Add(new Notification { Email = email, Kind = WelcomeKind });
        context.SaveChanges();
    }

    public async Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        await using var context = new ServerDbContext(settings);
        await context.Notifications.Where(n => n.UserId == userId).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }
}
