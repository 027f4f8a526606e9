using System.Threading;

namespace NPC
{
	/// <summary>
	/// Zombies are numbered below 0, NPCs above it, so that an id a client sends (a click, a projectile hit) tells which it is.
	/// </summary>
	public static class ZombieID
	{
		private static int lastID;

		public static int GetNext()
		{
			return Interlocked.Decrement(ref lastID);
		}

		public static bool IsZombieID(int id)
		{
			return id < 0;
		}
	}
}
