using System;
using General.Networking;
using General.Settings;
using Welremex;

/// <summary>
/// The server's clock: the world's date and time (WorldSettings.Time, saved with the world), moving on with the
/// frames at SecondsPerHour real seconds a game hour. Day lasts from SunRise till SunSet; monsters come at night.
/// </summary>
[ModLoader.ModManager]
public static class TimeCycle
{
	public static Variables variables = new Variables();

	static DateTime time;
	static double lastUpdateSeconds = -1.0;

	/// <summary>
	/// Game hours since the world's start (variables.StartDate); only grows.
	/// </summary>
	public static double TotalTime { get { return (time - variables.StartDate).TotalHours; } }

	/// <summary>
	/// The time of day in hours, 0 to 24.
	/// </summary>
	public static float Hours { get { return (float)time.TimeOfDay.TotalHours; } }

	public static bool IsDay
	{
		get
		{
			float hours = Hours;
			return hours >= variables.SunRise && hours < variables.SunSet;
		}
	}

	public static bool ShouldSpawnMonsters { get { return !IsDay; } }

	/// <summary>
	/// Real seconds till sunrise; 0 by day.
	/// </summary>
	public static float NightLengthLeftInRealSeconds
	{
		get
		{
			if (IsDay)
			{
				return 0f;
			}
			float hoursLeft = variables.SunRise - Hours;
			if (hoursLeft < 0f)
			{
				hoursLeft += 24f;
			}
			return hoursLeft * variables.SecondsPerHour;
		}
	}

	/// <summary>
	/// Moves the clock on by the game hours given.
	/// </summary>
	public static void AddTime(float hours)
	{
		time = time.AddHours(hours);
		Store();
	}

	/// <summary>
	/// Answers a client's heartbeat: its own time back (for the round trip), the time of day in ticks, the real
	/// seconds a game hour, and whether the player may fly.
	/// </summary>
	public static void SendHeartBeat(Players.Player player, double clientTime)
	{
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.Write(ClientMessageType.HeartBeat);
			builder.Write(clientTime);
			builder.Write(time.TimeOfDay.Ticks);
			builder.Write(variables.SecondsPerHour);
			builder.Write(player.GetTempValues().GetOrDefault("welremex.setflight", false));
			NetworkWrapper.Send(builder.ToArray(), player, NetworkMessageReliability.UnreliableNoDelay);
		}
	}

	[ModLoader.ModCallback(ModLoader.EModCallbackType.AfterSelectedWorld, "welremex.server.timecycle.load")]
	static void Load()
	{
		time = ServerManager.WorldSettings.Time;
		if (time < variables.StartDate)
		{
			time = variables.StartDate;
		}
	}

	[ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdate, "welremex.server.timecycle.update")]
	static void Update()
	{
		double now = Time.SecondsSinceStartDoubleThisFrame;
		if (lastUpdateSeconds >= 0.0)
		{
			time = time.AddHours((now - lastUpdateSeconds) / variables.SecondsPerHour);
			Store();
		}
		lastUpdateSeconds = now;
	}

	static void Store()
	{
		if (ServerManager.WorldSettings != null)
		{
			ServerManager.WorldSettings.Time = time;
		}
	}

	[AutoVariable]
	public class Variables : VariablesHelper
	{
		/// <summary>
		/// The date and time a new world starts at.
		/// </summary>
		[AutoVariable("2000-01-01T07:00:00")]
		public DateTime StartDate;

		[AutoVariable("30")]
		public float SecondsPerHour;

		[AutoVariable("6")]
		public float SunRise;

		[AutoVariable("21")]
		public float SunSet;

		public Variables() : base("gamedata/settings/server.json", "TimeCycle")
		{
		}
	}
}
