namespace Oblatix.ManicTime.Shared.TimeProviders;

/// <summary>
/// The time of a time provider; System reads the machine's clock.
/// </summary>
public class Clock(TimeProvider timeProvider)
{
    public static Clock System { get; } = new(TimeProvider.System);

    public DateTime DateTimeNow() => timeProvider.GetLocalNow().DateTime;
}
