/*
 * A growable list that keeps its items in slots 0 to count-1 of a backing array. The array grows
 * before any write that would overflow it, and Insert and RemoveAt move the tail with the Insert
 * and Shift array extensions. Because this is a struct, a copy shares the array but keeps its own
 * count.
 */
using System;
namespace Welremex.Collections
{
	public struct StructList<T>
	{
		private T[] items;

		private int count;

		public int Count
		{
			get
			{
				return this.count;
			}
		}

		public T this[int index]
		{
			get
			{
				return this.items[index];
			}
			set
			{
				this.items[index] = value;
			}
		}

		public StructList(int initialCapacity)
		{
			this.items = new T[initialCapacity];
			this.count = 0;
		}

		public void Add(T item)
		{
			if (this.count == this.items.Length)
			{
				this.Grow();
			}
			this.items[this.count++] = item;
		}

		public void Add(T item1, T item2)
		{
			// Grows when fewer than two slots are free, and Grow always adds at least two: length
			// 4 with count 3 grows to 6.
			if (this.count + 1 >= this.items.Length)
			{
				this.Grow();
			}
			this.items[this.count++] = item1;
			this.items[this.count++] = item2;
		}

		public void Insert(int index, T item)
		{
			if (this.count == this.items.Length)
			{
				this.Grow();
			}
			if (index == this.count)
			{
				this.items[index] = item;
			}
			else
			{
				this.items.Insert(item, index, this.count);
			}
			this.count++;
		}

		public void Insert(int index, T item1, T item2)
		{
			if (this.count + 1 >= this.items.Length)
			{
				this.Grow();
			}
			if (index == this.count)
			{
				this.items[this.count] = item1;
				this.items[this.count + 1] = item2;
			}
			else
			{
				this.items.Insert(item1, item2, index, this.count);
			}
			this.count += 2;
		}

		public void RemoveAt(int index, int amount = 1)
		{
			int end = index + amount;
			if (end < this.count)
			{
				// Moves the tail left over the removed range, then the loop resets the freed end
				// slots: count 5, index 1, amount 2 copies slots 3-4 to 1-2, then clears 4 and 3,
				// leaving count 3.
				this.items.Shift(end, this.count - end, -amount);
			}
			while (amount-- > 0)
			{
				this.items[--this.count] = default(T);
			}
		}

		public void Clear()
		{
			if (this.count > 0)
			{
				Array.Clear(this.items, 0, this.count);
				this.count = 0;
			}
		}

		private void Grow()
		{
			Array.Resize<T>(ref this.items, Math.Max((int)((float)this.items.Length * 1.6f), this.items.Length + 2));
		}
	}
}
