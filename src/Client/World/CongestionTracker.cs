using Welremex;

/// <summary>
/// Paces the chunk requests (ChunkRequests): how many chunks may be in transfer at once grows while they come back in
/// good time and shrinks when they take much longer than a heartbeat's round trip (the server answers a heartbeat with
/// the time the client sent it, Welremex.Time.SecondsSinceStartDouble).
/// </summary>
public static class CongestionTracker
{
	const double IN_TRANSFER_MIN = 8;
	const double IN_TRANSFER_MAX = 512;
	const double IN_TRANSFER_START = 32;
	/// <summary>A chunk is late when it takes longer than this many round trips, plus LATE_MARGIN seconds.</summary>
	const double LATE_ROUND_TRIPS = 4;
	const double LATE_MARGIN = 0.25;

	static readonly object trackerLock = new object();
	static double inTransferAllowed = IN_TRANSFER_START;
	static double roundTrip = 0.05;
	static double lastDecrease;

	/// <summary>
	/// The server echoed a heartbeat sent at the given time: the round trip time.
	/// </summary>
	public static void ReceivedHeartbeat(double timeSent)
	{
		double trip = Time.SecondsSinceStartDouble - timeSent;
		if (trip < 0 || trip > 60)
		{
			return;
		}
		lock (trackerLock)
		{
			roundTrip = roundTrip * 0.75 + trip * 0.25;
		}
	}

	/// <summary>
	/// A requested chunk came, requested at the given time.
	/// </summary>
	public static void ReceivedChunk(double timeSent)
	{
		double now = Time.SecondsSinceStartDouble;
		double took = now - timeSent;
		lock (trackerLock)
		{
			if (took <= roundTrip * LATE_ROUND_TRIPS + LATE_MARGIN)
			{
				inTransferAllowed = System.Math.Min(IN_TRANSFER_MAX, inTransferAllowed + 1);
			}
			else if (now - lastDecrease > roundTrip + LATE_MARGIN)
			{
				// at most once per round trip: the chunks late for the same reason come in together
				lastDecrease = now;
				inTransferAllowed = System.Math.Max(IN_TRANSFER_MIN, inTransferAllowed * 0.75);
			}
		}
	}

	/// <summary>
	/// How many more chunks may be requested now, with the given number in transfer.
	/// </summary>
	public static int RequestsToAdd(int inTransfer)
	{
		lock (trackerLock)
		{
			return System.Math.Max(0, (int)inTransferAllowed - inTransfer);
		}
	}
}
