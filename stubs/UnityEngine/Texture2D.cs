// Stand-in for UnityEngine.Texture2D, Texture and Font (the Unity engine is not available here): a texture keeps its raw pixels;
// nothing is drawn.
namespace UnityEngine
{
	public enum TextureFormat
	{
		RGB24 = 3,
		RGBA32 = 4
	}

	public enum FilterMode
	{
		Point,
		Bilinear,
		Trilinear
	}

	public class Texture : Object
	{
		public FilterMode filterMode;
	}

	public class Texture2D : Texture
	{
		byte[] data;

		public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
		{
			data = new byte[width * height * (format == TextureFormat.RGB24 ? 3 : 4)];
		}

		public byte[] GetRawTextureData()
		{
			return (byte[])data.Clone();
		}

		public void LoadRawTextureData(byte[] raw)
		{
			data = (byte[])raw.Clone();
		}

		public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
		{
		}
	}

	public class Font : Object
	{
		public static Font CreateDynamicFontFromOSFont(string fontname, int size)
		{
			return new Font { name = fontname };
		}
	}
}
