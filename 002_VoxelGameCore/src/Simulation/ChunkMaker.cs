/*
 * Builds chunks on background threads. Request records a position in _asked and queues it for the
 * workers. Each worker generates the chunk outside the lock and queues the result, and TryTake,
 * polled by the caller, hands results out one at a time. A position stays in _asked from Request
 * until TryTake returns it, so it can't be queued twice in between. Stop tells the workers to
 * quit, and Dispose also waits for them to end.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>Makes ground on worker threads. Never stops the frame that asks for it, never gives one chunk twice.</summary>
    public sealed class ChunkMaker : IDisposable
    {
        public const int DefaultThreads = 2;

        private readonly GameWorld _world;
        private readonly Action _made;
        private readonly Thread[] _threads;
        private readonly object _sync = new object();
        private readonly Queue<ChunkPos> _toMake = new Queue<ChunkPos>();
        private readonly Queue<(ChunkPos Chunk, ChunkData Made)> _done =
            new Queue<(ChunkPos, ChunkData)>();
        private readonly HashSet<ChunkPos> _asked = new HashSet<ChunkPos>();
        private bool _stopping;

        public ChunkMaker(GameWorld world, int threads = DefaultThreads, Action made = null)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _made = made;
            // Zero or a negative count still starts one worker: with threads = 0 the array has
            // length 1.
            _threads = new Thread[Math.Max(1, threads)];
            for (var a = 0; a < _threads.Length; a++)
            {
                _threads[a] = new Thread(Work) { Name = "Talrivan land " + (a + 1), IsBackground = true };
                _threads[a].Start();
            }
        }

        public int Waiting { get { return _asked.Count; } }

        public bool IsWaiting(ChunkPos chunk) { return _asked.Contains(chunk); }

        public bool Request(ChunkPos chunk)
        {
            // A position already asked for and not yet taken is refused with false, so it never
            // sits in the queue twice.
            if (!_asked.Add(chunk))
            {
                return false;
            }
            lock (_sync)
            {
                _toMake.Enqueue(chunk);
                // Pulse wakes one worker waiting in Work for a queued position.
                Monitor.Pulse(_sync);
            }
            return true;
        }

        public bool TryTake(out ChunkData chunk)
        {
            (ChunkPos Chunk, ChunkData Made) done;
            lock (_sync)
            {
                if (_done.Count == 0)
                {
                    chunk = null;
                    return false;
                }
                done = _done.Dequeue();
            }
            _asked.Remove(done.Chunk);
            // A failed generation (null) or a chunk the world reports as edited is replaced by the
            // world's own copy, so freshly generated ground never overrides edits.
            if (done.Made == null || _world.IsEdited(done.Chunk))
            {
                chunk = _world.CopyChunk(done.Chunk);
                return true;
            }
            // The world gets the made chunk and the caller gets a Clone of it rather than the same
            // object.
            _world.KeepMade(done.Made);
            chunk = done.Made.Clone();
            return true;
        }

        private void Work()
        {
            while (true)
            {
                ChunkPos chunk;
                lock (_sync)
                {
                    while (_toMake.Count == 0 && !_stopping)
                    {
                        Monitor.Wait(_sync);
                    }
                    // Once stopping, positions still queued are left unmade.
                    if (_stopping)
                    {
                        break;
                    }
                    chunk = _toMake.Dequeue();
                }
                ChunkData made;
                try
                {
                    // Generation runs outside the lock, so other workers and Request aren't
                    // blocked during Fill.
                    made = new ChunkData(chunk, _world.Heights);
                    _world.Generator.Fill(made);
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException) && !(ex is ThreadAbortException))
                {
                    // A bad chunk must not kill the maker; the world's own copy is handed out instead.
                    made = null;
                }
                lock (_sync)
                {
                    // A chunk finished after Stop is dropped instead of queued.
                    if (_stopping)
                    {
                        break;
                    }
                    _done.Enqueue((chunk, made));
                    if (_made != null)
                    {
                        // The callback runs on the worker thread while _sync is held.
                        _made();
                    }
                }
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                _stopping = true;
                Monitor.PulseAll(_sync);
            }
        }

        public void Dispose()
        {
            Stop();
            foreach (var one in _threads)
            {
                // Join waits for a worker busy in Fill to finish that chunk and then see the stop
                // flag.
                one.Join();
            }
        }

        internal int WorkersAliveForTests
        {
            get
            {
                var alive = 0;
                foreach (var one in _threads)
                {
                    alive += one.IsAlive ? 1 : 0;
                }
                return alive;
            }
        }
    }
}
