/*
 * Guards a HashSet with a ReadWriteSpinLock, taking the reader side for Count and Contains and the
 * writer side for Add and Remove, each released in a finally block.
 */
using System.Collections.Generic;

namespace Welremex.Collections.Threadsafe
{
	public class ThreadedHashSet<T>
	{
		private Threading.ReadWriteSpinLock spinlock;

		private readonly HashSet<T> baseHashSet;

		public int Count
		{
			get
			{
				this.spinlock.EnterReader();
				int count;
				try
				{
					count = this.baseHashSet.Count;
				}
				finally
				{
					this.spinlock.ExitReader();
				}
				return count;
			}
		}

		public ThreadedHashSet(int initialCapacity = 16)
		{
			this.baseHashSet = new HashSet<T>();
		}

		public bool Add(T obj)
		{
			this.spinlock.EnterWriter();
			bool result;
			try
			{
				// Returns false when obj is already present, leaving the set as it was.
				result = this.baseHashSet.Add(obj);
			}
			finally
			{
				this.spinlock.ExitWriter();
			}
			return result;
		}

		public bool Remove(T obj)
		{
			this.spinlock.EnterWriter();
			bool result;
			try
			{
				// Returns false when obj was not present.
				result = this.baseHashSet.Remove(obj);
			}
			finally
			{
				this.spinlock.ExitWriter();
			}
			return result;
		}

		public bool Contains(T obj)
		{
			this.spinlock.EnterReader();
			bool result;
			try
			{
				result = this.baseHashSet.Contains(obj);
			}
			finally
			{
				this.spinlock.ExitReader();
			}
			return result;
		}
	}
}
