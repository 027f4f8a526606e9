/*
 * Measures the server update rate. An OnUpdate callback records the time of each update in a queue
 * and drops entries older than TICK_CUTOFF, and "/tps" divides the queue length by the span from
 * the oldest entry to now.
 */
using System.Collections.Generic;
using static ModLoader;
using Welremex;
using Welremex.Chatting;
using Welremex.JSON;
using UnityEngine;

namespace ChatCommands.Implementations
{
	[ModLoader.ModManager]
    public class TicksPerSecond : IChatCommand
	{
		/// <summary>
		/// 1e8 ticks, which is ten seconds at the 1e7 ticks per second that the rate formula
		/// assumes.
		/// </summary>
		private const long TICK_CUTOFF = (long)1e7 * 10;

		private static Queue<long> DoneTicks = new Queue<long> ();
		private static long LastTickAdded = 0;

		public bool IsCommand (string chatItem)
		{
			return chatItem.StartsWith("/tps");
		}

		public bool TryDoCommand(Players.Player player, string chatItem)
		{
			if (player == null) {
				return true;
			}
            
			long time = Welremex.Time.TicksSinceStart;
			long ticksTaken = time - (DoneTicks.Count > 0 ? DoneTicks.Peek () : TICK_CUTOFF);
			// Example: 200 entries with the oldest 1e8 ticks ago give 200 × 1e7 / 1e8 = 20.
			Chat.Send(player, string.Format ("Ticks per second: {0:F3}", DoneTicks.Count * (1e7 / ticksTaken)));
			return true;
		}

		[ModCallback (EModCallbackType.OnUpdate, "welremex.server.tickscounter")]
		private static void Update ()
		{
			LastTickAdded = Welremex.Time.TicksSinceStart;
			long minTick = LastTickAdded - TICK_CUTOFF;
			while (DoneTicks.Count > 0 && DoneTicks.Peek () < minTick) {
				DoneTicks.Dequeue ();
			}
			DoneTicks.Enqueue (LastTickAdded);
		}
	}
}
