/*
 * Serializes any object to JSON using Newtonsoft's default settings.
 */
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared;

public static class JsonExtensions
{
    public static string ToJson(this object value) => JsonConvert.SerializeObject(value);
}
