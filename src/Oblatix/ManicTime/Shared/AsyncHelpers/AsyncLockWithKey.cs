using System.Collections.Concurrent;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One async lock per key, so work for one key runs one at a time while other keys go on.
/// </summary>
public class AsyncLockWithKey(bool ignoreCase)
{
    private readonly ConcurrentDictionary<string, AsyncLock> _locks =
        new(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public AsyncLock TakeLockUsingKey<T>(T item, Func<T, string> getKey) => _locks.GetOrAdd(getKey(item) ?? "", _ => new AsyncLock());
}

public sealed class AsyncLock
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public async Task<IDisposable> LockAsync(CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Releaser(_semaphore);
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                semaphore.Release();
            }
        }
    }
}
