/*
 * Defines the contracts for area jobs and their definitions. An area job covers the box between a
 * minimum and a maximum corner and has an owner and possibly an NPC. A definition creates jobs
 * either from corners or from saved JSON. It is called through start, save and finish phases for
 * loading and saving, and it reacts when an NPC arrives at one of its jobs.
 */
using Welremex;
using NPC;
using Welremex.JSON;

public interface IAreaJob
{
	Vector3Int Minimum { get; }
	Vector3Int Maximum { get; }

	NPCBase NPC { get; }
	Players.Player Owner { get; }
	void OnRemove ();
	void SaveAreaJob();

	Shared.EAreaMeshType AreaTypeMesh { get; }
	Shared.EAreaType AreaType { get; }
	bool IsValid { get; }
}

public interface IAreaJobDefinition
{
	string Identifier { get; }
	Server.NPCs.NPCType UsedNPCType { get; }
	IAreaJob CreateAreaJob(Players.Player owner, Vector3Int min, Vector3Int max, int npcID = 0);
	IAreaJob CreateAreaJob(Players.Player owner, JSONNode node);

	void SaveJob(Players.Player owner, JSONNode node);
	void FinishSaving();
	void StartLoading();
	void FinishLoading();
	void OnRemove(IAreaJob job);

	void CalculateSubPosition(IAreaJob job, ref Vector3Int positionSub);
	/// <summary>
	/// positionSub, state and shouldDumpInventory are passed by ref, so the definition changes the
	/// NPC's target spot, its state and the dumping decision in place.
	/// </summary>
	void OnNPCAtJob(IAreaJob job, ref Vector3Int positionSub, ref global::NPC.NPCBase.NPCState state, ref bool shouldDumpInventory);

	Shared.EAreaType AreaType { get; }
}

/// <summary>
/// The IAreaJobSubArguments is a helper interface in order to be able to send custom arguments.
/// </summary>
public interface IAreaJobSubArguments
{
	void SetArgument(JSONNode args);
}
