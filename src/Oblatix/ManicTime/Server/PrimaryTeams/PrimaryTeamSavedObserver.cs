/*
 * Reacts to team saves by asking the primary team updater scheduler to run one second later. Start
 * subscribes and Stop unsubscribes, so saves outside that window are ignored.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Teams;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamSavedObserver
{
    private readonly IObservable<TeamSaved> _teamSavedObservable;
    private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
    private IDisposable? _subscription;

    public PrimaryTeamSavedObserver(
        IObservable<TeamSaved> teamSavedObservable,
        PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler)
    {
        _teamSavedObservable = teamSavedObservable;
        _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
    }

    public void Start()
    {
        // A repeated Start does nothing, which keeps a single subscription.
        if (_subscription is not null)
            return;

        // Notifications are handled on the task pool, and the saved team itself is ignored, since
        // each save only requests a run.
        _subscription = _teamSavedObservable.ObserveOn(Schedulers.TaskPool).Subscribe(_ =>
        {
            _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1));
        });
    }

    public void Stop()
    {
        _subscription?.Dispose();
        _subscription = null;
    }
}
