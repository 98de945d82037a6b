using System.Reflection;

namespace Oblatix.ManicTime.Shared;

public static class MainAssembly
{
    /// <summary>
    /// The server's own assembly, also when a test or a service host runs it.
    /// </summary>
    public static Assembly Current { get; } = typeof(MainAssembly).Assembly;
}

public enum HostEnvironmentType
{
    Console,
    WindowsService
}

public static class HostEnvironment
{
    public static HostEnvironmentType Type =>
        OperatingSystem.IsWindows() && !Environment.UserInteractive ? HostEnvironmentType.WindowsService : HostEnvironmentType.Console;
}
