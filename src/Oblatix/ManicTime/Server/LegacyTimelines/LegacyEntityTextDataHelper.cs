/*
 * Converts between the XML text data stored on legacy timeline entities and key/value pairs.
 * Reading parses the XML and yields one camel-cased pair for each non-skipped child element of the
 * root. Writing builds a root element named from a schema prefix, the entity type name and
 * TextData, with one Pascal-cased child element per value. Only schemas listed in the prefix table
 * can be written; any other schema yields null.
 */
using System.Dynamic;
using System.Xml.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityTextDataHelper
{
    /// <summary>
    /// Maps a schema name to the first part of the XML root name; a schema missing here produces no
    /// text data.
    /// </summary>
    private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
    {
        { ChangeLogSchemas.Application.Type.Name, "Application" },
        { ChangeLogSchemas.Document.Type.Name, "Document" },
        { ChangeLogSchemas.ComputerUsage.Type.Name, "ComputerUsage" },
        { ChangeLogSchemas.Tag.Type.Name, "Tag" },
    };

    public static IEnumerable<KeyValuePair<string, object?>> GetValuesFromTextData(string? textData)
    {
        // remove possible utf-8 BOM
        if (!string.IsNullOrEmpty(textData) && textData[0] == '\uFEFF')
        {
            textData = textData[1..];
        }

        var root = string.IsNullOrEmpty(textData)
            ? null
            : XDocument.Parse(textData).Root;
        if (root is null)
        {
            yield break;
        }

        foreach (var element in root.Elements())
        {
            // Self-closing elements and the IsOvernightActivity flag are skipped, so they never
            // appear in the returned values.
            if (element.IsEmpty || element.Name.LocalName == "IsOvernightActivity")
            {
                continue;
            }

            // RelatedActivityId becomes an int when its text parses, so
            // <RelatedActivityId>42</RelatedActivityId> yields the number 42. Every other value
            // stays the element's string text.
            yield return KeyValuePair.Create<string, object?>(
                element.Name.LocalName.ToCamelCase(),
                element.Name.LocalName == "RelatedActivityId"
                && int.TryParse(element.Value, out var relatedActivityId)
                    ? relatedActivityId
                    : element.Value
            );
        }
    }

    public static string? GetTextDataFromActivity(
        string schemaName,
        string entityTypeName,
        int? relatedActivityId,
        string? activityNotes,
        ExpandoObject? other
    ) => GetTextData(schemaName, entityTypeName, relatedActivityId, activityNotes, other);

    public static string? GetTextDataFromGroup(
        string schemaName,
        string entityTypeName,
        ExpandoObject? other
    ) => GetTextData(schemaName, entityTypeName, null, null, other);

    private static string? GetTextData(
        string schemaName,
        string entityTypeName,
        int? relatedActivityId,
        string? notes,
        ExpandoObject? other
    )
    {
        // With no extra values, no related activity and null notes there is nothing to write, so
        // null is returned before the schema is even checked.
        if ((other is null || !other.Any()) && !relatedActivityId.HasValue && notes is null)
        {
            return null;
        }

        if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
        {
            return null;
        }

        IEnumerable<KeyValuePair<string, object?>> values = other ?? Enumerable.Empty<KeyValuePair<string, object?>>();

        if (relatedActivityId is not null)
        {
            values = values.Append(KeyValuePair.Create<string, object?>("RelatedActivityId", relatedActivityId));
        }

        if (notes is not null)
        {
            values = values.Append(KeyValuePair.Create<string, object?>("Notes", notes));
        }

        // Each key becomes an element name, and a key that appears twice produces two sibling
        // elements with the same name.
        var elements = values
            .Select(v => new XElement(v.Key.ToPascalCase(), v.Value))
            .ToArray();

        if(!elements.Any())
        {
            return null;
        }

        var rootName = GetTextDataRootName(schemaName, entityTypeName);
        return new XElement(
            rootName,
            elements
        ).ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// The schema named by ChangeLogSchemas.Tag combined with entity type Group gives the root name
    /// TagGroupTextData.
    /// </summary>
    private static XName GetTextDataRootName(string schemaName, string entityTypeName)
    {
        var prefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName)
                     ?? throw new InvalidOperationException("Unknown text data schema name: " + schemaName);
        return prefix + entityTypeName + "TextData";
    }
}
