using Welremex;
using Xunit;

public class WireAndDiskFormTests
{
	[Fact]
	public void ByteBuilderValuesReadBackInOrder()
	{
		byte[] data;
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.WriteVariable(int.MinValue);
			builder.WriteVariable(-1);
			builder.WriteVariable(uint.MaxValue);
			builder.WriteVariable((ushort)300);
			builder.Write("zoë");
			builder.WriteOptionalString(null);
			builder.WriteChunkPosition(new Vector3Int(-32, 48, 4496));
			builder.Write(new Vector3Int(-5, 6, -7));
			data = builder.ToArray();
		}
		using (ByteReader reader = ByteReader.Get(data, 0))
		{
			Assert.Equal(int.MinValue, reader.ReadVariableInt());
			Assert.Equal(-1, reader.ReadVariableInt());
			Assert.Equal(uint.MaxValue, reader.ReadVariableUInt());
			Assert.Equal(300, reader.ReadVariableUShort());
			Assert.Equal("zoë", reader.ReadString());
			Assert.Null(reader.ReadOptionalString());
			Assert.Equal(new Vector3Int(-32, 48, 4496), reader.ReadChunkPosition());
			Assert.Equal(new Vector3Int(-5, 6, -7), reader.ReadVector3Int());
			Assert.True(reader.AtEnd);
		}
	}

	// Players are saved under their id's text and sent by its bytes.
	[Fact]
	public void NetworkIDsReadBackFromBytesAndText()
	{
		NetworkID[] ids = { NetworkID.Server, NetworkID.LocalHost, new NetworkID(new Steamworks.CSteamID(76561198000000001UL)) };
		byte[] data;
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			foreach (NetworkID id in ids)
			{
				id.GetBytes(builder);
			}
			data = builder.ToArray();
		}
		using (ByteReader reader = ByteReader.Get(data, 0))
		{
			foreach (NetworkID id in ids)
			{
				NetworkID parsed;
				Assert.Equal(id, new NetworkID(reader));
				Assert.True(NetworkID.TryParse(id.ToString(), out parsed));
				Assert.Equal(id, parsed);
			}
		}
		NetworkID none;
		Assert.False(NetworkID.TryParse("Invalid", out none));
		Assert.False(NetworkID.TryParse("player", out none));
	}

	[Fact]
	public void ChunkBlocksSurviveTheRegionFileForm()
	{
		Vector3Byte spot = new Vector3Byte(1, 2, 3);
		Chunk.ChunkData mixed = Chunk.ChunkData.Air.Set(spot, 7).Set(new Vector3Byte(15, 15, 15), 9);
		Assert.Equal(0, Chunk.ChunkData.Air[spot.Index]);

		Chunk.ChunkData back = Chunk.ChunkData.FromCompressedDisk(mixed.GetCompressedDisk());
		for (int i = 0; i < 4096; i++)
		{
			Assert.Equal(mixed[i], back[i]);
		}
		Assert.Equal(7, back[spot.Index]);

		ushort[] stone = new ushort[4096];
		for (int i = 0; i < stone.Length; i++)
		{
			stone[i] = 5;
		}
		Chunk.ChunkData uniform = Chunk.ChunkData.FromCompressedDisk(Chunk.ChunkData.FromArray(stone).GetCompressedDisk());
		Assert.Equal(5, uniform[0]);
		Assert.Equal(5, uniform[4095]);
	}
}
