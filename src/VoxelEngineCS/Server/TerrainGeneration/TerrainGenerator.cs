/*
 * Hands each late-connecting player to UsedGenerator to start sending biome data, so UsedGenerator
 * must be set before players connect.
 */
namespace Server.TerrainGeneration
{
    [ModLoader.ModManager]
    public static class TerrainGenerator
    {
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnPlayerConnectedLate, "welremex.server.terraingenerator.startsendingbiomedata")]
        static void StartSendingBiomeData(Players.Player player) {
            UsedGenerator.StartSendingBiomeData(player);
        }

        public static ITerrainGenerator UsedGenerator;
    }
}
