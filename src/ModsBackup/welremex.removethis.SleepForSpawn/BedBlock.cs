/*
 * Represents the head block of a bed, storing its item type and whether it is in use. GetSleepData
 * turns the head position into a lying pose based on which way the bed faces. GetJSON saves
 * position, type name and the used flag, but InitializeFromJSON reads back only position and type,
 * so a loaded bed starts unused.
 */
using BlockTypes.Builtin;
using Welremex;
using Welremex.JSON;
using static Players;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

public class BedBlock : TrackedBlock
{
	private ushort type;
	private bool isUsed;

	public bool IsUsed => isUsed;

	public override ITrackableBlock InitializeFromJSON(Player player, JSONNode node)
	{
		position = (Vector3Int)node["position"];
		type = ItemTypes.IndexLookup.GetIndex(node.GetAs<string>("type"));
		owner = player;
		return this;
	}

	public BedBlock(Vector3Int position, Player player, ushort type)
		: base(position, player)
	{
		this.type = type;
	}

	public BedBlock()
	{
	}

	public void GetSleepData(ref Vector3 position, out Quaternion rot)
	{
		// Lowers the pose by 0.4, then moves it 0.55 toward the bed's end block. For example, a
		// BedXP head at x = 10 gives x = 10.55.
		position.y -= 0.4f;
		if (type == BuiltinBlocks.BedXP)
		{
			rot = Quaternion.LookRotation(Vector3.up, Vector3.left);
			position.x += 0.55f;
		}
		else if (type == BuiltinBlocks.BedXN)
		{
			rot = Quaternion.LookRotation(Vector3.up, Vector3.right);
			position.x -= 0.55f;
		}
		else if (type == BuiltinBlocks.BedZP)
		{
			rot = Quaternion.LookRotation(Vector3.up, Vector3.back);
			position.z += 0.55f;
		}
		else if (type == BuiltinBlocks.BedZN)
		{
			rot = Quaternion.LookRotation(Vector3.up, Vector3.forward);
			position.z -= 0.55f;
		}
		else
		{
			// Any other type keeps the position offset on x and z unchanged and stands upright
			// facing forward.
			rot = Quaternion.LookRotation(Vector3.forward, Vector3.up);
		}
	}

	public void SetUnUsed()
	{
		// A repeated call is logged but the flag is still set.
		if (!isUsed)
		{
			Welremex.Log.WriteError("Bed already unused");
		}
		isUsed = false;
	}

	public void SetUsed()
	{
		if (isUsed)
		{
			Welremex.Log.WriteError("Bed already used");
		}
		isUsed = true;
	}

	public override JSONNode GetJSON()
	{
		// Invalid beds produce null instead of a node.
		if (isValid)
		{
			return new JSONNode(NodeType.Object).SetAs("position", (JSONNode)position).SetAs("type", ItemTypes.IndexLookup.GetName(type))
				.SetAs("used", isUsed);
		}
		return null;
	}

	public override void OnRemove()
	{
		// The type is reset to 0 before the base removal runs.
		type = 0;
		base.OnRemove();
	}
}
