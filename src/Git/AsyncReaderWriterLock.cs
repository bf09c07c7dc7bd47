/*
 * Grants shared or exclusive access to async callers through one monitor, _gate, which guards both
 * wait queues and both counters. ReadAsync and WriteAsync grant the lock at once when the state
 * allows, and otherwise queue a TaskCompletionSource. Every grant carries a Releaser whose Dispose
 * calls Release, which updates the counters and calls Pump to hand the lock on. Pump favours a
 * waiting writer over waiting readers.
 */
namespace GitMcp.Server.Git;

/// <summary>
/// A small fair reader/writer lock for asynchronous code. Writers wait until readers finish,
/// new readers wait once a writer is queued, and queued operations can be cancelled before they
/// acquire the lock. The lock is intentionally not reentrant.
/// </summary>
public sealed class AsyncReaderWriterLock
{
    private readonly object _gate = new();
    private readonly LinkedList<TaskCompletionSource<IDisposable>> _writers = new();
    private readonly LinkedList<TaskCompletionSource<IDisposable>> _readers = new();

    private int _activeReaders;
    private bool _writerActive;

    public int ActiveReaders { get { lock (_gate) return _activeReaders; } }
    public bool WriterActive { get { lock (_gate) return _writerActive; } }

    public Task<IDisposable> ReadAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            if (!_writerActive && _writers.Count == 0)
            {
                _activeReaders++;
                return Task.FromResult<IDisposable>(new Releaser(this, write: false));
            }

            return Enqueue(_readers, ct);
        }
    }

    public Task<IDisposable> WriteAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            if (!_writerActive && _activeReaders == 0)
            {
                _writerActive = true;
                return Task.FromResult<IDisposable>(new Releaser(this, write: true));
            }

            return Enqueue(_writers, ct);
        }
    }

    private Task<IDisposable> Enqueue(LinkedList<TaskCompletionSource<IDisposable>> queue, CancellationToken ct)
    {
        // RunContinuationsAsynchronously is needed because Pump completes these tasks while
        // holding _gate. Without it, a waiter's continuation could run inline inside the lock.
        var tcs = new TaskCompletionSource<IDisposable>(TaskCreationOptions.RunContinuationsAsynchronously);
        var node = queue.AddLast(tcs);

        if (ct.CanBeCanceled)
        {
            var registration = ct.Register(() =>
            {
                lock (_gate)
                {
                    // A null List means Pump already dequeued and granted this waiter, so
                    // cancelling now must leave it alone.
                    if (node.List is null)
                    {
                        return;
                    }

                    queue.Remove(node);
                    tcs.TrySetCanceled(ct);
                    // Pump runs after the removal because a cancelled writer at the head may have
                    // been the only thing holding back queued readers.
                    Pump();
                }
            });

            // Disposing the registration once the task ends, whether granted or cancelled,
            // releases the token's hold on the callback.
            tcs.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        }

        return tcs.Task;
    }

    private void Release(bool write)
    {
        lock (_gate)
        {
            if (write)
            {
                _writerActive = false;
            }
            else
            {
                _activeReaders--;
            }

            Pump();
        }
    }

    private void Pump()
    {
        if (_writerActive)
        {
            return;
        }

        // A waiting writer is served alone, and only after the last reader leaves. Readers queued
        // behind it keep waiting, and the early return stops them being released.
        if (_writers.Count > 0)
        {
            if (_activeReaders == 0)
            {
                var writer = _writers.First!.Value;
                _writers.RemoveFirst();
                _writerActive = true;
                writer.TrySetResult(new Releaser(this, write: true));
            }

            return;
        }

        while (_readers.Count > 0)
        {
            var reader = _readers.First!.Value;
            _readers.RemoveFirst();
            _activeReaders++;
            reader.TrySetResult(new Releaser(this, write: false));
        }
    }

    private sealed class Releaser : IDisposable
    {
        private AsyncReaderWriterLock? _owner;
        private readonly bool _write;
        private int _disposed;

        public Releaser(AsyncReaderWriterLock owner, bool write)
        {
            _owner = owner;
            _write = write;
        }

        public void Dispose()
        {
            // Exchange turns a second Dispose into a no-op, so one grant cannot decrement
            // _activeReaders or clear _writerActive twice.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _owner!.Release(_write);
            }
        }
    }
}
