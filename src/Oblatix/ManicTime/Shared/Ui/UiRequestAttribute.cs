using System.Text.Json;

namespace Oblatix.ManicTime.Shared.Ui;

public enum UiRequestAccess
{
    Authenticated,
    Anonymous
}

/// <summary>
/// Marks a UI request type; without Anonymous access, a caller must be authenticated.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class UiRequestAttribute : Attribute
{
    public UiRequestAccess Access { get; set; }
}

public static class UiRequestJsonOptions
{
    public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static readonly JsonSerializerOptions DefaultNotIndented = new(JsonSerializerDefaults.Web);
}
