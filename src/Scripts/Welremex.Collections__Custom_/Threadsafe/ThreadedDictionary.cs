/*
 * Guards a Dictionary with a ReadWriteSpinLock: lookups, snapshots and scans hold the reader side,
 * and Add and Remove hold the writer side. KeysAsList and ValuesAsList return new lists copied
 * under the lock, so callers can iterate them after it is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welremex.Collections.Threadsafe
{
	public class ThreadedDictionary<TKey, TValue> where TKey : IEquatable<TKey>
	{
		private Threading.ReadWriteSpinLock spinlock;

		private readonly Dictionary<TKey, TValue> baseDictionary;

		public int Count
		{
			get
			{
				return this.baseDictionary.Count;
			}
		}

		public List<TKey> KeysAsList
		{
			get
			{
				this.spinlock.EnterReader();
				List<TKey> result;
				try
				{
					result = this.baseDictionary.Keys.ToList<TKey>();
				}
				finally
				{
					this.spinlock.ExitReader();
				}
				return result;
			}
		}

		public List<TValue> ValuesAsList
		{
			get
			{
				this.spinlock.EnterReader();
				List<TValue> result;
				try
				{
					result = this.baseDictionary.Values.ToList<TValue>();
				}
				finally
				{
					this.spinlock.ExitReader();
				}
				return result;
			}
		}

		public ThreadedDictionary(int initialCapacity = 16)
		{
			this.baseDictionary = new Dictionary<TKey, TValue>(initialCapacity);
		}

		/// <summary>
		/// Returns false and leaves the stored value as it was when the key already exists; the
		/// check and the insert share one writer section, so two threads cannot both add the same
		/// key.
		/// </summary>
		public bool Add(TKey key, TValue value)
		{
			this.spinlock.EnterWriter();
			bool result;
			try
			{
				if (this.baseDictionary.ContainsKey(key))
				{
					result = false;
				}
				else
				{
					this.baseDictionary.Add(key, value);
					result = true;
				}
			}
			finally
			{
				this.spinlock.ExitWriter();
			}
			return result;
		}

		public bool Remove(TKey key)
		{
			this.spinlock.EnterWriter();
			bool result;
			try
			{
				result = this.baseDictionary.Remove(key);
			}
			finally
			{
				this.spinlock.ExitWriter();
			}
			return result;
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			this.spinlock.EnterReader();
			bool result;
			try
			{
				result = this.baseDictionary.TryGetValue(key, out value);
			}
			finally
			{
				this.spinlock.ExitReader();
			}
			return result;
		}

		/// <summary>
		/// The action runs once per value while the reader lock is held; a null action does
		/// nothing.
		/// </summary>
		public void ForeachValue(Action<TValue> eachValueAction)
		{
			if (eachValueAction != null)
			{
				this.spinlock.EnterReader();
				try
				{
					foreach (TValue current in this.baseDictionary.Values)
					{
						eachValueAction(current);
					}
				}
				finally
				{
					this.spinlock.ExitReader();
				}
			}
		}

		/// <summary>
		/// Returns the first match in the dictionary's enumeration order, and the return inside the
		/// loop still runs the finally, which releases the lock. With no match or a null predicate,
		/// outVal is default and the result is false.
		/// </summary>
		public bool TryFindFirstWhere(Predicate<TValue> predicate, out TValue outVal)
		{
			outVal = default(TValue);
			if (predicate != null)
			{
				this.spinlock.EnterReader();
				try
				{
					foreach (TValue current in this.baseDictionary.Values)
					{
						if (predicate(current))
						{
							outVal = current;
							return true;
						}
					}
				}
				finally
				{
					this.spinlock.ExitReader();
				}
			}
			return false;
		}
	}
}
