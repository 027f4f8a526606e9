/// <summary>
/// Sides of a voxel, as flags: the side a ray or a moving box hit.
/// </summary>
[System.Flags]
public enum VoxelSide : byte
{
	None = 0,
	xMin = 1,
	xMax = 2,
	yMin = 4,
	yMax = 8,
	zMin = 16,
	zMax = 32
}
