using System;
using System.Collections.Concurrent;
using System.Threading;

namespace VoxelGame.World
{
    // A small pool of threads that run one long-lived routine each, to chew
    // through jobs of type TJob one at a time.
    //
    // Enqueue work, wait for it to come back with TryTakeDone. Workers touch nothing
    // most of the time, they sleep until the next Enqueue. What counts as a
    // finished job is for whoever reads from it.
    public sealed class BuildWorkers<TJob> : IDisposable where TJob : class
    {
        private readonly System.Threading.Thread[] _threads;
        private readonly Action<TJob> _run;
        private volatile bool _stopping;

        public BuildWorkers(int count, Action<TJob> run, string name)
        {
            _run = run ?? throw new ArgumentNullException(nameof(run));

            // A negative count is treated as zero, which makes Enqueue run every job inline on the
            // caller's thread.
            _threads = new System.Threading.Thread[Math.Max(0, count)];
            for (int i = 0; i < _threads.Length; i++)
            {
                _threads[i] = new System.Threading.Thread(Work)
                {
                    IsBackground = true, // reaped with the process, not awaited at exit
                    Name = $"Talrivan {name} {i + 1}"
                };
                _threads[i].Start();
            }
        }

        // Zero on a machine with nothing to spare, in which case Enqueue works inline, so the
        // path stays testable and the game still works, just on one thread like before.
        public int ThreadCount => _threads.Length;

        public void Enqueue(TJob job)
        {
            if (job == null) throw new ArgumentNullException(nameof(job));
            if (_threads.Length == 0)
            {
                _run(job);
                // Inline jobs still go through the done queue, so callers collect results with
                // TryTakeDone on either path.
                _done.Enqueue(job);
                return;
            }

            _todo.Enqueue(job);
            // One release per queued job keeps the semaphore count equal to the number of jobs
            // waiting.
            _signal.Release();
        }

        /// <summary>
        /// With several workers, jobs come back in the order they finish, not the order they were
        /// enqueued.
        /// </summary>
        public bool TryTakeDone(out TJob job) => _done.TryDequeue(out job);

        public void Dispose()
        {
            // A repeated Dispose returns here before the semaphore is released or disposed a
            // second time.
            if (_stopping) return;

            _stopping = true; // set before any thread is woken to see it
            _signal.Release(_threads.Length + 1); // enough that every thread wakes once to leave
            foreach (var thread in _threads)
            {
                // A worker mid-job finishes it first, the wait for it is bounded.
                thread.Join(500);
            }
            _signal.Dispose();
        }

        private void Work()
        {
            try
            {
                while (!_stopping)
                {
                    _signal.Wait();
                    // Jobs still queued when Dispose begins are never run and never reach the done
                    // queue.
                    if (_stopping) return;
                    // A wake with nothing to take just loops back to the stop check.
                    if (_todo.TryDequeue(out var job))
                    {
                        _run(job);
                        _done.Enqueue(job);
                    }
                }
            }
            // The semaphore gone is the normal way out for a worker the dispose did not
            // reach in time.
            catch (ObjectDisposedException) { }
        }

        private readonly ConcurrentQueue<TJob> _todo = new ConcurrentQueue<TJob>();
        private readonly ConcurrentQueue<TJob> _done = new ConcurrentQueue<TJob>();

        // Counts the jobs waiting, so the workers sleep rather than spin while Todo is empty.
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
    }
}
