/*
 * Contract for an owned block tracked at a key location that is rebuilt from JSON and saved back
 * to JSON.
 */
using Welremex;
using Welremex.JSON;
using Player = Players.Player;

public interface ITrackableBlock
{
	Vector3Int KeyLocation { get; }
	Player Owner { get; }
	void OnRemove();
	ITrackableBlock InitializeFromJSON(Player player, Welremex.JSON.JSONNode node);
	Welremex.JSON.JSONNode GetJSON();
}
