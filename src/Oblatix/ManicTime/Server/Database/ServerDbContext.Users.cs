/*
 * Adds the user-related tables to the server's EF Core context: users, teams, roles, leave, tag
 * combination lists, notifications, screenshot diagnostics, timelines and assignments.
 */
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Assignments;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Database;

public partial class ServerDbContext
{
    /// <summary>
    /// A public DbSet property puts its entity into the EF model. Each get-only property returns
    /// Set&lt;T&gt;() on every access instead of a stored field.
    /// </summary>
    public DbSet<ServerUser> Users => Set<ServerUser>();

    public DbSet<Team> Teams => Set<Team>();

    public DbSet<ServerRole> ServerRoles => Set<ServerRole>();

    public DbSet<Leave> Leaves => Set<Leave>();

    public DbSet<LeaveType> LeaveTypes => Set<LeaveType>();

    public DbSet<AnnualLeave> AnnualLeaves => Set<AnnualLeave>();

    public DbSet<TagCombinationList> TagCombinationLists => Set<TagCombinationList>();

    public DbSet<Notification> Notifications => Set<Notification>();

    public DbSet<ScreenshotDiagnostics> ScreenshotsDiagnostics => Set<ScreenshotDiagnostics>();

    public DbSet<Timeline> Timelines => Set<Timeline>();

    public DbSet<Assignment> Assignments => Set<Assignment>();
}
