using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Writes log lines to Server.log in the logs folder; it is also the logger provider of the web host.
/// </summary>
public class FileLoggerWriter(string logsDir) : ILoggerProvider
{
    /// <summary>
    /// One lock per writer, so lines written by its loggers never interleave within this process.
    /// </summary>
    private readonly object _syncRoot = new();

    public string FilePath { get; } = Path.Combine(logsDir, "Server.log");

    public void Write(LogLevel level, string category, string message)
    {
        lock (_syncRoot)
        {
            // This is a no-op once the folder exists, so the first line needs no setup and a
            // removed folder is made again.
            Directory.CreateDirectory(logsDir);
            // The file is opened and closed for each line, and the timestamp is UTC in round-trip
            // form.
            File.AppendAllText(FilePath, $"{DateTime.UtcNow:O} {level} {category}: {message}{Environment.NewLine}");
        }
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private class FileLogger(FileLoggerWriter writer, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Debug and Trace are dropped here, whatever the host's filter allows.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                // The exception's full text, including its stack trace, follows the formatted
                // message.
                writer.Write(logLevel, category, formatter(state, exception) + (exception == null ? "" : " " + exception));
            }
        }
    }
}
