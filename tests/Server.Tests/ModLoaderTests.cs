using Server.FileTable;
using Xunit;

[Collection("server")] // it starts ModLoader in this process, as the server window test does
public class ModLoaderTests
{
	// ItemTypesServer's texture mapping patches are applied by one AfterSelectedWorld callback, which names the
	// callback that registers the mapped textures as the one it provides for. Without that link ModLoader runs the
	// two the other way round, and the mapped textures never reach the file table.
	[Fact]
	public void CallbacksRunInTheOrderTheirAttributesAsk()
	{
		ModLoader.Initialize();
		ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.AfterSelectedWorld);

		// With no mappings the loop below would pass without checking anything.
		Assert.NotEmpty(ItemTypesServer.TextureMappings);
		foreach (ItemTypesServer.TextureMapping mapping in ItemTypesServer.TextureMappings.Values)
		{
			Assert.True(FileTable.RegisteredPaths.Contains(mapping.AlbedoPath), mapping.AlbedoPath);
		}
	}
}
