using System.Linq.Expressions;
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Assignments;

/// <summary>
/// A tag assigned to a user's activity.
/// </summary>
public class Assignment
{
    public int Id { get; set; }

    public int UserId { get; set; }
}

/// <summary>
/// Collects changes to the assignments; they are stored together by CommitAsync.
/// </summary>
public sealed class AssignmentUpdater(ServerDbContext context) : IDisposable
{
    public void DeleteAll() => context.Assignments.RemoveRange(context.Assignments);

    public void DeleteRange(Expression<Func<Assignment, bool>> predicate) => context.Assignments.RemoveRange(context.Assignments.Where(predicate));

    public Task CommitAsync(CancellationToken cancellationToken) => context.SaveChangesAsync(cancellationToken);

    public void Dispose() => context.Dispose();
}
