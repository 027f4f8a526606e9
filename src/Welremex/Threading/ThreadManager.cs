using System;
using System.Threading;
using Welremex.Collections.Threadsafe;

namespace Welremex.Threading
{
	/// <summary>
	/// Runs actions on the main thread (at its next ExecuteMainThread, or after a delay) and on worker threads.
	/// </summary>
	public static class ThreadManager
	{
		private static Thread mainThread;

		private static readonly ThreadedQueue<Action> queued = new ThreadedQueue<Action>(32);

		// keyed by the Time.SecondsSinceStartDouble at which they are due
		private static readonly ThreadedBinaryHeap<double, Action> delayed = new ThreadedBinaryHeap<double, Action>(32);

		public static void SetMainThread()
		{
			mainThread = Thread.CurrentThread;
		}

		/// <summary>
		/// Called every frame by the main thread: runs the delayed actions that are due and the actions queued before this call.
		/// </summary>
		public static void ExecuteMainThread()
		{
			if (Thread.CurrentThread != mainThread)
			{
				throw new InvalidOperationException("ExecuteMainThread called outside the main thread");
			}
			double now = Time.SecondsSinceStartDoubleThisFrame;
			double due;
			Action action;
			while (delayed.TryPeekMinKey(out due) && due <= now && delayed.TryExtractKeyValueMin(out due, out action))
			{
				Run(action);
			}
			for (int count = queued.Count; count > 0 && queued.TryDequeue(out action); count--)
			{
				Run(action);
			}
		}

		public static void InvokeOnMainThread(Action action, double delaySeconds = 0.0)
		{
			if (delaySeconds <= 0.0)
			{
				queued.Enqueue(action);
			}
			else
			{
				delayed.Add(Time.SecondsSinceStartDouble + delaySeconds, action);
			}
		}

		public static void QueueUserWorkItem(Action action)
		{
			ThreadPool.QueueUserWorkItem(state => Run(action));
		}

		private static void Run(Action action)
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				Log.WriteException(e);
			}
		}
	}
}
