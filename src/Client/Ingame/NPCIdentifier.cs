using System;

namespace NPC
{
	/// <summary>
	/// The server's id of an npc or monster (an int on the wire, NPCUpdate and Indicator); names its body on the client
	/// (the body's GameObject is "NPCID:id", which Projectiles reads back).
	/// </summary>
	public struct NPCIdentifier : IEquatable<NPCIdentifier>, IComparable<NPCIdentifier>
	{
		public readonly int ID;

		public NPCIdentifier(int id)
		{
			ID = id;
		}

		public static explicit operator NPCIdentifier(int id)
		{
			return new NPCIdentifier(id);
		}

		/// <summary>
		/// The npc's body on this client; null if it is not shown.
		/// </summary>
		public NPCBase GetNPC()
		{
			return NPCManagerInternal.GetNPCBase(this);
		}

		public bool Equals(NPCIdentifier other)
		{
			return ID == other.ID;
		}

		public override bool Equals(object obj)
		{
			return obj is NPCIdentifier && Equals((NPCIdentifier)obj);
		}

		public override int GetHashCode()
		{
			return ID;
		}

		public int CompareTo(NPCIdentifier other)
		{
			return ID.CompareTo(other.ID);
		}

		public override string ToString()
		{
			return ID.ToString();
		}
	}
}
