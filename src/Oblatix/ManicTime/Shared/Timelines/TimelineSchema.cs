namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// A timeline's type, named like "Applications".
/// </summary>
public record TimelineType(string Name);

public record TimelineSchema(TimelineType Type);
