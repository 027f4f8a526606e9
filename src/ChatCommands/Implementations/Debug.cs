/*
 * Runs developer "/debug" subcommands once the caller holds the "debug" permission. "research1"
 * adds 100000 progress to the caller's active research, and "researchall" completes research
 * through the caller's science manager. An unknown subcommand changes nothing, and the command
 * always reports itself as handled.
 */
using ChatCommands;
using Math = Welremex.Math;
using Welremex;
using Welremex.Chatting;
using Welremex.JSON;
using Server.Monsters;
using UnityEngine;
using System;
using Welremex.Threading;
using Server.TerrainGeneration;
using Server.Science;

namespace ChatCommands.Implementations
{
	public class Debug : IChatCommand
	{
		public bool IsCommand (string chatItem)
		{
			return chatItem.StartsWith ("/debug");
		}

		public bool TryDoCommand (Players.Player player, string chatItem)
		{
  
			if (!global::Permissions.PermissionsManager.CheckAndWarnPermission (player, "debug")) {
				return true;
			}

			string[] splits = CommandManager.SplitCommand (chatItem);

			// With no subcommand only a hint is sent.
			if (splits.Length < 2) {
				Chat.Send (player, "/debug needs and argument to work");
				return true;
			}

			// Subcommand names are matched exactly and case-sensitively, so "/debug Research1"
			// falls through with no message.
			switch (splits [1]) {
			case "research1":
				ScienceManager.GetPlayerManager (player).AddActiveResearchProgress (100000);
				break;

			case "researchall":
				ScienceManager.GetPlayerManager (player).CompleteResearch ();
				break;
			}

			return true;
		}

		private void TeleportUser (Players.Player player)
		{
			if (!player.ShouldSendData) {
				return;
			}
                
			Welremex.Vector3Int voxel = player.VoxelPosition;
			float randomX = voxel.x + Welremex.Random.NextFloat (-768f, 768f);
			float randomZ = voxel.z + Welremex.Random.NextFloat (-768f, 768f);
			if (randomX < -3000f || randomX > 3000f || randomZ < -15000f || randomZ > 15000f) {
				randomX = 0;
				randomZ = 0;
			}
			float safeInitialY = TerrainGenerator.UsedGenerator.GetHeight (randomX, randomZ) + 40f;
			Teleport.TeleportTo (player, new Vector3 (randomX, safeInitialY, randomZ));

			ThreadManager.InvokeOnMainThread (delegate {
				TeleportUser (player);
			}, Welremex.Random.NextDouble (0.2, 2));
		}
	}
}
