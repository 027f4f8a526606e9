using System;
using System.Collections.Generic;

namespace Welremex.Collections
{
	/// <summary>
	/// Keys kept sorted in an array, with their values; found by binary search, read by index.
	/// Not thread-safe.
	/// </summary>
	public class SortedList<TKey, TValue>
	{
		private TKey[] keys;

		private TValue[] values;

		private int count;

		private readonly Func<TKey, TKey, int> comparer;

		/// <param name="comparer">null compares with Comparer&lt;TKey&gt;.Default</param>
		public SortedList(int capacity, Func<TKey, TKey, int> comparer = null)
		{
			this.keys = new TKey[Math.Max(capacity, 1)];
			this.values = new TValue[this.keys.Length];
			this.comparer = comparer ?? Comparer<TKey>.Default.Compare;
		}

		public int Count
		{
			get
			{
				return this.count;
			}
		}

		public TValue this[TKey key]
		{
			get
			{
				return this.GetValue(key);
			}
			set
			{
				this.Add(key, value);
			}
		}

		/// <summary>
		/// True if the key is in the list; index is where it is, or else where it would go.
		/// </summary>
		public bool Contains(TKey key, out int index)
		{
			int min = 0;
			int max = this.count - 1;
			while (min <= max)
			{
				int middle = min + ((max - min) >> 1);
				int compared = this.comparer(this.keys[middle], key);
				if (compared == 0)
				{
					index = middle;
					return true;
				}
				if (compared < 0)
				{
					min = middle + 1;
				}
				else
				{
					max = middle - 1;
				}
			}
			index = min;
			return false;
		}

		public bool Contains(TKey key)
		{
			int index;
			return this.Contains(key, out index);
		}

		public bool ContainsKey(TKey key)
		{
			return this.Contains(key);
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			int index;
			if (this.Contains(key, out index))
			{
				value = this.values[index];
				return true;
			}
			value = default(TValue);
			return false;
		}

		public TValue GetValue(TKey key)
		{
			int index;
			if (!this.Contains(key, out index))
			{
				throw new KeyNotFoundException("No item with key " + key);
			}
			return this.values[index];
		}

		/// <summary>
		/// Adds the key with its value, or sets the value if the key is there.
		/// </summary>
		public void Add(TKey key, TValue value)
		{
			int index;
			if (this.Contains(key, out index))
			{
				this.values[index] = value;
			}
			else
			{
				this.Add(key, value, index);
			}
		}

		/// <summary>
		/// Inserts at the index that Contains gave for this key.
		/// </summary>
		public void Add(TKey key, TValue value, int index)
		{
			if (this.count == this.keys.Length)
			{
				int newLength = this.keys.Length * 2;
				Array.Resize(ref this.keys, newLength);
				Array.Resize(ref this.values, newLength);
			}
			if (index < this.count)
			{
				this.keys.Insert(key, index, this.count);
				this.values.Insert(value, index, this.count);
			}
			else
			{
				this.keys[index] = key;
				this.values[index] = value;
			}
			this.count++;
		}

		public bool Remove(TKey key)
		{
			int index;
			if (this.Contains(key, out index))
			{
				this.RemoveAt(index, 1);
				return true;
			}
			return false;
		}

		public void RemoveAt(int index, int amount)
		{
			int end = index + amount;
			this.keys.Shift(end, this.count - end, -amount);
			this.values.Shift(end, this.count - end, -amount);
			this.count -= amount;
			Array.Clear(this.keys, this.count, amount);
			Array.Clear(this.values, this.count, amount);
		}

		public TKey GetKeyAtIndex(int index)
		{
			return this.keys[index];
		}

		public TValue GetValueAtIndex(int index)
		{
			return this.values[index];
		}

		public void SetValueAtIndex(int index, TValue value)
		{
			this.values[index] = value;
		}

		public void GetAtIndex(int index, out TKey key, out TValue value)
		{
			key = this.keys[index];
			value = this.values[index];
		}

		public List<TValue> CloneValues()
		{
			List<TValue> list = new List<TValue>(this.count);
			for (int i = 0; i < this.count; i++)
			{
				list.Add(this.values[i]);
			}
			return list;
		}

		public void Clear()
		{
			Array.Clear(this.keys, 0, this.count);
			Array.Clear(this.values, 0, this.count);
			this.count = 0;
		}
	}
}
