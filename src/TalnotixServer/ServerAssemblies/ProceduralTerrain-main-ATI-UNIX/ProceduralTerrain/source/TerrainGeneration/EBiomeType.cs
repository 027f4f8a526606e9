/*
 * Names ten biome kinds for terrain generation; the last two, Ocean and Shore, relate to water.
 */
namespace Server.TerrainGeneration
{
    public enum EBiomeType
    {
        Snow,
        Tundra,
        Taiga,
        TemperateForest,
        Mediterranean,
        Desert,
        Savanna,
        RainForest,
        Ocean,
        Shore
    }
}
