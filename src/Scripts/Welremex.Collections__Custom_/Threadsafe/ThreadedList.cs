/*
 * Guards a List with one exclusive SpinLock, so even reading Count waits for any other caller;
 * every operation releases the lock in a finally block.
 */
using System;
using System.Collections.Generic;

namespace Welremex.Collections.Threadsafe
{
	public class ThreadedList<T>
	{
		private Threading.SpinLock spinLock;

		private readonly List<T> internalList;

		public int Count
		{
			get
			{
				this.spinLock.Enter();
				int count;
				try
				{
					count = this.internalList.Count;
				}
				finally
				{
					this.spinLock.Exit();
				}
				return count;
			}
		}

		public ThreadedList(int initialCapacity = 16)
		{
			this.internalList = new List<T>(16);
		}

		public void Clear()
		{
			this.spinLock.Enter();
			try
			{
				this.internalList.Clear();
			}
			finally
			{
				this.spinLock.Exit();
			}
		}

		public void Add(T item)
		{
			this.spinLock.Enter();
			try
			{
				this.internalList.Add(item);
			}
			finally
			{
				this.spinLock.Exit();
			}
		}

		public bool TryAddUnique(T item)
		{
			this.spinLock.Enter();
			bool result;
			try
			{
				// A linear scan with the default equality comparer, done under the same lock as
				// the add, so no duplicate can slip in between.
				EqualityComparer<T> @default = EqualityComparer<T>.Default;
				for (int i = 0; i < this.internalList.Count; i++)
				{
					if (@default.Equals(item, this.internalList[i]))
					{
						result = false;
						return result;
					}
				}
				this.internalList.Add(item);
				result = true;
			}
			finally
			{
				this.spinLock.Exit();
			}
			return result;
		}

		public void ForeachAndClear(Action<T> action)
		{
			this.spinLock.Enter();
			try
			{
				// Every action runs while the lock is held; if one throws, the Clear is skipped
				// and all items stay in the list.
				for (int i = 0; i < this.internalList.Count; i++)
				{
					action(this.internalList[i]);
				}
				this.internalList.Clear();
			}
			finally
			{
				this.spinLock.Exit();
			}
		}
	}
}
