/*
 * Runs a batch of indexed jobs on the calling thread and up to threads − 1 background workers.
 * Begin starts any missing workers and sets them spinning. Run publishes the job and a new round
 * number, and every thread claims chunks from one shared counter. End sends the workers back to
 * waiting on the gate. The first exception of a round is rethrown only after all workers have left
 * that round.
 */
using System;
using System.Threading;

namespace VoxelGame.Core.Simulation;

/// <summary>
/// A crew of background threads that share out the items of a water step a few at a time; idle workers leave after a while.
/// </summary>
internal sealed class Crew
{
    private const int IdleMs = 3000;
    // What a worker takes at a time.
    private const int Few = 4;

    private readonly object _gate = new object();
    private Action<int> _job;
    private int _count, _next, _working;
    private int _alive;
    private volatile int _round;
    private volatile int _closed;
    private volatile bool _stepping;
    private Exception _failed;

    public void Begin(int threads)
    {
        lock (_gate)
        {
            // _alive counts the workers still running, so a later Begin only tops up after idle
            // workers have left. The calling thread makes up the last of the threads.
            while (_alive < threads - 1) { _alive++; new Thread(Loop) { IsBackground = true, Name = "ColumnWater" }.Start(); }
            _stepping = true;
            Monitor.PulseAll(_gate);
        }
    }

    public void End() { _stepping = false; }

    public void Run(Action<int> job, int count)
    {
        _job = job; _count = count; _next = 0; int round = _round + 1; _round = round;
        try { Work(job, count); } catch (Exception e) { Interlocked.CompareExchange(ref _failed, e, null); }
        // The round is closed before the wait on _working. A worker that only now reaches this
        // round then counts itself in and out without calling Work.
        Interlocked.Exchange(ref _closed, round);
        while (Volatile.Read(ref _working) != 0) Thread.SpinWait(10);
        var failed = Interlocked.Exchange(ref _failed, null);
        if (failed != null) throw new InvalidOperationException("A water step's tile failed on one of its threads.", failed);
    }

    private void Work(Action<int> job, int count)
    {
        while (true)
        {
            // Claims four indices at once. With count 10 the claims start at 0, 4 and 8, and the
            // next claim, from 12, returns.
            int from = Interlocked.Add(ref _next, Few) - Few;
            if (from >= count) return;
            int to = Math.Min(count, from + Few);
            for (int i = from; i < to; i++) job(i);
        }
    }

    private void Loop()
    {
        int seen = 0;
        while (true)
        {
            lock (_gate)
                while (!_stepping)
                    if (!Monitor.Wait(_gate, IdleMs) && !_stepping) { _alive--; return; }
            while (_stepping)
            {
                int round = _round;
                if (round != seen) { seen = round; Interlocked.Increment(ref _working); if (_closed < round) try { Work(_job, _count); } catch (Exception e) { Interlocked.CompareExchange(ref _failed, e, null); } Interlocked.Decrement(ref _working); }
                else Thread.SpinWait(10);
            }
        }
    }
}
