/*
 * Lets many threads use a BinaryHeap by running every call on it inside one ReadWriteSpinLock.
 * Peeks, Count and Capacity take the reader side, while adding, extracting, clearing, shrinking
 * and recalculating take the writer side. Each lock is released in a finally block, so an
 * exception from the inner heap does not leave it held. The Try methods test Count inside the same
 * lock as the read or removal that follows.
 */
using System;

namespace Welremex.Collections.Threadsafe
{
	public class ThreadedBinaryHeap<TKey, TVal>
	{
		private Threading.ReadWriteSpinLock spinLock;

		private readonly BinaryHeap<TKey, TVal> InternalHeap;

		public ThreadedBinaryHeap(int capacity, Func<TKey, TKey, int> comparer = null)
		{
			this.InternalHeap = new BinaryHeap<TKey, TVal>(capacity, comparer);
		}

		/// <summary>
		/// Takes only the reader lock, and what happens on an empty heap is whatever
		/// BinaryHeap.PeekMinKey does; TryPeekMinKey checks Count first instead.
		/// </summary>
		public TKey PeekMinKey()
		{
			this.spinLock.EnterReader();
			TKey result;
			try
			{
				result = this.InternalHeap.PeekMinKey();
			}
			finally
			{
				this.spinLock.ExitReader();
			}
			return result;
		}

		public bool TryPeekMinKey(out TKey key)
		{
			this.spinLock.EnterReader();
			try
			{
				// The emptiness check and the peek share one reader section, so no writer can
				// empty the heap between them.
				if (this.InternalHeap.Count == 0)
				{
					key = default(TKey);
					return false;
				}
				key = this.InternalHeap.PeekMinKey();
				return true;
			}
			finally
			{
				this.spinLock.ExitReader();
			}
		}

		public bool TryPeekAtIndex(int index, out TKey key, out TVal val)
		{
			this.spinLock.EnterReader();
			try
			{
				// An index at or past Count returns false with default outputs.
				if (this.InternalHeap.Count <= index)
				{
					key = default(TKey);
					val = default(TVal);
					return false;
				}
				this.InternalHeap.PeekAtIndex(index, out key, out val);
				return true;
			}
			finally
			{
				this.spinLock.ExitReader();
			}
		}

		/// <summary>
		/// Holds this heap's writer lock for the whole recalculation; the bare otherHeap gets no
		/// locking from this method.
		/// </summary>
		public void RecalculateTo(BinaryHeap<TKey, TVal> otherHeap, Func<TVal, TKey> newKeyFunc)
		{
			this.spinLock.EnterWriter();
			try
			{
				this.InternalHeap.RecalculateTo(otherHeap, newKeyFunc);
			}
			finally
			{
				this.spinLock.ExitWriter();
			}
		}

		public void RecalculateTo(Threadsafe.ThreadedBinaryHeap<TKey, TVal> otherHeap, Func<TVal, TKey> newKeyFunc)
		{
			// Takes otherHeap's writer lock first, then this heap's writer lock inside the call
			// below, so neither inner heap changes under another caller while this runs.
			otherHeap.spinLock.EnterWriter();
			try
			{
				this.RecalculateTo(otherHeap.InternalHeap, newKeyFunc);
			}
			finally
			{
				otherHeap.spinLock.ExitWriter();
			}
		}

		/// <summary>
		/// The returned value may already be stale once the reader lock is released.
		/// </summary>
		public int Count
		{
			get
			{
				this.spinLock.EnterReader();
				int count;
				try
				{
					count = this.InternalHeap.Count;
				}
				finally
				{
					this.spinLock.ExitReader();
				}
				return count;
			}
		}

		public int Capacity
		{
			get
			{
				this.spinLock.EnterReader();
				int capacity;
				try
				{
					capacity = this.InternalHeap.Capacity;
				}
				finally
				{
					this.spinLock.ExitReader();
				}
				return capacity;
			}
		}

		public void ShrinkCapacity(int newCapacity)
		{
			this.spinLock.EnterWriter();
			try
			{
				this.InternalHeap.ShrinkCapacity(newCapacity);
			}
			finally
			{
				this.spinLock.ExitWriter();
			}
		}

		public void Clear()
		{
			this.spinLock.EnterWriter();
			try
			{
				this.InternalHeap.Clear();
			}
			finally
			{
				this.spinLock.ExitWriter();
			}
		}

		public void Add(TKey key, TVal val)
		{
			this.spinLock.EnterWriter();
			try
			{
				this.InternalHeap.Add(key, val);
			}
			finally
			{
				this.spinLock.ExitWriter();
			}
		}

		public TVal ExtractValueMin()
		{
			this.spinLock.EnterWriter();
			TVal result;
			try
			{
				result = this.InternalHeap.ExtractValueMin();
			}
			finally
			{
				this.spinLock.ExitWriter();
			}
			return result;
		}

		public bool TryExtractPossibleMax(out TKey key, out TVal val)
		{
			this.spinLock.EnterWriter();
			bool result;
			try
			{
				result = this.InternalHeap.TryExtractPossibleMax(out key, out val);
			}
			finally
			{
				this.spinLock.ExitWriter();
			}
			return result;
		}

		public void ExtractKeyValueMin(out TKey key, out TVal val)
		{
			this.spinLock.EnterWriter();
			try
			{
				this.InternalHeap.ExtractKeyValueMin(out key, out val);
			}
			finally
			{
				this.spinLock.ExitWriter();
			}
		}

		public bool TryExtractKeyValueMin(out TKey key, out TVal val)
		{
			this.spinLock.EnterWriter();
			try
			{
				// Checked under the writer lock, so the extraction below cannot meet an empty
				// heap.
				if (this.InternalHeap.Count == 0)
				{
					key = default(TKey);
					val = default(TVal);
					return false;
				}
				this.InternalHeap.ExtractKeyValueMin(out key, out val);
				return true;
			}
			finally
			{
				this.spinLock.ExitWriter();
			}
		}
	}
}
