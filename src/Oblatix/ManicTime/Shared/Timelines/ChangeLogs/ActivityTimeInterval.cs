namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// An activity's start and end; valid when it does not end before it starts.
/// </summary>
public record ActivityTimeInterval(DateTimeOffset Start, DateTimeOffset End)
{
    public static ActivityTimeInterval? CreateValidOrNull(DateTimeOffset start, DateTimeOffset end) =>
        end >= start ? new ActivityTimeInterval(start, end) : null;

    public KeyValuePair<string, object?> CreateFieldValue() =>
        KeyValuePair.Create<string, object?>("timeInterval", this);
}
