/*
 * Tree kinds, where None (no tree) is a separate value from Invalid.
 */
namespace Server.TerrainGeneration
{
    public enum ETreeType
    {
        /// <summary>
        /// Invalid is value 0, so an unset ETreeType defaults to it.
        /// </summary>
        Invalid,
        None,
        Temperate,
        Taiga,
        Savanna,
        Jungle
    }
}
