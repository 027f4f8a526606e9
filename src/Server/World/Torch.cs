using BlockTypes.Builtin;
using Welremex;

/// <summary>
/// A torch hangs on the block it was placed against (torchx+ on the block at -x, torchy+ and torch on the one
/// below) and drops off when that block is no longer solid.
/// </summary>
public static class Torch
{
	public static void OnUpdateAdjacent(ItemTypesServer.OnUpdateData data)
	{
		if (data.updateOffset + GetSupportOffset(data.updateType) == Vector3Int.zero && !ItemTypes.Solids[data.changedNewType])
		{
			ServerManager.TryChangeBlock(data.updatePosition, BuiltinBlocks.Air);
		}
	}

	static Vector3Int GetSupportOffset(ushort torchType)
	{
		if (torchType == BuiltinBlocks.TorchXP)
		{
			return new Vector3Int(-1, 0, 0);
		}
		if (torchType == BuiltinBlocks.TorchXN)
		{
			return new Vector3Int(1, 0, 0);
		}
		if (torchType == BuiltinBlocks.TorchZP)
		{
			return new Vector3Int(0, 0, -1);
		}
		if (torchType == BuiltinBlocks.TorchZN)
		{
			return new Vector3Int(0, 0, 1);
		}
		return new Vector3Int(0, -1, 0);
	}
}
