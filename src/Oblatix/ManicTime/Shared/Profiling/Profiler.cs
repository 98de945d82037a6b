using System.Collections.Concurrent;
using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Times named tasks; each disposed task adds its time to its name's totals.
/// </summary>
public static class Profiler
{
    internal static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> Totals = new();

    public static IDisposable Task(string name, object? parent = null) => new ProfilerTask(name);

    public static IDisposable NewTask(string name) => new ProfilerTask(name);

    private sealed class ProfilerTask(string name) : IDisposable
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public void Dispose() => Totals.AddOrUpdate(name, (1, _stopwatch.Elapsed), (_, t) => (t.Count + 1, t.Total + _stopwatch.Elapsed));
    }
}
