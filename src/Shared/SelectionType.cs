/// <summary>
/// What a player's area selection asks of the server; it goes on the wire as a ushort.
/// </summary>
public enum SelectionType : ushort
{
	MakeArea,
	MakeAreaWithSubArgument,
	AreaDeletion
}
