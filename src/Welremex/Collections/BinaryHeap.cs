using System;
using System.Collections.Generic;

namespace Welremex.Collections
{
	/// <summary>
	/// Min-heap of values by key, in arrays. Indices (PeekAtIndex) are heap order, not sorted order. Not thread-safe.
	/// </summary>
	public class BinaryHeap<TKey, TVal>
	{
		/// <summary>
		/// Gives the new key of a value, or false to drop the value.
		/// </summary>
		public delegate bool TryGetKey(TVal val, out TKey key);

		private TKey[] keys;

		private TVal[] values;

		private int count;

		private readonly Func<TKey, TKey, int> comparer;

		/// <param name="comparer">null compares with Comparer&lt;TKey&gt;.Default</param>
		public BinaryHeap(int capacity = 16, Func<TKey, TKey, int> comparer = null)
		{
			this.keys = new TKey[Math.Max(capacity, 1)];
			this.values = new TVal[this.keys.Length];
			this.comparer = comparer ?? Comparer<TKey>.Default.Compare;
		}

		public int Count
		{
			get
			{
				return this.count;
			}
		}

		public int Capacity
		{
			get
			{
				return this.keys.Length;
			}
		}

		public void Add(TKey key, TVal val)
		{
			if (this.count == this.keys.Length)
			{
				this.Resize(this.keys.Length * 2);
			}
			int index = this.count++;
			while (index > 0)
			{
				int parent = (index - 1) >> 1;
				if (this.comparer(key, this.keys[parent]) >= 0)
				{
					break;
				}
				this.keys[index] = this.keys[parent];
				this.values[index] = this.values[parent];
				index = parent;
			}
			this.keys[index] = key;
			this.values[index] = val;
		}

		public TKey PeekMinKey()
		{
			if (this.count == 0)
			{
				throw new InvalidOperationException("Heap is empty");
			}
			return this.keys[0];
		}

		public void PeekAtIndex(int index, out TKey key, out TVal val)
		{
			key = this.keys[index];
			val = this.values[index];
		}

		public TVal PeekValueAtIndex(int index)
		{
			return this.values[index];
		}

		public TVal ExtractValueMin()
		{
			TKey key;
			TVal val;
			this.ExtractKeyValueMin(out key, out val);
			return val;
		}

		public void ExtractKeyValueMin(out TKey key, out TVal val)
		{
			if (this.count == 0)
			{
				throw new InvalidOperationException("Heap is empty");
			}
			key = this.keys[0];
			val = this.values[0];
			int last = --this.count;
			TKey lastKey = this.keys[last];
			TVal lastVal = this.values[last];
			this.keys[last] = default(TKey);
			this.values[last] = default(TVal);
			if (last > 0)
			{
				this.SiftDown(lastKey, lastVal);
			}
		}

		public bool TryExtractKeyValueMin(out TKey key, out TVal val)
		{
			if (this.count == 0)
			{
				key = default(TKey);
				val = default(TVal);
				return false;
			}
			this.ExtractKeyValueMin(out key, out val);
			return true;
		}

		public bool TryExtractValueMin(out TVal val)
		{
			TKey key;
			return this.TryExtractKeyValueMin(out key, out val);
		}

		/// <summary>
		/// Takes out the last item of the heap: a leaf, so likely one of the largest keys.
		/// </summary>
		public bool TryExtractPossibleMax(out TKey key, out TVal val)
		{
			if (this.count == 0)
			{
				key = default(TKey);
				val = default(TVal);
				return false;
			}
			int last = --this.count;
			key = this.keys[last];
			val = this.values[last];
			this.keys[last] = default(TKey);
			this.values[last] = default(TVal);
			return true;
		}

		/// <summary>
		/// Moves every value to otherHeap under the key newKeyFunc gives it; this heap ends empty.
		/// </summary>
		public void RecalculateTo(BinaryHeap<TKey, TVal> otherHeap, Func<TVal, TKey> newKeyFunc)
		{
			for (int i = 0; i < this.count; i++)
			{
				otherHeap.Add(newKeyFunc(this.values[i]), this.values[i]);
			}
			this.Clear();
		}

		/// <summary>
		/// Moves every value for which tryGetKey gives a new key to otherHeap, under that key; this heap ends empty.
		/// </summary>
		public void RecalculateTo(BinaryHeap<TKey, TVal> otherHeap, TryGetKey tryGetKey)
		{
			for (int i = 0; i < this.count; i++)
			{
				TKey key;
				if (tryGetKey(this.values[i], out key))
				{
					otherHeap.Add(key, this.values[i]);
				}
			}
			this.Clear();
		}

		/// <summary>
		/// Lowers the capacity to newCapacity, but not below Count.
		/// </summary>
		public void ShrinkCapacity(int newCapacity)
		{
			newCapacity = Math.Max(Math.Max(newCapacity, this.count), 1);
			if (newCapacity < this.keys.Length)
			{
				this.Resize(newCapacity);
			}
		}

		public void Clear()
		{
			Array.Clear(this.keys, 0, this.count);
			Array.Clear(this.values, 0, this.count);
			this.count = 0;
		}

		// places key/val, which replaces the root, down to where it belongs
		private void SiftDown(TKey key, TVal val)
		{
			int index = 0;
			while (true)
			{
				int child = (index << 1) + 1;
				if (child >= this.count)
				{
					break;
				}
				if (child + 1 < this.count && this.comparer(this.keys[child + 1], this.keys[child]) < 0)
				{
					child++;
				}
				if (this.comparer(key, this.keys[child]) <= 0)
				{
					break;
				}
				this.keys[index] = this.keys[child];
				this.values[index] = this.values[child];
				index = child;
			}
			this.keys[index] = key;
			this.values[index] = val;
		}

		private void Resize(int length)
		{
			Array.Resize(ref this.keys, length);
			Array.Resize(ref this.values, length);
		}
	}
}
