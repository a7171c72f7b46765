/*
 * Runs chunk build jobs on background threads. Enqueue puts a job on the to-do queue and releases
 * the semaphore once. A worker wakes, dequeues the job, runs it and moves it to the done queue,
 * where the owner polls TryTakeDone. With zero threads, Enqueue runs each job inline and queues it
 * as done straight away.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace VoxelGame.World
{
    /// <summary>Background threads that execute chunk snapshot builds queued by WorldManager.</summary>
    public sealed class ChunkBuildWorkers : IDisposable
    {
        private readonly Thread[] _threads;
        private readonly ConcurrentQueue<ChunkBuildJob> _todo = new ConcurrentQueue<ChunkBuildJob>();
        private readonly ConcurrentQueue<ChunkBuildJob> _done = new ConcurrentQueue<ChunkBuildJob>();
        /// <summary>
        /// One release per queued job, so each Wait a worker passes matches at most one job;
        /// Dispose adds extra releases to wake every sleeping worker.
        /// </summary>
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
        private volatile bool _stopping;

        public ChunkBuildWorkers(int count)
        {
            // A negative count becomes zero, which makes Enqueue run jobs on the calling thread
            // instead.
            _threads = new Thread[Math.Max(0, count)];
            for (int n = 0; n < _threads.Length; n++)
            {
                // Background threads let the process exit even while a worker is still blocked in
                // Wait.
                _threads[n] = new Thread(Work) { IsBackground = true, Name = "Talrivan chunk builder " + (n + 1) };
                _threads[n].Start();
            }
        }

        public int ThreadCount { get { return _threads.Length; } }

        public void Enqueue(ChunkBuildJob job)
        {
            if (job == null) throw new ArgumentNullException("job");
            if (_threads.Length == 0)
            {
                job.Run();
                _done.Enqueue(job);
                return;
            }
            _todo.Enqueue(job);
            _signal.Release();
        }

        public bool TryTakeDone(out ChunkBuildJob job) { return _done.TryDequeue(out job); }

        public void Dispose()
        {
            if (_stopping) return;
            _stopping = true;
            // One release per thread, plus one spare, wakes each worker blocked in Wait so it sees
            // _stopping and returns; jobs still in _todo are not run.
            _signal.Release(_threads.Length + 1);
            // Each join waits at most 500 ms, so disposal can return while a long job is still
            // executing.
            foreach (Thread thread in _threads) thread.Join(500);
            _signal.Dispose();
        }

        private void Work()
        {
            // A worker still waiting when Dispose disposes the semaphore ends quietly here instead
            // of throwing.
            try
            {
                while (!_stopping)
                {
                    _signal.Wait();
                    if (_stopping) return;
                    ChunkBuildJob job;
                    if (_todo.TryDequeue(out job))
                    {
                        job.Run();
                        _done.Enqueue(job);
                    }
                }
            }
            catch (ObjectDisposedException) { }
        }
    }
}
