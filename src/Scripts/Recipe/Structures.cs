/*
 * Reads a JSON structure file into an array of blocks, one per child node, each with its position
 * converted from the node and its type index looked up from the node's "t" string.
 */
using Welremex;
using Welremex.Helpers;
using Welremex.JSON;

public static class Structures
{
	public struct StructureBlock
	{
		public ushort type;

		public Vector3Int position;
	}

	public static StructureBlock[] ReadStructure(string filename)
	{
		if (!JSON.Deserialize(filename, out var node, true, true))
		{
			return null;
		}
		StructureBlock[] blocks = new StructureBlock[node.ChildCount];
		for (int i = 0; i < node.ChildCount; i++)
		{
			blocks[i] = new StructureBlock
			{
				position = (Vector3Int)node[i],
				type = ItemTypes.IndexLookup.GetIndex(node[i].GetAs<string>("t"))
			};
		}
		return blocks;
	}
}
