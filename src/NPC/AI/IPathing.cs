/*
 * Contract for a path search between two voxel positions that hands back the path and reports its
 * outcome as an EPathFindingResult.
 */
using Welremex;

namespace Server.AI
{
	public interface IPathFinder
	{
		EPathFindingResult TryFindPath(Vector3Int start, Vector3Int goal, out Path path, int maxRange = 2000000000);
	}
}
