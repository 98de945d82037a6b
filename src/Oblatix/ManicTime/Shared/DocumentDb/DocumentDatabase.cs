/*
 * Streams the stored document metadata rows for one key from the server database.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.DocumentDb;

public class DocumentMetadata
{
    public int Id { get; set; }
    public string Key { get; set; } = "";
    public string? Value { get; set; }
    public DateTime UpdatedUtcTime { get; set; }
}

/// <summary>
/// A query over stored documents; All sets no filter.
/// </summary>
public sealed record DocumentQuery
{
    public static readonly DocumentQuery All = new();
}

public class DocumentDatabase(GlobalAppSettings settings)
{
    public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string key, DocumentQuery query,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The context lives as long as the enumeration and is disposed when the caller finishes or
        // stops iterating.
        await using var context = new ServerDbContext(settings);
        // Rows are read as the caller pulls them, and the enumerator's token also cancels the
        // database read.
        await foreach (var metadata in context.DocumentMetadata.Where(m => m.Key == key).AsAsyncEnumerable().WithCancellation(cancellationToken))
        {
            yield return metadata;
        }
    }
}
