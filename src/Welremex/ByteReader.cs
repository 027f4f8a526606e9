using System;
using System.IO;
using System.Text;
using General.Networking;
using ICSharpCode.SharpZipLib.GZip;
using Welremex.JSON;
using UnityEngine;

namespace Welremex
{
	/// <summary>
	/// Reads what a ByteBuilder wrote, in the same order. Take one with Get() and dispose it to give it
	/// back to the pool; the byte array stays the caller's.
	/// </summary>
	public sealed class ByteReader : IDisposable
	{
		static readonly ThreadedObjectPool<ByteReader> pool = new ThreadedObjectPool<ByteReader>(() => new ByteReader(), 20, r => r.buffer = null);

		byte[] buffer;
		int position;

		ByteReader()
		{
		}

		/// <summary>A reader of the data, starting at offset.</summary>
		public static ByteReader Get(byte[] data, int offset)
		{
			ByteReader reader = pool.Get();
			reader.buffer = data;
			reader.position = offset;
			return reader;
		}

		public void Dispose()
		{
			pool.Return(this);
		}

		/// <summary>The whole byte array this reader reads.</summary>
		public byte[] Buffer { get { return buffer; } }

		public bool AtEnd { get { return position >= buffer.Length; } }

		public byte ReadU8()
		{
			return buffer[position++];
		}

		public bool ReadBool()
		{
			return ReadU8() != 0;
		}

		public ushort ReadU16()
		{
			return (ushort)(ReadU8() | ReadU8() << 8);
		}

		public int ReadS32()
		{
			return ReadU16() | ReadU16() << 16;
		}

		public long ReadS64()
		{
			return (uint)ReadS32() | (long)ReadS32() << 32;
		}

		public ulong ReadU64()
		{
			return (ulong)ReadS64();
		}

		public float ReadF32()
		{
			return BitConverter.Int32BitsToSingle(ReadS32());
		}

		public double ReadF64()
		{
			return BitConverter.Int64BitsToDouble(ReadS64());
		}

		public ClientMessageType ReadClientMessageType()
		{
			return (ClientMessageType)ReadU16();
		}

		public ServerMessageType ReadServerMessageType()
		{
			return (ServerMessageType)ReadU16();
		}

		/// <param name="intern">share one string object among equal strings (item names, keys); leave
		/// false for strings a client picks freely, such as player names</param>
		public string ReadString(bool intern = true)
		{
			int length = (int)ReadVariableUInt();
			string value = Encoding.UTF8.GetString(buffer, position, length);
			position += length;
			return intern ? string.Intern(value) : value;
		}

		public string ReadOptionalString()
		{
			return ReadBool() ? ReadString() : null;
		}

		/// <summary>Reads a string as a UTF-8 text reader over its bytes, without making the string.</summary>
		public StreamReader ReadStringAsReader()
		{
			int length = (int)ReadVariableUInt();
			MemoryStream stream = new MemoryStream(buffer, position, length, false);
			position += length;
			return new StreamReader(stream, Encoding.UTF8);
		}

		public JSONNode ReadJSON(bool stringInterning = false)
		{
			using (StreamReader reader = ReadStringAsReader())
			{
				return JSON.JSON.DeserializeFromReader(reader, stringInterning);
			}
		}

		public Vector3 ReadVector3Single()
		{
			return new Vector3(ReadF32(), ReadF32(), ReadF32());
		}

		public Vector3Int ReadVector3Int()
		{
			return new Vector3Int(ReadS32(), ReadS32(), ReadS32());
		}

		public Color32 ReadColor32()
		{
			return new Color32(ReadU8(), ReadU8(), ReadU8(), ReadU8());
		}

		/// <summary>Copies the next count bytes into data at offset.</summary>
		public void ReadBytes(byte[] data, int offset, int count)
		{
			System.Buffer.BlockCopy(buffer, position, data, offset, count);
			position += count;
		}

		public uint ReadVariableUInt()
		{
			uint value = 0;
			for (int shift = 0; ; shift += 7)
			{
				byte b = ReadU8();
				value |= (uint)(b & 0x7F) << shift;
				if (b < 0x80)
				{
					return value;
				}
			}
		}

		public ushort ReadVariableUShort()
		{
			return (ushort)ReadVariableUInt();
		}

		public int ReadVariableInt()
		{
			uint value = ReadVariableUInt();
			return (int)(value >> 1) ^ -(int)(value & 1);
		}

		public Vector3Int ReadChunkPosition()
		{
			return new Vector3Int(ReadVariableInt() << 4, (int)ReadVariableUInt() << 4, ReadVariableInt() << 4);
		}

		/// <summary>Reads a block that ByteBuilder.WriteCompressed wrote; dispose the returned reader.</summary>
		public ByteReader ReadCompressed()
		{
			int length = (int)ReadVariableUInt();
			using (GZipInputStream gzip = new GZipInputStream(new MemoryStream(buffer, position, length, false)))
			using (MemoryStream data = new MemoryStream())
			{
				gzip.CopyTo(data);
				position += length;
				return Get(data.ToArray(), 0);
			}
		}
	}
}
