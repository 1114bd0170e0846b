/*
 * Lets one process per session own a named mutex while other processes signal it. The owner
 * listens on an auto-reset activation event and runs the activate callback on a thread-pool thread
 * each time the event is set. A manual-reset stopping event tells others the owner is shutting
 * down, and WaitForExitAsync lets a later process poll until it can take over.
 */
namespace Titan.Desktop;

internal sealed class SingleInstance : IDisposable {
    private readonly Mutex mutex;
    private readonly EventWaitHandle activation;
    private readonly EventWaitHandle stopping;
    private readonly Action activate;
    private RegisteredWaitHandle? registration;
    public bool IsFirst { get; private set; }
    public bool IsStopping => stopping.WaitOne(0);

    public SingleInstance(Action activate) {
        this.activate = activate;
        activation = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\TitanPlatoon.Manager.Activate");
        stopping = new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\TitanPlatoon.Manager.Stopping");
        mutex = new Mutex(false, "Local\\TitanPlatoon.Manager");
        TryAcquire();
    }

    /// <summary>
    /// Mutex ownership is bound to a thread, so acquiring and releasing must happen on the thread
    /// that created this object.
    /// </summary>
    private readonly int ownerThread = Environment.CurrentManagedThreadId;

    private void CheckThread() {
        if (Environment.CurrentManagedThreadId != ownerThread) throw new InvalidOperationException("Die Instanzsperre muss auf dem ursprünglichen Windows-Dispatcher verwendet werden.");
    }

    private bool TryAcquire() {
        CheckThread();
        if (IsFirst) return true;
        // An abandoned mutex still passes ownership to this thread, so it counts as acquired.
        try { IsFirst = mutex.WaitOne(0); } catch (AbandonedMutexException) { IsFirst = true; }
        if (!IsFirst) return false;
        // A new owner clears any stopping signal left by the previous owner.
        stopping.Reset();
        registration = ThreadPool.RegisterWaitForSingleObject(activation, (_, _) => activate(), null, Timeout.Infinite, false);
        return true;
    }

    public async Task<bool> WaitForExitAsync(TimeSpan timeout, CancellationToken cancellationToken) {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (true) {
            cancellationToken.ThrowIfCancellationRequested();
            if (TryAcquire()) return true;
            var remaining = timeout - clock.Elapsed;
            if (remaining <= TimeSpan.Zero) return false;
            // Polls at most every 100 ms and shortens the last wait to the time left; for example,
            // with 250 ms remaining it waits 100, 100 and then about 50.
            await Task.Delay(remaining < TimeSpan.FromMilliseconds(100) ? remaining : TimeSpan.FromMilliseconds(100), cancellationToken);
        }
    }

    public void MarkStopping() => stopping.Set();

    public void Activate() => activation.Set();

    public void Dispose() {
        CheckThread();
        registration?.Unregister(null);
        activation.Dispose();
        stopping.Dispose();
        // ReleaseMutex ist thread-affin; Dispose darf nur am ursprünglichen Besitzthread laufen.
        if (IsFirst) mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
