using System.Collections.Generic;
using BlockTypes.Builtin;
using Shared;
using UnityEngine;
using Welremex;
using Vector3Int = Welremex.Vector3Int;

/// <summary>
/// Ray and box casts into the client's blocks (Data.World), in real positions; a block is hit as its whole cube or as
/// its type's box colliders, as the RayCastType asks. Blocks whose chunk is not loaded stop rays and boxes.
/// </summary>
public static class VoxelPhysics
{
	/// <summary>
	/// What a cast hits (flags); the named sets are what the tools and the player ask for.
	/// </summary>
	[System.Flags]
	public enum RayCastType : ushort
	{
		None = 0,
		/// <summary>Solid blocks, as whole cubes.</summary>
		Land = 1 << 0,
		/// <summary>Water, as whole cubes.</summary>
		Water = 1 << 1,
		/// <summary>Non-solid blocks one can select (beds, job blocks ...): their box colliders, else the whole cube.</summary>
		Job = 1 << 2,
		/// <summary>Crates, as for Job.</summary>
		Stockpile = 1 << 3,
		/// <summary>The NPC bodies: engine colliders on the cast's layer mask.</summary>
		NPCs = 1 << 4,
		/// <summary>What stops the player: solid blocks as whole cubes, the box colliders of types colliding with the player.</summary>
		PlayerCollisions = 1 << 5,
		/// <summary>Any block but air and water, as a whole cube: to line up on the block grid.</summary>
		Voxels = 1 << 6,

		/// <summary>The command tool pointing out an area's corner.</summary>
		HoverCollisions = Land | Water | Job | Stockpile,
		/// <summary>Every block one can point at, looking through water.</summary>
		AllTypesBehindWater = Land | Job | Stockpile,
		/// <summary>A click: every block one can point at (through water) and the NPCs.</summary>
		Complete = AllTypesBehindWater | NPCs,
		/// <summary>What the eye looks at (depth of field).</summary>
		FocusPoint = Land | Water | Job | Stockpile | NPCs,
	}

	const float EPSILON = 0.0001f;
	const int MAX_RAY_STEPS = 4096;

	static readonly BoundsPip UnitBox = new BoundsPip(new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f));

	[System.ThreadStatic]
	static List<BoundsPip> boxesBuffer;

	/// <summary>
	/// The boxes (relative to the block's center) that a block of the type shows to a cast of the given kind.
	/// </summary>
	static void GetBoxes(ushort type, RayCastType castType, List<BoundsPip> boxes)
	{
		boxes.Clear();
		if (type == 0)
		{
			return;
		}
		if (type == BuiltinBlocks.Water)
		{
			if ((castType & RayCastType.Water) != 0)
			{
				boxes.Add(UnitBox);
			}
			return;
		}
		if ((castType & RayCastType.Voxels) != 0)
		{
			boxes.Add(UnitBox);
			return;
		}
		bool solid = ItemTypes.Solids[type];
		if (solid && (castType & (RayCastType.Land | RayCastType.PlayerCollisions)) != 0)
		{
			boxes.Add(UnitBox);
			return;
		}
		ItemTypes.ItemType itemType;
		if (!ItemTypes.TryGetType(type, out itemType))
		{
			return;
		}
		bool wanted;
		if ((castType & RayCastType.PlayerCollisions) != 0 && itemType.CollidePlayer)
		{
			wanted = true;
		}
		else if ((castType & RayCastType.Stockpile) != 0 && type == BuiltinBlocks.Crate)
		{
			wanted = true;
		}
		else
		{
			wanted = (castType & RayCastType.Job) != 0 && !solid && itemType.CollideSelection;
		}
		if (!wanted)
		{
			return;
		}
		if (itemType.BoxColliders != null && itemType.BoxColliders.Count > 0)
		{
			boxes.AddRange(itemType.BoxColliders);
		}
		else
		{
			boxes.Add(UnitBox);
		}
	}

	/// <summary>
	/// Casts a ray from a real position; hits the nearest block (the side is the face of the block the ray came through)
	/// or, for RayCastType.NPCs, the nearest NPC collider on the layer mask. Boxes the ray starts in are looked through.
	/// </summary>
	public static bool RayCast(Vector3 start, Vector3 direction, float range, RayCastType type, int layerMask, out VoxelRayCastHit hit)
	{
		hit = default(VoxelRayCastHit);
		hit.voxelHit = Vector3Int.invalidPos;
		direction = direction.normalized;
		if (direction == Vector3.zero || Data.World == null)
		{
			return false;
		}

		bool hitBlock = RayCastBlocks(start, direction, range, type, ref hit);

		if ((type & RayCastType.NPCs) != 0 && layerMask != 0)
		{
			float npcRange = hitBlock ? hit.distanceToHit : range;
			RaycastHit npcHit;
			if (UnityEngine.Physics.Raycast(FloatingOrigin.RealToFake(start), direction, out npcHit, npcRange, layerMask)
				&& npcHit.collider != null)
			{
				int npcID;
				string name = npcHit.collider.gameObject.name;
				if (name != null && name.StartsWith("NPCID:") && int.TryParse(name.Substring(6), out npcID))
				{
					hit.rayHitType = RayHitType.NPC;
					hit.hitNPCID = npcID;
					hit.distanceToHit = npcHit.distance;
					hit.voxelHit = new Vector3Int(start + direction * npcHit.distance);
					hit.voxelSideHit = VoxelSide.None;
					return true;
				}
			}
		}
		return hitBlock;
	}

	static bool RayCastBlocks(Vector3 start, Vector3 direction, float range, RayCastType type, ref VoxelRayCastHit hit)
	{
		List<BoundsPip> boxes = boxesBuffer ?? (boxesBuffer = new List<BoundsPip>(4));
		World world = Data.World;

		Vector3Int voxel = new Vector3Int(start);
		int stepX = direction.x >= 0 ? 1 : -1;
		int stepY = direction.y >= 0 ? 1 : -1;
		int stepZ = direction.z >= 0 ? 1 : -1;
		float deltaX = direction.x != 0 ? 1f / Mathf.Abs(direction.x) : float.PositiveInfinity;
		float deltaY = direction.y != 0 ? 1f / Mathf.Abs(direction.y) : float.PositiveInfinity;
		float deltaZ = direction.z != 0 ? 1f / Mathf.Abs(direction.z) : float.PositiveInfinity;
		float nextX = direction.x != 0 ? (voxel.x + 0.5f * stepX - start.x) / direction.x : float.PositiveInfinity;
		float nextY = direction.y != 0 ? (voxel.y + 0.5f * stepY - start.y) / direction.y : float.PositiveInfinity;
		float nextZ = direction.z != 0 ? (voxel.z + 0.5f * stepZ - start.z) / direction.z : float.PositiveInfinity;

		for (int steps = 0; steps < MAX_RAY_STEPS; steps++)
		{
			ushort blockType;
			if (!world.TryGetTypeAt(voxel, out blockType))
			{
				return false; // not loaded: nothing to see beyond
			}
			GetBoxes(blockType, type, boxes);
			float nearest = float.PositiveInfinity;
			VoxelSide nearestSide = VoxelSide.None;
			BoundsPip nearestBox = default(BoundsPip);
			Vector3 voxelCenter = voxel.Vector;
			for (int i = 0; i < boxes.Count; i++)
			{
				BoundsPip box = boxes[i];
				box.Shift(voxelCenter);
				float entry;
				VoxelSide side;
				if (RayBox(start, direction, box, out entry, out side) && entry <= range && entry < nearest)
				{
					nearest = entry;
					nearestSide = side;
					nearestBox = box;
				}
			}
			if (nearest <= range)
			{
				hit.rayHitType = RayHitType.Block;
				hit.voxelHit = voxel;
				hit.voxelSideHit = nearestSide;
				hit.voxelBoundsHit = nearestBox;
				hit.distanceToHit = nearest;
				return true;
			}

			if (nextX < nextY && nextX < nextZ)
			{
				if (nextX > range)
				{
					return false;
				}
				voxel.x += stepX;
				nextX += deltaX;
			}
			else if (nextY < nextZ)
			{
				if (nextY > range)
				{
					return false;
				}
				voxel.y += stepY;
				nextY += deltaY;
			}
			else
			{
				if (nextZ > range)
				{
					return false;
				}
				voxel.z += stepZ;
				nextZ += deltaZ;
			}
		}
		return false;
	}

	/// <summary>
	/// Where a ray from outside a box enters it: the distance and the face entered. False for a box the ray starts in.
	/// </summary>
	static bool RayBox(Vector3 start, Vector3 direction, BoundsPip box, out float entry, out VoxelSide side)
	{
		entry = float.NegativeInfinity;
		float exit = float.PositiveInfinity;
		side = VoxelSide.None;
		for (int axis = 0; axis < 3; axis++)
		{
			float origin = start[axis];
			float dir = direction[axis];
			float min = box.Min[axis];
			float max = box.Max[axis];
			if (dir == 0)
			{
				if (origin < min || origin > max)
				{
					return false;
				}
				continue;
			}
			float t1 = (min - origin) / dir;
			float t2 = (max - origin) / dir;
			if (t1 > t2)
			{
				float swap = t1;
				t1 = t2;
				t2 = swap;
			}
			if (t1 > entry)
			{
				entry = t1;
				side = FaceEntered(axis, dir);
			}
			if (t2 < exit)
			{
				exit = t2;
			}
		}
		return entry >= 0 && entry <= exit;
	}

	static VoxelSide FaceEntered(int axis, float direction)
	{
		switch (axis)
		{
			case 0: return direction > 0 ? VoxelSide.xMin : VoxelSide.xMax;
			case 1: return direction > 0 ? VoxelSide.yMin : VoxelSide.yMax;
			default: return direction > 0 ? VoxelSide.zMin : VoxelSide.zMax;
		}
	}

	/// <summary>
	/// Sweeps a box (center and size, real position) along a direction up to a distance; hits the nearest block box it
	/// runs into (boxes it already overlaps are left alone, so it can move out of them). The sides are as PlayerBody's
	/// collisions read them: on x the face of the block that was hit (moving +x hits xMin), on y and z the side of the
	/// moving box that touched (moving down touches with yMin, moving +z with zMax); several at a corner.
	/// </summary>
	public static bool RayCastVoxel(Vector3 center, Vector3 size, Vector3 direction, float distance, RayCastType type, out VoxelRayCastHit hit)
	{
		hit = default(VoxelRayCastHit);
		hit.voxelHit = Vector3Int.invalidPos;
		World world = Data.World;
		if (world == null)
		{
			return false;
		}
		List<BoundsPip> boxes = boxesBuffer ?? (boxesBuffer = new List<BoundsPip>(4));
		Vector3 half = size * 0.5f;
		Vector3 travel = direction * distance;
		Vector3 sweptMin = Vector3.Min(center - half, center - half + travel);
		Vector3 sweptMax = Vector3.Max(center + half, center + half + travel);
		Vector3Int voxelMin = new Vector3Int(sweptMin);
		Vector3Int voxelMax = new Vector3Int(sweptMax);

		float nearest = float.PositiveInfinity;
		for (int x = voxelMin.x; x <= voxelMax.x; x++)
		{
			for (int y = voxelMin.y; y <= voxelMax.y; y++)
			{
				for (int z = voxelMin.z; z <= voxelMax.z; z++)
				{
					Vector3Int voxel = new Vector3Int(x, y, z);
					ushort blockType;
					if (world.TryGetTypeAt(voxel, out blockType))
					{
						GetBoxes(blockType, type, boxes);
					}
					else
					{
						boxes.Clear();
						boxes.Add(UnitBox); // not loaded: a wall
					}
					Vector3 voxelCenter = voxel.Vector;
					for (int i = 0; i < boxes.Count; i++)
					{
						BoundsPip box = boxes[i];
						box.Shift(voxelCenter);
						// the moving box against the block box: a point against the block box grown by the moving box
						BoundsPip grown = new BoundsPip(box.Min - half, box.Max + half);
						float entry;
						VoxelSide side;
						if (SweepBox(center, direction, grown, out entry, out side) && entry <= distance && entry < nearest)
						{
							nearest = entry;
							hit.rayHitType = RayHitType.Block;
							hit.voxelHit = voxel;
							hit.voxelSideHit = side;
							hit.voxelBoundsHit = box;
							hit.distanceToHit = entry;
						}
					}
				}
			}
		}
		return nearest <= distance;
	}

	static bool SweepBox(Vector3 start, Vector3 direction, BoundsPip box, out float entry, out VoxelSide sides)
	{
		entry = float.NegativeInfinity;
		float exit = float.PositiveInfinity;
		sides = VoxelSide.None;
		float entryX = float.NegativeInfinity, entryY = float.NegativeInfinity, entryZ = float.NegativeInfinity;
		for (int axis = 0; axis < 3; axis++)
		{
			float origin = start[axis];
			float dir = direction[axis];
			float min = box.Min[axis];
			float max = box.Max[axis];
			if (dir == 0)
			{
				// not moving along this axis: only touches if already strictly between the faces
				if (origin <= min || origin >= max)
				{
					return false;
				}
				continue;
			}
			float t1 = (min - origin) / dir;
			float t2 = (max - origin) / dir;
			if (t1 > t2)
			{
				float swap = t1;
				t1 = t2;
				t2 = swap;
			}
			switch (axis)
			{
				case 0: entryX = t1; break;
				case 1: entryY = t1; break;
				default: entryZ = t1; break;
			}
			entry = Mathf.Max(entry, t1);
			exit = Mathf.Min(exit, t2);
		}
		if (entry < 0 || entry >= exit)
		{
			return false; // behind, overlapping already, or passing by
		}
		if (entryX >= entry - EPSILON)
		{
			sides |= direction.x > 0 ? VoxelSide.xMin : VoxelSide.xMax;
		}
		if (entryY >= entry - EPSILON)
		{
			sides |= direction.y > 0 ? VoxelSide.yMax : VoxelSide.yMin;
		}
		if (entryZ >= entry - EPSILON)
		{
			sides |= direction.z > 0 ? VoxelSide.zMax : VoxelSide.zMin;
		}
		return true;
	}
}
