/*
 * Represents a player's banner as a tracked block. Its safe radius is read per owner from the temp
 * value "welremex.bannersaferadius" and falls back to DefaultSafeRadius, which is 30.
 * MaxSpawnRadius is one value shared by every banner. InitializeFromJSON restores the owner and
 * casts the whole node into the position.
 */
using BlockTypes;
using BlockTypes.Builtin;
using Welremex;
using Welremex.JSON;
using static Players;

public class Banner : TrackedBlock
{
    public static int LoadedRadius = 256;

    public static int DefaultSafeRadius = 30;

    public static int DefaultMaxSpawnRadius = 200;

    public int SafeRadius => GetSafeRadius(base.owner);

    public int MaxSpawnRadius => Banner.DefaultMaxSpawnRadius;

    public Banner(Vector3Int pos, Player player)
        : base(pos, player)
    {
    }

    public Banner()
    {
    }

    public override ITrackableBlock InitializeFromJSON(Player player, JSONNode node)
    {
        base.owner = player;
        base.position = (Vector3Int)node;
        return this;
    }

    public static int GetSafeRadius(Player player)
    {
        return player.GetTempValues(false).GetOrDefault("welremex.bannersaferadius", Banner.DefaultSafeRadius);
    }
}
