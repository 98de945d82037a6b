using System.ComponentModel.DataAnnotations;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A team and its members; two teams are equal when their ids are.
/// </summary>
public class Team : IEquatable<Team>
{
    public int Id { get; set; }

    public string Name { get; set; } = "";

    public List<TeamMember> Members { get; set; } = [];

    public Team RemoveMember(int userId) =>
        new() { Id = Id, Name = Name, Members = Members.Where(m => m.UserId != userId).ToList() };

    public bool Equals(Team? other) => other is not null && other.Id == Id;

    public override bool Equals(object? obj) => Equals(obj as Team);

    public override int GetHashCode() => Id;
}

/// <summary>
/// A membership; one made through an environment names it.
/// </summary>
[Owned]
public class TeamMember
{
    [Key]
    public int Id { get; set; }

    public int UserId { get; set; }

    public string? EnvironmentId { get; set; }
}

public record TeamSaved(Team Team);

public class TeamDatabase(GlobalAppSettings settings)
{
    private readonly Subject<TeamSaved> _saved = new();

    /// <summary>
    /// Each save (also of a membership removed) is published here after it is stored.
    /// </summary>
    public IObservable<TeamSaved> Saved => _saved.AsObservable();

    public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken)
    {
        await using var context = new ServerDbContext(settings);
        return await context.Teams.AsNoTracking().ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts a team whose Id is 0; else stores its name and replaces its members.
    /// </summary>
    public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        Team stored;
        await using (var context = new ServerDbContext(settings))
        {
            stored = team.Id == 0
                ? new Team()
                : await context.Teams.SingleAsync(t => t.Id == team.Id, cancellationToken).ConfigureAwait(false);
            stored.Name = team.Name;
            stored.Members.Clear();
            stored.Members.AddRange(team.Members.Select(m => new TeamMember { UserId = m.UserId, EnvironmentId = m.EnvironmentId }));
            if (stored.Id == 0)
            {
                context.Teams.Add(stored);
            }

            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        _saved.OnNext(new TeamSaved(stored));
        return stored;
    }

    public async Task RemoveUserRefForUserAsync(int userId, CancellationToken cancellationToken)
    {
        foreach (var team in (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(t => t.Members.Any(m => m.UserId == userId)))
        {
            await SaveAsync(team.RemoveMember(userId), cancellationToken).ConfigureAwait(false);
        }
    }
}
