namespace Welremex
{
	/// <summary>
	/// A value on the heap, so that callbacks can change it for the caller.
	/// </summary>
	public class Box<T>
	{
		private static readonly ThreadedObjectPool<Box<T>> pool = new ThreadedObjectPool<Box<T>>(null, 10, box => box.item1 = default(T));

		public T item1;

		public static Box<T> CreatePooled(T item)
		{
			Box<T> box = pool.Get();
			box.item1 = item;
			return box;
		}

		public static void ReturnPooled(Box<T> box)
		{
			pool.Return(box);
		}
	}
}
