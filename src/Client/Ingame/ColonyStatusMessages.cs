using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using General.Networking;
using Welremex;

namespace ColonySurvival.Client.UI.Ingame
{
	/// <summary>
	/// The client's ends of the colony's counts and the player's health, as the server sends them (Colony.SendColonistCount,
	/// SendLaborerCount, SendFoodUsage, BedBlockTracker.SendCount, Player.SendHealthPacket). The counts keep the last
	/// value received and show on the first person interface (FirstPersonData) when it is up.
	/// </summary>
	public static class ColonyStatusMessages
	{
		public static int FollowerCount { get; private set; }

		public static int LaborerCount { get; private set; }

		public static int BedCount { get; private set; }

		public static float FoodUse { get; private set; }

		public static bool IsInSiegeMode { get; private set; }

		static bool IsInterfaceUp
		{
			get
			{
				return ManagementObject.GetInventoryBar() != null;
			}
		}

		/// <summary>
		/// Asks the server for the colony's counts (NetworkWrapper answers each request), as the interface comes up.
		/// </summary>
		public static void RequestServer()
		{
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				foreach (ServerMessageType type in new[] { ServerMessageType.RequestBedCount, ServerMessageType.RequestLaborerCount, ServerMessageType.RequestColonistCount, ServerMessageType.RequestFoodUsage })
				{
					builder.Reset();
					builder.Write(type);
					ClientWrapper.Send(builder.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
				}
			}
		}

		/// <summary>
		/// ClientMessageType.FollowerCount: the colonists (variable int).
		/// </summary>
		public static void ReceiveFollowerCount(ByteReader data)
		{
			FollowerCount = data.ReadVariableInt();
			if (IsInterfaceUp)
			{
				FirstPersonData.SetColonistCount(FollowerCount);
			}
		}

		/// <summary>
		/// ClientMessageType.LaborerCount: the colonists without a job, less the open jobs (variable int, may be negative).
		/// </summary>
		public static void ReceiveLaborerCount(ByteReader data)
		{
			LaborerCount = data.ReadVariableInt();
			if (IsInterfaceUp)
			{
				FirstPersonData.SetLaborerCount(LaborerCount);
			}
		}

		/// <summary>
		/// ClientMessageType.BedCount (raw 20): the beds (variable int).
		/// </summary>
		public static void ReceiveBedCount(ByteReader data)
		{
			BedCount = data.ReadVariableInt();
			if (IsInterfaceUp)
			{
				FirstPersonData.SetBedCount(BedCount);
			}
		}

		/// <summary>
		/// ClientMessageType.FoodUse: the food used per day (float), whether the colony is in siege mode (bool).
		/// </summary>
		public static void ReceiveFoodUse(ByteReader data)
		{
			FoodUse = data.ReadF32();
			IsInSiegeMode = data.ReadBool();
			if (IsInterfaceUp)
			{
				FirstPersonData.SetFoodUsage(FoodUse, IsInSiegeMode);
			}
		}

		/// <summary>
		/// ClientMessageType.SetHealth: the player's health and maximum health (floats); the player's body takes them (and
		/// dies at 0), the health bar shows them. Before the body is there (the server sends it with the world), the bar only.
		/// </summary>
		public static void ReceiveHealth(ByteReader data)
		{
			float health = data.ReadF32();
			float healthMax = data.ReadF32();
			if (PlayerBody.Exists)
			{
				PlayerBody.SetHealth(health, healthMax);
			}
			else
			{
				HealthBar.Health = health;
				HealthBar.HealthMax = healthMax;
			}
		}
	}
}
