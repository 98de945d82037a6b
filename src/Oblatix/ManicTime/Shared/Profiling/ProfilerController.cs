using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

public static class ProfilerController
{
    /// <summary>
    /// Writes the profiled totals and the application's run time to the log, then clears them.
    /// </summary>
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        foreach (var (name, (count, total)) in Profiler.Totals.OrderBy(t => t.Key))
        {
            ApplicationLog.WriteInfo("Profiler: {0} ran {1} times in {2}.", name, count, total);
        }

        Profiler.Totals.Clear();
        ApplicationLog.WriteInfo("Application time: {0}.", getAppTime());
    }
}
