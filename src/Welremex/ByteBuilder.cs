using System;
using System.Globalization;
using System.IO;
using System.Text;
using General.Networking;
using ICSharpCode.SharpZipLib.GZip;
using Welremex.JSON;
using UnityEngine;

namespace Welremex
{
	/// <summary>
	/// Builds a message or file payload; ByteReader reads it back in the same order. Fixed-size values are
	/// little-endian; the Variable ones take 1 to 5 bytes (7 bits a byte, ints zigzagged); strings are a
	/// variable byte length and UTF-8. Take one with Get() and dispose it to give it back to the pool.
	/// </summary>
	public sealed class ByteBuilder : IDisposable
	{
		static readonly ThreadedObjectPool<ByteBuilder> pool = new ThreadedObjectPool<ByteBuilder>(() => new ByteBuilder(), 20, b => b.Reset());

		byte[] buffer = new byte[256];
		int count;

		ByteBuilder()
		{
		}

		public static ByteBuilder Get()
		{
			return pool.Get();
		}

		public void Dispose()
		{
			pool.Return(this);
		}

		public void Reset()
		{
			count = 0;
		}

		public byte[] ToArray()
		{
			byte[] result = new byte[count];
			System.Buffer.BlockCopy(buffer, 0, result, 0, count);
			return result;
		}

		void Reserve(int extra)
		{
			if (count + extra > buffer.Length)
			{
				Array.Resize(ref buffer, System.Math.Max(buffer.Length * 2, count + extra));
			}
		}

		public void Write(byte value)
		{
			Reserve(1);
			buffer[count++] = value;
		}

		public void Write(bool value)
		{
			Write(value ? (byte)1 : (byte)0);
		}

		public void Write(ushort value)
		{
			Reserve(2);
			buffer[count++] = (byte)value;
			buffer[count++] = (byte)(value >> 8);
		}

		public void Write(int value)
		{
			Reserve(4);
			for (int i = 0; i < 32; i += 8)
			{
				buffer[count++] = (byte)(value >> i);
			}
		}

		public void Write(long value)
		{
			Reserve(8);
			for (int i = 0; i < 64; i += 8)
			{
				buffer[count++] = (byte)(value >> i);
			}
		}

		public void Write(ulong value)
		{
			Write((long)value);
		}

		public void Write(float value)
		{
			Write(BitConverter.SingleToInt32Bits(value));
		}

		public void Write(double value)
		{
			Write(BitConverter.DoubleToInt64Bits(value));
		}

		public void Write(ClientMessageType type)
		{
			Write((ushort)type);
		}

		public void Write(ServerMessageType type)
		{
			Write((ushort)type);
		}

		/// <summary>Writes a string; null is written as an empty string (see WriteOptionalString).</summary>
		public void Write(string value)
		{
			value = value ?? "";
			int length = Encoding.UTF8.GetByteCount(value);
			WriteVariable((uint)length);
			Reserve(length);
			count += Encoding.UTF8.GetBytes(value, 0, value.Length, buffer, count);
		}

		/// <summary>Writes a bool, then the string if it is not null.</summary>
		public void WriteOptionalString(string value)
		{
			Write(value != null);
			if (value != null)
			{
				Write(value);
			}
		}

		/// <summary>Writes the node as compact JSON text.</summary>
		public void Write(JSONNode node)
		{
			using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
			{
				JSON.JSON.SerializeToWriter(node, writer, 0);
				Write(writer.ToString());
			}
		}

		public void Write(Vector3 value)
		{
			Write(value.x);
			Write(value.y);
			Write(value.z);
		}

		public void Write(Vector3Int value)
		{
			Write(value.x);
			Write(value.y);
			Write(value.z);
		}

		public void Write(Color32 value)
		{
			Write(value.r);
			Write(value.g);
			Write(value.b);
			Write(value.a);
		}

		/// <summary>Writes the bytes as they are, without their length.</summary>
		public void Write(byte[] data, int offset, int length)
		{
			Reserve(length);
			System.Buffer.BlockCopy(data, offset, buffer, count, length);
			count += length;
		}

		public void WriteVariable(uint value)
		{
			Reserve(5);
			while (value >= 0x80)
			{
				buffer[count++] = (byte)(value | 0x80);
				value >>= 7;
			}
			buffer[count++] = (byte)value;
		}

		public void WriteVariable(ushort value)
		{
			WriteVariable((uint)value);
		}

		public void WriteVariable(int value)
		{
			WriteVariable((uint)((value << 1) ^ (value >> 31)));
		}

		public void WriteVariable(Vector3Int value)
		{
			WriteVariable(value.x);
			WriteVariable(value.y);
			WriteVariable(value.z);
		}

		/// <summary>A chunk's position in chunk units: x and z as ints, y (never below 0) as uint.</summary>
		public void WriteChunkPosition(Vector3Int chunkPosition)
		{
			WriteVariable(chunkPosition.x >> 4);
			WriteVariable((uint)(chunkPosition.y >> 4));
			WriteVariable(chunkPosition.z >> 4);
		}

		/// <summary>Writes the other builder's bytes gzipped, after their compressed length.</summary>
		public void WriteCompressed(ByteBuilder data)
		{
			using (MemoryStream compressed = new MemoryStream())
			{
				using (GZipOutputStream gzip = new GZipOutputStream(compressed))
				{
					gzip.IsStreamOwner = false;
					gzip.Write(data.buffer, 0, data.count);
				}
				WriteVariable((uint)compressed.Length);
				Write(compressed.GetBuffer(), 0, (int)compressed.Length);
			}
		}
	}
}
