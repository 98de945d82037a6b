/*
 * Starts primary team maintenance when the application starts and stops it at shutdown.
 */
using System.Reactive.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamsStartupService : IStartupService
{
    private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
    private readonly PrimaryTeamSavedObserver _primaryTeamSavedObserver;

    public PrimaryTeamsStartupService(
        PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler,
        PrimaryTeamSavedObserver primaryTeamSavedObserver)
    {
        _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
        _primaryTeamSavedObserver = primaryTeamSavedObserver;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // The first update is requested ten seconds after startup. After that, team saves request
        // further updates through the observer.
        _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(10));
        _primaryTeamSavedObserver.Start();
        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The observer is stopped before the scheduler, so no new save can schedule work while the
        // scheduler is shutting down.
        _primaryTeamSavedObserver.Stop();
        await _primaryTeamUpdaterScheduler.StopAsync();
    }
}
