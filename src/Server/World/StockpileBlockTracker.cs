using Welremex;
using Welremex.JSON;

/// <summary>
/// The crates of each player, where their colonists bring and take the stockpile's items.
/// </summary>
[ModLoader.ModManager]
public static class StockpileBlockTracker
{
	public class Crate : TrackedBlock
	{
		public Crate()
		{
		}

		public Crate(Vector3Int position, Players.Player owner) : base(position, owner)
		{
		}

		public override ITrackableBlock InitializeFromJSON(Players.Player player, JSONNode node)
		{
			owner = player;
			position = (Vector3Int)node;
			return this;
		}
	}

	static BlockTracker<Crate> tracker;

	[ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.loadcrates")]
	[ModLoader.ModCallbackDependsOn("welremex.server.loadplayers")]
	static void Load()
	{
		tracker = new BlockTracker<Crate>("crate");
	}

	[ModLoader.ModCallback(ModLoader.EModCallbackType.OnQuit, "welremex.server.savecrates")]
	[ModLoader.ModCallback(ModLoader.EModCallbackType.OnAutoSaveWorld, "welremex.server.autosavecrates")]
	static void Save()
	{
		if (tracker != null)
		{
			tracker.Save();
		}
	}

	public static void Add(Vector3Int position, ushort type, Players.Player player)
	{
		tracker.Add(new Crate(position, player));
	}

	public static void Remove(Vector3Int position, ushort type, Players.Player player)
	{
		tracker.Remove(position);
	}

	/// <summary>
	/// The owner's crate nearest to the position, or null if they have none.
	/// </summary>
	public static Crate GetClosest(NetworkID owner, Vector3Int position)
	{
		return tracker.GetByOwnerWhereMinimum(owner, crate => (crate.KeyLocation - position).SqrMagnitudeFloat);
	}
}
