/*
 * Terrain generator contract: sample heights at double-precision x/z, choose a player's spawn
 * point, queue chunks by integer position, and stream biome data to a player.
 */
using UnityEngine;
using Welremex;
using static Players;

namespace Server.TerrainGeneration
{
    public interface ITerrainGenerator
    {
        int QueueSize { get; }

        float GetHeight(double x, double z);
        void StartSendingBiomeData(Player player);
        UnityEngine.Vector3 GetSpawnLocation(Player player);
        void QueueChunk(Welremex.Vector3Int chunkPosition);
    }
}
