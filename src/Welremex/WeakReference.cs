using System;

namespace Welremex
{
	/// <summary>
	/// A reference that does not keep its target alive; after Dispose it has no target.
	/// </summary>
	public class WeakReference<T> : IDisposable where T : class
	{
		private System.WeakReference<T> reference;

		public WeakReference(T target)
		{
			this.reference = new System.WeakReference<T>(target);
		}

		public bool TryGetValue(out T target)
		{
			System.WeakReference<T> current = this.reference;
			target = null;
			return current != null && current.TryGetTarget(out target);
		}

		public void Dispose()
		{
			this.reference = null;
		}
	}
}
