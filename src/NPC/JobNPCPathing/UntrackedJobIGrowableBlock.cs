/*
 * Defines the contracts for blocks that grow over time. A definition holds its growth stages in
 * order, creates block instances, and is called through start, save and finish phases for saving
 * and loading. It also advances a block to the current time in hours. Each block stores its
 * growth, its current stage index and the hour of its last update.
 */
using NPC;
using Welremex;

namespace Server.GrowableBlocks
{
	public interface IGrowableBlockDefinition
	{
		System.Collections.Generic.IList<IGrowableStage> GrowableStages { get; }

		IGrowableBlock MakeGrowableBlock(Vector3Int position, ushort type, Players.Player player);

		void PrepareSaving(IGrowableBlock block);
		void SaveBlock(IGrowableBlock block);
		void FinishSaving();

		void StartLoading();
		void FinishLoading();

		/// <summary>
		/// The out value gives the hour at which this block should next be updated, on the same
		/// clock as timeNowHours.
		/// </summary>
		bool UpdateBlock(IGrowableBlock block, double timeNowHours, out double nextUpdateHours);
	}

	public interface IGrowableBlock
	{
		IGrowableBlockDefinition Definition { get; }
		Vector3Int Position { get; }

		float Growth { get; set; }
		byte CurrentStageIndex { get; set; }
		double LastUpdateHours { get; set; }

		bool IsValid { get; }

		void OnStopTracking();

		void SetInvalid();

		global::Welremex.JSON.JSONNode GetJSON();
	}

	public interface IGrowableStage
	{
		string BlockType { get; }
		ushort BlockTypeIndex { get; }

		float GrowthTime { get; }
	}
}
