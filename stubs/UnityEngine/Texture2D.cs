// Stand-in for UnityEngine.Texture2D, Texture2DArray, Texture, RenderTexture, Sprite, Font and ImageConversion (the
// Unity engine is not available here): a texture keeps its size and raw pixels; nothing is drawn. LoadImage takes the
// size of a PNG or JPEG image from its header, its pixels stay blank (no image decoder here); EncodeToPNG writes a real
// PNG of the pixels; there is no JPEG encoder, so EncodeToJPG gives null.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
	public enum TextureFormat
	{
		Alpha8 = 1,
		RGB24 = 3,
		RGBA32 = 4,
		ARGB32 = 5
	}

	public enum FilterMode
	{
		Point,
		Bilinear,
		Trilinear
	}

	public enum TextureWrapMode
	{
		Repeat,
		Clamp
	}

	public class Texture : Object
	{
		public FilterMode filterMode;
		public TextureWrapMode wrapMode;
		public int anisoLevel = 1;

		public int width { get; protected set; }
		public int height { get; protected set; }

		internal static int BytesPerPixel(TextureFormat format)
		{
			switch (format)
			{
				case TextureFormat.Alpha8:
					return 1;
				case TextureFormat.RGB24:
					return 3;
				default:
					return 4;
			}
		}
	}

	public class Texture2D : Texture
	{
		byte[] data;
		TextureFormat format;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
		{
		}

		public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false)
		{
		}

		public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
		{
			Resize(width, height, format);
		}

		/// <summary>A blank 1x1 texture (a scene's texture that is not part of this repo).</summary>
		internal Texture2D() : this(1, 1)
		{
		}

		void Resize(int newWidth, int newHeight, TextureFormat newFormat)
		{
			width = newWidth;
			height = newHeight;
			format = newFormat;
			data = new byte[width * height * BytesPerPixel(format)];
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

		/// <summary>The graphics card's compressed formats are not used here: the pixels stay as they are.</summary>
		public void Compress(bool highQuality)
		{
		}

		/// <summary>Nothing is drawn, so the screen's pixels are blank: the texture's stay as they are.</summary>
		public void ReadPixels(Rect source, int destX, int destY)
		{
		}

		/// <summary>
		/// Takes the size of a PNG or JPEG image (RGBA32 for a PNG, RGB24 for a JPEG, as the engine loads them), with
		/// blank pixels; false (the texture unchanged) when the data is neither.
		/// </summary>
		internal bool LoadImage(byte[] image)
		{
			int w, h;
			if (Image.TryReadPngSize(image, out w, out h))
			{
				Resize(w, h, TextureFormat.RGBA32);
				return true;
			}
			if (Image.TryReadJpegSize(image, out w, out h))
			{
				Resize(w, h, TextureFormat.RGB24);
				return true;
			}
			return false;
		}

		/// <summary>A PNG image of the pixels (8-bit RGBA).</summary>
		public byte[] EncodeToPNG()
		{
			byte[] rgba = new byte[width * height * 4];
			int bpp = BytesPerPixel(format);
			for (int i = 0; i < width * height; i++)
			{
				switch (format)
				{
					case TextureFormat.Alpha8:
						rgba[i * 4 + 3] = data[i];
						break;
					case TextureFormat.RGB24:
						Array.Copy(data, i * 3, rgba, i * 4, 3);
						rgba[i * 4 + 3] = 255;
						break;
					case TextureFormat.ARGB32:
						Array.Copy(data, i * 4 + 1, rgba, i * 4, 3);
						rgba[i * 4 + 3] = data[i * 4];
						break;
					default:
						Array.Copy(data, i * bpp, rgba, i * 4, 4);
						break;
				}
			}
			return Image.EncodePng(width, height, rgba);
		}

		/// <summary>No JPEG encoder here: null.</summary>
		public byte[] EncodeToJPG(int quality)
		{
			return null;
		}
	}

	/// <summary>A stack of textures of one size and format.</summary>
	public class Texture2DArray : Texture
	{
		readonly byte[][] layers;
		readonly TextureFormat format;

		public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
			: this(width, height, depth, textureFormat, mipChain, false)
		{
		}

		public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
		{
			this.width = width;
			this.height = height;
			format = textureFormat;
			layers = new byte[depth][];
			for (int i = 0; i < depth; i++)
			{
				layers[i] = new byte[width * height * BytesPerPixel(format)];
			}
		}

		/// <summary>The pixels of one layer, converted to the array's format.</summary>
		public void SetPixels32(Color32[] colors, int arrayElement)
		{
			byte[] layer = layers[arrayElement];
			int bpp = BytesPerPixel(format);
			for (int i = 0; i < colors.Length && i < width * height; i++)
			{
				Color32 c = colors[i];
				switch (format)
				{
					case TextureFormat.Alpha8:
						layer[i] = c.a;
						break;
					case TextureFormat.RGB24:
						layer[i * 3] = c.r;
						layer[i * 3 + 1] = c.g;
						layer[i * 3 + 2] = c.b;
						break;
					case TextureFormat.ARGB32:
						layer[i * 4] = c.a;
						layer[i * 4 + 1] = c.r;
						layer[i * 4 + 2] = c.g;
						layer[i * 4 + 3] = c.b;
						break;
					default:
						layer[i * bpp] = c.r;
						layer[i * bpp + 1] = c.g;
						layer[i * bpp + 2] = c.b;
						layer[i * bpp + 3] = c.a;
						break;
				}
			}
		}

		public void Apply()
		{
		}

		public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
		{
		}

		/// <summary>A copy of a texture's raw pixels into a layer, when it has the same size and format.</summary>
		internal void CopyInto(int element, byte[] raw)
		{
			if (raw.Length == layers[element].Length)
			{
				Array.Copy(raw, layers[element], raw.Length);
			}
		}
	}

	/// <summary>A texture a camera renders into; nothing is rendered.</summary>
	public class RenderTexture : Texture
	{
		public static RenderTexture active;

		RenderTexture(int width, int height)
		{
			this.width = width;
			this.height = height;
		}

		public static RenderTexture GetTemporary(int width, int height)
		{
			return new RenderTexture(width, height);
		}

		public static void ReleaseTemporary(RenderTexture temp)
		{
		}
	}

	/// <summary>A picture for the UI, from a scene asset (blank here).</summary>
	public class Sprite : Object
	{
		Sprite()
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

	public static class ImageConversion
	{
		public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
		{
			return tex.LoadImage(data);
		}

		public static bool LoadImage(this Texture2D tex, byte[] data)
		{
			return tex.LoadImage(data);
		}
	}

	/// <summary>Image headers and PNG encoding.</summary>
	static class Image
	{
		static readonly uint[] crcTable = MakeCrcTable();

		internal static bool TryReadPngSize(byte[] data, out int width, out int height)
		{
			width = height = 0;
			byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
			if (data == null || data.Length < 24)
			{
				return false;
			}
			for (int i = 0; i < signature.Length; i++)
			{
				if (data[i] != signature[i])
				{
					return false;
				}
			}
			// the IHDR chunk comes first: its width and height, big-endian
			width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
			height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
			return width > 0 && height > 0;
		}

		internal static bool TryReadJpegSize(byte[] data, out int width, out int height)
		{
			width = height = 0;
			if (data == null || data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
			{
				return false;
			}
			int i = 2;
			while (i + 9 < data.Length)
			{
				if (data[i] != 0xFF)
				{
					return false;
				}
				byte marker = data[i + 1];
				int length = (data[i + 2] << 8) | data[i + 3];
				// a start-of-frame segment (SOF0 to SOF15, not DHT, JPG or DAC) holds the size
				if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
				{
					height = (data[i + 5] << 8) | data[i + 6];
					width = (data[i + 7] << 8) | data[i + 8];
					return width > 0 && height > 0;
				}
				i += 2 + length;
			}
			return false;
		}

		/// <summary>A PNG of 8-bit RGBA pixels, rows from the top (the engine's rows go from the bottom).</summary>
		internal static byte[] EncodePng(int width, int height, byte[] rgba)
		{
			MemoryStream raw = new MemoryStream();
			using (ZLibStream zlib = new ZLibStream(raw, CompressionLevel.Optimal, true))
			{
				for (int y = height - 1; y >= 0; y--)
				{
					zlib.WriteByte(0);
					zlib.Write(rgba, y * width * 4, width * 4);
				}
			}
			MemoryStream png = new MemoryStream();
			png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
			byte[] header = new byte[13];
			WriteBigEndian(header, 0, (uint)width);
			WriteBigEndian(header, 4, (uint)height);
			header[8] = 8;
			header[9] = 6;
			WriteChunk(png, "IHDR", header);
			WriteChunk(png, "IDAT", raw.ToArray());
			WriteChunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}

		static void WriteChunk(Stream stream, string type, byte[] body)
		{
			byte[] chunk = new byte[12 + body.Length];
			WriteBigEndian(chunk, 0, (uint)body.Length);
			for (int i = 0; i < 4; i++)
			{
				chunk[4 + i] = (byte)type[i];
			}
			Array.Copy(body, 0, chunk, 8, body.Length);
			uint crc = 0xFFFFFFFFu;
			for (int i = 4; i < 8 + body.Length; i++)
			{
				crc = crcTable[(crc ^ chunk[i]) & 0xFF] ^ (crc >> 8);
			}
			WriteBigEndian(chunk, 8 + body.Length, crc ^ 0xFFFFFFFFu);
			stream.Write(chunk, 0, chunk.Length);
		}

		static void WriteBigEndian(byte[] buffer, int offset, uint value)
		{
			buffer[offset] = (byte)(value >> 24);
			buffer[offset + 1] = (byte)(value >> 16);
			buffer[offset + 2] = (byte)(value >> 8);
			buffer[offset + 3] = (byte)value;
		}

		static uint[] MakeCrcTable()
		{
			uint[] table = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
				{
					c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
				}
				table[n] = c;
			}
			return table;
		}
	}
}
