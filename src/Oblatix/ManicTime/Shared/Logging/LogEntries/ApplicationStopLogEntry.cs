namespace Oblatix.ManicTime.Shared.Logging.LogEntries;

public abstract class LogEntry
{
    public string Event => GetType().Name.Replace("LogEntry", "");

    public DateTime TimeUtc { get; } = DateTime.UtcNow;
}

/// <summary>
/// Written when the server shuts down.
/// </summary>
public class ApplicationStopLogEntry : LogEntry;
