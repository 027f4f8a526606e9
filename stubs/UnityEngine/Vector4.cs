// Stand-in for UnityEngine.Vector4 (the Unity engine is not available here): the members the game calls.
namespace UnityEngine
{
	public struct Vector4
	{
		public float x, y, z, w;

		public Vector4(float x, float y, float z, float w)
		{
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		/// <summary>A color as r, g, b, a.</summary>
		public static implicit operator Vector4(Color c)
		{
			return new Vector4(c.r, c.g, c.b, c.a);
		}

		/// <summary>A point as a Vector4: w is 0, as in the engine.</summary>
		public static implicit operator Vector4(Vector3 v)
		{
			return new Vector4(v.x, v.y, v.z, 0f);
		}
	}
}
