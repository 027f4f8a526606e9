using Welremex;
using Welremex.JSON;

/// <summary>
/// A block of a player kept in a BlockTracker: its position and owner. By default its JSON is its position.
/// </summary>
public abstract class TrackedBlock : ITrackableBlock
{
	protected Vector3Int position;
	protected Players.Player owner;
	protected bool isValid = true;

	protected TrackedBlock()
	{
	}

	protected TrackedBlock(Vector3Int position, Players.Player owner)
	{
		this.position = position;
		this.owner = owner;
	}

	public Vector3Int KeyLocation { get { return position; } }

	public Players.Player Owner { get { return owner; } }

	/// <summary>
	/// False once removed from its tracker.
	/// </summary>
	public bool IsValid { get { return isValid; } }

	public virtual void OnRemove()
	{
		isValid = false;
	}

	public abstract ITrackableBlock InitializeFromJSON(Players.Player player, JSONNode node);

	public virtual JSONNode GetJSON()
	{
		return isValid ? (JSONNode)position : null;
	}
}
