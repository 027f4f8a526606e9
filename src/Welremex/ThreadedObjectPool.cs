using System;
using System.Collections.Generic;

namespace Welremex
{
	/// <summary>
	/// Keeps up to maxCount returned objects for reuse, from any thread.
	/// </summary>
	public class ThreadedObjectPool<T>
	{
		private readonly Stack<T> items;

		private readonly Func<T> create;

		private readonly int maxCount;

		private readonly Action<T> onReturn;

		private readonly Action<T> onDiscard;

		/// <param name="create">makes a new object; null uses the parameterless constructor</param>
		/// <param name="onReturn">resets an object as it comes back</param>
		/// <param name="onDiscard">called on a returned object that the full pool does not keep</param>
		public ThreadedObjectPool(Func<T> create, int maxCount, Action<T> onReturn = null, Action<T> onDiscard = null)
		{
			this.items = new Stack<T>(maxCount);
			this.create = create;
			this.maxCount = maxCount;
			this.onReturn = onReturn;
			this.onDiscard = onDiscard;
		}

		public T Get()
		{
			lock (this.items)
			{
				if (this.items.Count > 0)
				{
					return this.items.Pop();
				}
			}
			return this.create != null ? this.create() : Activator.CreateInstance<T>();
		}

		public void Return(T item)
		{
			this.onReturn?.Invoke(item);
			lock (this.items)
			{
				if (this.items.Count < this.maxCount)
				{
					this.items.Push(item);
					return;
				}
			}
			this.onDiscard?.Invoke(item);
		}
	}
}
