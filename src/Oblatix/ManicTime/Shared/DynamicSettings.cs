using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// Serialized settings made of sections; a section is named by its DTO type, so
/// ClientSettingsLicensingDto is the section "Licensing".
/// </summary>
public class DynamicSettings
{
    private readonly JObject _values;

    public DynamicSettings(string? serialized)
    {
        _values = string.IsNullOrEmpty(serialized) ? new JObject() : JObject.Parse(serialized);
    }

    /// <summary>
    /// Replaces the one entry of the section with the DTO's value; other entries are kept.
    /// </summary>
    public DynamicSettings Update(string entryName, object section)
    {
        var sectionName = section.GetType().Name.Replace("ClientSettings", "").Replace("Dto", "");
        if (_values[sectionName] is not JObject values)
        {
            _values[sectionName] = values = new JObject();
        }

        values[entryName] = JObject.FromObject(section)[entryName];
        return this;
    }

    public string Serialize() => _values.ToString(Formatting.None);
}
