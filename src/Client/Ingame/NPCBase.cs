using UnityEngine;

namespace NPC
{
	/// <summary>
	/// An npc or monster as the client shows it: its id and its body, moved by the server's NPCUpdate messages
	/// (NPCManager keeps them, by id and by chunk).
	/// </summary>
	public class NPCBase
	{
		public readonly NPCIdentifier identifier;
		public readonly NPCBody body;

		public NPCBase(Client.NPCs.NPCType type, NPCIdentifier identifier, Vector3 position, Quaternion rotation)
		{
			this.identifier = identifier;
			body = new NPCBody(type, identifier);
			body.SetPosition(position, rotation);
		}

		/// <summary>
		/// A new position from the server (its type may have changed, as with a new job).
		/// </summary>
		public void Update(Client.NPCs.NPCType type, Vector3 position, Quaternion rotation, bool fullyServerControlled)
		{
			body.SetType(type);
			body.SetNetworkUpdate(position, rotation, fullyServerControlled);
		}

		public void OnDiscard()
		{
			body.OnDiscard();
		}

		public void OnRagdoll()
		{
			body.OnRagdoll();
		}
	}
}
