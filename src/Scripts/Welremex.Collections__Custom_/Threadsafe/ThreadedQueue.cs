/*
 * Guards a Queue with a ReadWriteSpinLock: Count and Contains take the reader side, and every
 * operation that changes the queue takes the writer side.
 */
using System.Collections.Generic;

namespace Welremex.Collections.Threadsafe
{
	public class ThreadedQueue<T>
	{
		private Threading.ReadWriteSpinLock spinLock;

		private readonly Queue<T> internalQueue;

		public int Count
		{
			get
			{
				this.spinLock.EnterReader();
				int count;
				try
				{
					count = this.internalQueue.Count;
				}
				finally
				{
					this.spinLock.ExitReader();
				}
				return count;
			}
		}

		public ThreadedQueue(int initialCapacity = 16)
		{
			this.internalQueue = new Queue<T>(16);
		}

		public bool Contains(T item)
		{
			this.spinLock.EnterReader();
			bool result;
			try
			{
				result = this.internalQueue.Contains(item);
			}
			finally
			{
				this.spinLock.ExitReader();
			}
			return result;
		}

		public void Clear()
		{
			this.spinLock.EnterWriter();
			try
			{
				this.internalQueue.Clear();
			}
			finally
			{
				this.spinLock.ExitWriter();
			}
		}

		public bool TryDequeue(out T item)
		{
			// An unlocked fast path that returns false without taking the writer lock when the
			// queue looks empty.
			if (this.internalQueue.Count <= 0)
			{
				item = default(T);
				return false;
			}
			this.spinLock.EnterWriter();
			bool result;
			try
			{
				// Checked again under the lock, since another thread may have taken the last item
				// after the first check.
				if (this.internalQueue.Count <= 0)
				{
					item = default(T);
					result = false;
				}
				else
				{
					item = this.internalQueue.Dequeue();
					result = true;
				}
			}
			finally
			{
				this.spinLock.ExitWriter();
			}
			return result;
		}

		public T Dequeue()
		{
			this.spinLock.EnterWriter();
			T result;
			try
			{
				// Queue.Dequeue throws InvalidOperationException when the queue is empty;
				// TryDequeue is the non-throwing form.
				result = this.internalQueue.Dequeue();
			}
			finally
			{
				this.spinLock.ExitWriter();
			}
			return result;
		}

		public void Enqueue(T value)
		{
			this.spinLock.EnterWriter();
			try
			{
				this.internalQueue.Enqueue(value);
			}
			finally
			{
				this.spinLock.ExitWriter();
			}
		}

		public bool EnqueueUnique(T value)
		{
			this.spinLock.EnterWriter();
			bool result;
			try
			{
				// Contains scans the whole queue, and the scan and the enqueue share one writer
				// section, so two callers cannot both add the same value.
				if (this.internalQueue.Contains(value))
				{
					result = false;
				}
				else
				{
					this.internalQueue.Enqueue(value);
					result = true;
				}
			}
			finally
			{
				this.spinLock.ExitWriter();
			}
			return result;
		}
	}
}
