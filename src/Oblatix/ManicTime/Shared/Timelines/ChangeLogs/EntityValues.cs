namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// The field values of one timeline entity, keyed by camel case field name.
/// </summary>
public class EntityValues
{
    private EntityValues(IReadOnlyDictionary<string, object> values)
    {
        Values = values;
    }

    public IReadOnlyDictionary<string, object> Values { get; }

    /// <summary>
    /// Null values are left out; where a key repeats, the last non-null value wins.
    /// </summary>
    public static EntityValues CreateNonNullValues(IEnumerable<KeyValuePair<string, object?>> values)
    {
        var result = new Dictionary<string, object>();
        foreach (var (key, value) in values)
        {
            if (value is not null)
            {
                result[key] = value;
            }
        }

        return new EntityValues(result);
    }
}
