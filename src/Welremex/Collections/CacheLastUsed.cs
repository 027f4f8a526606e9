using System;
using System.Collections.Generic;

namespace Welremex.Collections
{
	/// <summary>
	/// Keeps the capacity most recently used values by key; the one unused longest goes out to onRemove. Thread-safe.
	/// </summary>
	public class CacheLastUsed<TKey, TValue>
	{
		private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> nodes;

		// most recently used first
		private readonly LinkedList<KeyValuePair<TKey, TValue>> order = new LinkedList<KeyValuePair<TKey, TValue>>();

		private readonly int capacity;

		private readonly Action<TValue> onRemove;

		public CacheLastUsed(int capacity, Action<TValue> onRemove = null)
		{
			this.nodes = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>(capacity + 1);
			this.capacity = capacity;
			this.onRemove = onRemove;
		}

		public bool TryGet(TKey key, out TValue value)
		{
			lock (this.order)
			{
				LinkedListNode<KeyValuePair<TKey, TValue>> node;
				if (this.nodes.TryGetValue(key, out node))
				{
					this.order.Remove(node);
					this.order.AddFirst(node);
					value = node.Value.Value;
					return true;
				}
			}
			value = default(TValue);
			return false;
		}

		/// <summary>
		/// Adds the value as the most recently used, replacing (and removing, if another) the value under the same key.
		/// </summary>
		public void Add(TKey key, TValue value)
		{
			LinkedListNode<KeyValuePair<TKey, TValue>> removed = null;
			lock (this.order)
			{
				if (this.nodes.TryGetValue(key, out removed))
				{
					this.order.Remove(removed);
				}
				else if (this.nodes.Count >= this.capacity)
				{
					removed = this.order.Last;
					this.order.RemoveLast();
					this.nodes.Remove(removed.Value.Key);
				}
				this.nodes[key] = this.order.AddFirst(new KeyValuePair<TKey, TValue>(key, value));
			}
			if (removed != null && this.onRemove != null && !EqualityComparer<TValue>.Default.Equals(removed.Value.Value, value))
			{
				this.onRemove(removed.Value.Value);
			}
		}
	}
}
