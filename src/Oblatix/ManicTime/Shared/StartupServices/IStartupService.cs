namespace Oblatix.ManicTime.Shared.StartupServices;

public enum StartupServiceStartResult
{
    Started,
    NotStarted
}

/// <summary>
/// A service that the server starts after its container is built and stops when it stops.
/// </summary>
public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}
