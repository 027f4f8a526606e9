// Stand-in for UnityEngine.Color and ColorUtility (the Unity engine is not available here): the members the game calls.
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

		/// <summary>An opaque color.</summary>
		public Color(float r, float g, float b) : this(r, g, b, 1f)
		{
		}

		public static Color black { get { return new Color(0f, 0f, 0f, 1f); } }
		public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
		public static Color red { get { return new Color(1f, 0f, 0f, 1f); } }
		public static Color green { get { return new Color(0f, 1f, 0f, 1f); } }
		public static Color yellow { get { return new Color(1f, 0.92f, 0.016f, 1f); } }

		/// <summary>The color with its gamma (sRGB) channels converted to linear space; alpha stays.</summary>
		public Color linear
		{
			get { return new Color(ToLinear(r), ToLinear(g), ToLinear(b), a); }
		}

		/// <summary>The color with its linear channels converted to gamma (sRGB) space; alpha stays.</summary>
		public Color gamma
		{
			get { return new Color(ToGamma(r), ToGamma(g), ToGamma(b), a); }
		}

		public static Color operator *(Color c, float f)
		{
			return new Color(c.r * f, c.g * f, c.b * f, c.a * f);
		}

		static float ToGamma(float c)
		{
			return c <= 0.0031308f ? c * 12.92f : 1.055f * (float)System.Math.Pow(c, 1.0 / 2.4) - 0.055f;
		}

		static float ToLinear(float c)
		{
			return c <= 0.04045f ? c / 12.92f : (float)System.Math.Pow((c + 0.055f) / 1.055f, 2.4f);
		}
	}

	public static class ColorUtility
	{
		/// <summary>Reads an html color: #RGB, #RGBA, #RRGGBB or #RRGGBBAA (alpha 1 when not given).</summary>
		public static bool TryParseHtmlString(string htmlString, out Color color)
		{
			color = new Color(0f, 0f, 0f, 1f);
			if (htmlString == null || !htmlString.StartsWith("#"))
			{
				return false;
			}
			string hex = htmlString.Substring(1);
			if (hex.Length == 3 || hex.Length == 4)
			{
				hex = string.Concat(System.Linq.Enumerable.Select(hex, c => new string(c, 2)));
			}
			uint value;
			if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out value))
			{
				return false;
			}
			if (hex.Length == 6)
			{
				value = (value << 8) | 0xFF;
			}
			color = new Color((value >> 24) / 255f, ((value >> 16) & 0xFF) / 255f, ((value >> 8) & 0xFF) / 255f, (value & 0xFF) / 255f);
			return true;
		}
	}
}
