using System;
using System.Threading;
using Welremex.Collections.Threadsafe;

namespace Welremex.Threading
{
	/// <summary>
	/// A thread of its own that runs an action on each added item, in order, timed in the given debug graph.
	/// </summary>
	public class ThreadWrapper<T>
	{
		private readonly ThreadedQueue<T> items = new ThreadedQueue<T>();

		private readonly AutoResetEvent wake = new AutoResetEvent(false);

		private readonly Action<T> action;

		private readonly string name;

		private readonly DebugStats.GraphType graphType;

		// items added and not done yet, the one being worked on included
		private int queuedItems;

		private volatile bool isActive;

		private volatile bool quit;

		public ThreadWrapper(Action<T> action, string name, DebugStats.GraphType graphType)
		{
			this.action = action;
			this.name = name;
			this.graphType = graphType;
			new Thread(this.Loop) { Name = name, IsBackground = true }.Start();
		}

		public int QueuedItems
		{
			get
			{
				return Volatile.Read(ref this.queuedItems);
			}
		}

		/// <summary>
		/// True while the thread works through its items, false once it waits for more.
		/// </summary>
		public bool IsActive
		{
			get
			{
				return this.isActive;
			}
		}

		public void AddItem(T item)
		{
			Interlocked.Increment(ref this.queuedItems);
			this.items.Enqueue(item);
			this.wake.Set();
		}

		public void PokeThread()
		{
			this.wake.Set();
		}

		/// <summary>
		/// Stops the thread after the item it works on; items left queued are not run.
		/// </summary>
		public void Quit()
		{
			this.quit = true;
			this.wake.Set();
		}

		private void Loop()
		{
			while (!this.quit)
			{
				T item;
				if (this.items.TryDequeue(out item))
				{
					this.isActive = true;
					DebugStats.StartGraph(this.graphType);
					try
					{
						this.action(item);
					}
					catch (Exception e)
					{
						Log.WriteException("Exception in thread {0}:", e, this.name);
					}
					finally
					{
						DebugStats.StopGraph(this.graphType);
						Interlocked.Decrement(ref this.queuedItems);
					}
				}
				else
				{
					this.isActive = false;
					this.wake.WaitOne();
				}
			}
			this.isActive = false;
		}
	}
}
