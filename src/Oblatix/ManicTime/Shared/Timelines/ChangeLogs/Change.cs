namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// A change already applied to a timeline; later entities refer to it by its entity id.
/// </summary>
public record Change(string EntityId);
