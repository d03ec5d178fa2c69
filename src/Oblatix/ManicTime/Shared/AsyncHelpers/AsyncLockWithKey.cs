using System.Collections.Concurrent;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One asynchronous lock per key. A null key takes one shared lock when lockNullKey is set, and no
/// lock at all otherwise.
/// </summary>
public class AsyncLockWithKey(bool lockNullKey)
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    public async Task<IDisposable> WriteLockAsync(string key, CancellationToken cancellationToken)
    {
        if (key == null && !lockNullKey)
        {
            return new Releaser(null);
        }
        var semaphore = _locks.GetOrAdd(key ?? "", _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync(cancellationToken);
        return new Releaser(semaphore);
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
    {
        public void Dispose() => semaphore?.Release();
    }
}
