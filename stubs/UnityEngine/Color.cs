// Stand-in for UnityEngine.Color (the Unity engine is not available here): the members the game calls.
namespace UnityEngine
{
	public struct Color
	{
		public float r, g, b, a;

		public Color(float r, float g, float b, float a)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		public static Color white
		{
			get { return new Color(1f, 1f, 1f, 1f); }
		}

		/// <summary>The color with its gamma (sRGB) channels converted to linear space; alpha stays.</summary>
		public Color linear
		{
			get { return new Color(ToLinear(r), ToLinear(g), ToLinear(b), a); }
		}

		static float ToLinear(float c)
		{
			return c <= 0.04045f ? c / 12.92f : (float)System.Math.Pow((c + 0.055f) / 1.055f, 2.4f);
		}
	}
}
