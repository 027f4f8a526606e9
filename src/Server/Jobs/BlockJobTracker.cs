using System.Collections.Generic;
using Welremex;

namespace Server.Jobs
{
	/// <summary>
	/// The job blocks of the players: each block with crafting limits (RecipeStorage.BlockNameToLimitTypeMapping) gets a
	/// CraftingJob, each science lab a ScientistJob, when placed; removing the block ends its job. Saved with the world
	/// (craftingjobs.json, scientistjobs.json) and loaded after the colonists, who take their jobs back.
	/// </summary>
	[ModLoader.ModManager]
	public static class BlockJobTracker
	{
		static BlockTracker<CraftingJob> craftingJobs;
		static BlockTracker<ScientistJob> scientistJobs;

		[ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.loadblockjobs")]
		[ModLoader.ModCallbackDependsOn("welremex.server.loadnpcs")]
		[ModLoader.ModCallbackDependsOn("welremex.server.recipenpcload")]
		static void Load()
		{
			foreach (KeyValuePair<string, string> mapping in RecipeStorage.BlockNameToLimitTypeMapping)
			{
				string limitType = mapping.Value;
				ItemTypesServer.RegisterOnAdd(mapping.Key, (position, type, player) => Add(craftingJobs, new CraftingJob(position, player, limitType)));
				ItemTypesServer.RegisterOnRemove(mapping.Key, (position, type, player) => craftingJobs.Remove(position));
			}
			ItemTypesServer.RegisterOnAdd("sciencelab", (position, type, player) => Add(scientistJobs, new ScientistJob(position, player)));
			ItemTypesServer.RegisterOnRemove("sciencelab", (position, type, player) => scientistJobs.Remove(position));

			craftingJobs = new BlockTracker<CraftingJob>("craftingjobs");
			scientistJobs = new BlockTracker<ScientistJob>("scientistjobs");
			Start(craftingJobs);
			Start(scientistJobs);
		}

		[ModLoader.ModCallback(ModLoader.EModCallbackType.OnQuit, "welremex.server.saveblockjobs")]
		[ModLoader.ModCallback(ModLoader.EModCallbackType.OnAutoSaveWorld, "welremex.server.autosaveblockjobs")]
		static void Save()
		{
			if (craftingJobs != null)
			{
				craftingJobs.Save();
				scientistJobs.Save();
			}
		}

		static void Add<T>(BlockTracker<T> tracker, T job) where T : BlockJob, new()
		{
			if (job.Owner == null)
			{
				return;
			}
			tracker.Add(job);
			job.Start();
		}

		static void Start<T>(BlockTracker<T> tracker) where T : BlockJob, new()
		{
			Welremex.Collections.SortedList<Vector3Int, T> jobs = tracker.BorrowedListByPosition;
			for (int i = 0; i < jobs.Count; i++)
			{
				jobs.GetValueAtIndex(i).Start();
			}
		}
	}
}
