using UnityEngine;

namespace Welremex.Helpers
{
	/// <summary>
	/// Small helpers of the client: global shader keywords, a full garbage collection, swapping two values.
	/// </summary>
	public static class Helper
	{
		public static void SetShaderKeyword(string keyword, bool enabled)
		{
			if (enabled)
			{
				Shader.EnableKeyword(keyword);
			}
			else
			{
				Shader.DisableKeyword(keyword);
			}
		}

		public static void ForceGarbageCollect()
		{
			System.GC.Collect();
			System.GC.WaitForPendingFinalizers();
			System.GC.Collect();
		}

		public static void Swap<T>(ref T a, ref T b)
		{
			T c = a;
			a = b;
			b = c;
		}
	}
}
