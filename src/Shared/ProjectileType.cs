/// <summary>
/// The projectile a player fired, which sets the damage of its hit; it goes on the wire as a byte.
/// </summary>
public enum ProjectileType : byte
{
	Sling,
	Arrow,
	Crossbow,
	Matchlock
}
