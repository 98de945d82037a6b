namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// A legacy timeline group list; GroupIds name groups of the same timeline.
/// </summary>
public class GroupListResource
{
    public string? Color { get; set; }
    public string[] GroupIds { get; set; } = [];
}
