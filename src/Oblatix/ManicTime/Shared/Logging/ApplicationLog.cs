using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Logging.LogEntries;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The application's own log; it writes through the file logger that the start hands in, and
/// nowhere before that.
/// </summary>
public static class ApplicationLog
{
    private static FileLoggerWriter? _writer;

    public static void Initialize(FileLoggerWriter writer) => _writer = writer;

    public static void WriteInfo(string message) => _writer?.Write(LogLevel.Information, nameof(ApplicationLog), message);

    public static void WriteInfo(string format, params object[] args) => WriteInfo(string.Format(format, args));

    /// <summary>
    /// An entry is written as one JSON line.
    /// </summary>
    public static void WriteInfo(LogEntry entry) => WriteInfo(JsonConvert.SerializeObject(entry));

    public static void WriteError(Exception exception) => _writer?.Write(LogLevel.Error, nameof(ApplicationLog), exception.ToString());
}
