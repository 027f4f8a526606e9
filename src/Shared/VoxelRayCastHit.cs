using Welremex;

namespace Shared
{
	/// <summary>
	/// The result of a ray cast into the voxels and npcs: the block (and its side and collider box) or the npc hit.
	/// </summary>
	public struct VoxelRayCastHit
	{
		public RayHitType rayHitType;
		public Vector3Int voxelHit;
		public VoxelSide voxelSideHit;
		public BoundsPip voxelBoundsHit;
		public float distanceToHit;
		public int hitNPCID;

		/// <summary>
		/// The voxel against the side hit, where a block would be built.
		/// </summary>
		public Vector3Int VoxelBuild
		{
			get
			{
				switch (voxelSideHit)
				{
					case VoxelSide.xMin: return voxelHit.Add(-1, 0, 0);
					case VoxelSide.xMax: return voxelHit.Add(1, 0, 0);
					case VoxelSide.yMin: return voxelHit.Add(0, -1, 0);
					case VoxelSide.yMax: return voxelHit.Add(0, 1, 0);
					case VoxelSide.zMin: return voxelHit.Add(0, 0, -1);
					case VoxelSide.zMax: return voxelHit.Add(0, 0, 1);
					default: return voxelHit;
				}
			}
		}
	}
}
