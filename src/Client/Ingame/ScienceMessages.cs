using Welremex;

namespace Client.Science
{
	/// <summary>
	/// The client's ends of the research messages (the server's ScienceManager and ScienceManagerPlayer send them).
	/// </summary>
	public static class ScienceMessages
	{
		/// <summary>
		/// ClientMessageType.ResearchData: all researchables (compressed), sent when the world is requested.
		/// </summary>
		public static void ReceiveResearchData(ByteReader data)
		{
			GameManager.Instance.ScienceManager = new ScienceManager(data);
		}

		/// <summary>
		/// ClientMessageType.PlayerResearchState: the player's progress (compressed; all of it, or what changed).
		/// </summary>
		public static void ReceivePlayerResearchState(ByteReader data)
		{
			ScienceManager manager = GameManager.Instance.ScienceManager;
			if (manager == null)
			{
				Log.WriteWarning("Received a research state before the researchables; ignored it");
				return;
			}
			manager.ReceivePersonal(data);
		}
	}
}
