namespace Client.NPCs
{
	/// <summary>
	/// The settings of an npc type as the server sends them (NPCTypes): NPCTypeNormalSettings for colonists,
	/// NPCTypeMonsterSettings for monsters; NPCType.NPCTypes holds them by type.
	/// </summary>
	public interface INPCTypeSettings
	{
	}
}
