using System.Collections.Generic;

namespace Welremex
{
	/// <summary>
	/// Values by name; the default has no dictionary, it reads as empty until one is set.
	/// </summary>
	public struct BoxedDictionary
	{
		public Dictionary<string, object> BaseDictionary;

		public int Count
		{
			get
			{
				return this.BaseDictionary == null ? 0 : this.BaseDictionary.Count;
			}
		}

		public T GetOrDefault<T>(string key, T defaultValue)
		{
			object value;
			if (this.BaseDictionary != null && this.BaseDictionary.TryGetValue(key, out value))
			{
				return (T)value;
			}
			return defaultValue;
		}

		public void Set<T>(string key, T value)
		{
			this.BaseDictionary[key] = value;
		}

		public bool Remove(string key)
		{
			return this.BaseDictionary != null && this.BaseDictionary.Remove(key);
		}
	}
}
