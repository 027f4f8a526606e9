using System.Collections.Generic;

namespace Welremex
{
	public static class DictionaryExtensions
	{
		/// <summary>
		/// The value at key, or fallback when there is none.
		/// </summary>
		public static TValue GetOrFallback<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue fallback)
		{
			TValue value;
			return dictionary.TryGetValue(key, out value) ? value : fallback;
		}
	}
}
