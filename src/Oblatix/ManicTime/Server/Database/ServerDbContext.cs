using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Database;

/// <summary>
/// The server's one SQLite database in the data folder. Each store adds its tables in a part of
/// this partial class; the schema is made at start by StorageConfigurationStartupService.
/// </summary>
public partial class ServerDbContext(GlobalAppSettings settings) : DbContext
{
    public DbSet<DocumentMetadata> DocumentMetadata => Set<DocumentMetadata>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) =>
        optionsBuilder.UseSqlite("Data Source=" + Path.Combine(settings.GetSnapshot().DataDir(), "Server.db"));
}
