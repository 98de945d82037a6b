using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Runs the updater once after a delay; a newer request replaces one still waiting, and a request
/// made while an update runs waits for it.
/// </summary>
public class PrimaryTeamUpdaterScheduler
{
    private readonly PrimaryTeamUpdater _primaryTeamUpdater;
    private readonly object _syncRoot = new();
    private CancellationTokenSource _stopped = new();
    private CancellationTokenSource? _pending;
    private Task _running = Task.CompletedTask;

    public PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater)
    {
        _primaryTeamUpdater = primaryTeamUpdater;
    }

    public void Schedule(TimeSpan delay)
    {
        lock (_syncRoot)
        {
            if (_stopped.IsCancellationRequested)
            {
                _stopped = new CancellationTokenSource();
            }

            _pending?.Cancel();
            var pending = _pending = CancellationTokenSource.CreateLinkedTokenSource(_stopped.Token);
            var previous = _running;
            _running = RunAsync(previous, delay, pending.Token, _stopped.Token);
        }
    }

    public async Task StopAsync()
    {
        Task running;
        lock (_syncRoot)
        {
            _stopped.Cancel();
            running = _running;
        }

        await running.ConfigureAwait(false);
    }

    private async Task RunAsync(Task previous, TimeSpan delay, CancellationToken cancellationToken, CancellationToken stopped)
    {
        try
        {
            // A replaced request still ends after the previous one, so the next request waits for a running update.
            var delayed = Task.Delay(delay, cancellationToken);
            await previous.ConfigureAwait(false);
            await delayed.ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            await _primaryTeamUpdater.UpdateAsync(stopped).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // replaced by a newer request, or stopped
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }
}
