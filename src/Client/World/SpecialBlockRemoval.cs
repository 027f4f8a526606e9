using Vector3Int = Welremex.Vector3Int;

namespace Client.UI.Ingame
{
	/// <summary>
	/// The block the "SpecialBlockRemoval" popup asks about removing (ToolActionManager's OnSpecialBlockRemoval).
	/// </summary>
	public static class SpecialBlockRemoval
	{
		static Vector3Int position = Vector3Int.invalidPos;
		static ushort type;

		public static void SetBlock(Vector3Int blockPosition, ushort blockType)
		{
			position = blockPosition;
			type = blockType;
		}
	}
}
