/*
 * Serializes work per project id: each id gets a one-slot semaphore, and HoldAsync waits for it
 * and returns a handle whose disposal frees the slot.
 */
using System.Collections.Concurrent;

namespace Sollanex.Api.Modules.Signing;

public sealed class SigningLocks
{
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _locks = new();

    public async Task<IDisposable> HoldAsync(Guid projectId, CancellationToken ct)
    {
        // GetOrAdd can build a spare semaphore under a race, but only one is stored per id, so all
        // callers share one gate.
        var gate = _locks.GetOrAdd(projectId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        return new Held(gate);
    }

    private sealed class Held(SemaphoreSlim gate) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // Exchange lets only the first Dispose call Release, so repeated disposal frees the
            // gate once.
            if (Interlocked.Exchange(ref _released, 1) == 0) gate.Release();
        }
    }
}
