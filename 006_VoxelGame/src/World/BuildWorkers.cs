using System;
using System.Collections.Concurrent;
using System.Threading;

namespace VoxelGame.World
{
	/// <summary>
	/// A fixed team of threads that take jobs, run them and hand them back finished —
	/// and nothing else. What to do with the answer is the caller's.
	/// </summary>
	public sealed class BuildWorkers<TJob> : IDisposable
		where TJob : class
	{
		private readonly Thread[] _threads;
		private readonly Action<TJob> _run;
		private readonly ConcurrentQueue<TJob> _todo = new ConcurrentQueue<TJob>();
		private readonly ConcurrentQueue<TJob> _done = new ConcurrentQueue<TJob>();
		private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
		private volatile bool _stopping;

		public BuildWorkers(int count, Action<TJob> run, string name)
		{
			_run = run ?? throw new ArgumentNullException(nameof(run));
			// A negative count makes no threads, and every job then runs on the caller's thread.
			_threads = new Thread[Math.Max(0, count)];
			for (var i = 0; i < _threads.Length; i++)
			{
				_threads[i] = new Thread(Work) { IsBackground = true, Name = $"Voxineer {name} {i + 1}" };
				_threads[i].Start();
			}
		}

		public int ThreadCount => _threads.Length;

		/// <summary>
		/// A team with no threads runs the job at once, on the caller's thread.
		/// </summary>
		public void Enqueue(TJob job)
		{
			if (job == null)
				throw new ArgumentNullException(nameof(job));
			if (_threads.Length == 0)
			{
				_run(job);
				// Queued as done all the same, so callers collect every job one way.
				_done.Enqueue(job);
				return;
			}
			_todo.Enqueue(job);
			_signal.Release();
		}

		public bool TryTakeDone(out TJob job) => _done.TryDequeue(out job);

		public void Dispose()
		{
			if (_stopping)
				return;
			_stopping = true;
			// One release per thread wakes each waiting worker to see `_stopping`.
			_signal.Release(_threads.Length + 1);
			foreach (var thread in _threads)
				thread.Join(500);
			_signal.Dispose();
		}

		private void Work()
		{
			try
			{
				while (!_stopping)
				{
					_signal.Wait();
					if (_stopping)
						return;
					if (_todo.TryDequeue(out var job))
					{
						_run(job);
						_done.Enqueue(job);
					}
				}
			}
			catch (ObjectDisposedException)
			{
				// Closing the game between two jobs ends the wait, not the day.
			}
		}
	}
}
