/*
 * Round-trips one item type through the item type tables. It registers the type, writes the
 * name-to-index mapping and the types into two compressed buffers, and resets the tables. It then
 * reads the mapping and the types back and checks each field.
 */
using System.Collections.Generic;
using BlockTypes.Builtin;
using UnityEngine;
using Welremex;
using Xunit;

public class ItemTypesTests
{
	// Builds the two packages as ItemTypesServer does (MakeItemTypesMappingPackage, MakeItemTypesPackage)
	// and reads them as the client does, past the message type.
	[Fact]
	public void TypesTheServerWritesReadBackOnTheClient()
	{
		ItemTypes.Reset();
		ushort planks = ItemTypes.IndexLookup.GetOrGenerate("planks");
		// The second generated index serves as the drop's item type, and the last assertion checks
		// it against BuiltinBlocks.Bed.
		ushort bed = ItemTypes.IndexLookup.GetOrGenerate("bed");
		ItemTypes.ItemType sent = new ItemTypes.ItemType
		{
			ItemIndex = planks,
			Name = "planks",
			MaxStackSize = 300,
			NutritionalValue = 0.5f,
			DestructionTime = 400,
			Icon = "gamedata/textures/icons/planks.png",
			Categories = new List<string> { "essential" },
			Color = new Color32(10, 20, 30, 40),
			OnRemoveItems = new List<ItemTypes.ItemTypeDrops> { new ItemTypes.ItemTypeDrops(bed, 2, 0.5) },
			BoxColliders = new List<BoundsPip> { new BoundsPip(new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 1f, 0.5f)) },
		};
		// IsSolid is checked after reading both on the type and in the Solids table.
		sent.IsSolid = true;
		sent.IsPlaceable = true;
		ItemTypes.RegisterType(sent);

		byte[] mapping, types;
		using (ByteBuilder tmp = ByteBuilder.Get())
		using (ByteBuilder tmp2 = ByteBuilder.Get())
		{
			tmp2.Write(ItemTypes.IndexLookup.ToJSON());
			tmp.WriteCompressed(tmp2);
			mapping = tmp.ToArray();
		}
		using (ByteBuilder tmp = ByteBuilder.Get())
		using (ByteBuilder tmp2 = ByteBuilder.Get())
		{
			ItemTypes.GetBytes(tmp2);
			tmp.WriteCompressed(tmp2);
			types = tmp.ToArray();
		}

		ItemTypes.Reset();
		using (ByteReader reader = ByteReader.Get(mapping, 0))
		{
			ItemTypes.ReadTypesMapping(reader);
		}
		using (ByteReader reader = ByteReader.Get(types, 0))
		{
			ItemTypes.ReadTypes(reader);
		}

		// The index is looked up by name again, so it comes from the mapping read back and not
		// from planks.
		ItemTypes.ItemType read = ItemTypes.GetType(ItemTypes.IndexLookup.GetIndex("planks"));
		Assert.Equal("planks", read.Name);
		Assert.Equal(300, read.MaxStackSize);
		Assert.Equal(0.5f, read.NutritionalValue);
		Assert.Equal(400, read.DestructionTime);
		Assert.True(read.IsSolid && read.IsPlaceable && !read.IsRotatable);
		Assert.True(ItemTypes.Solids[read.ItemIndex]);
		Assert.Equal("gamedata/textures/icons/planks.png", read.Icon);
		// Mesh is never set on the sent type, so it reads back null.
		Assert.Null(read.Mesh);
		// The category is sent as "essential" and asked for as "Essential", so the check passes
		// across that difference in case.
		Assert.True(read.HasCategory("Essential"));
		Assert.Equal(new Color32(10, 20, 30, 40), read.Color);
		Assert.Equal(bed, read.OnRemoveItems[0].item.Type);
		Assert.Equal(2, read.OnRemoveItems[0].item.Amount);
		Assert.Equal(0.5, read.OnRemoveItems[0].chance);
		Assert.Equal(1f, read.BoxColliders[0].Max.y);
		Assert.Equal(bed, BuiltinBlocks.Bed);
	}
}
