namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

/// <summary>
/// The timeline schemas whose legacy entities carry text data.
/// </summary>
public static class ChangeLogSchemas
{
    public static readonly TimelineSchema Application = new(new TimelineType("Applications"));
    public static readonly TimelineSchema Document = new(new TimelineType("Documents"));
    public static readonly TimelineSchema ComputerUsage = new(new TimelineType("ComputerUsage"));
    public static readonly TimelineSchema Tag = new(new TimelineType("Tags"));
}
