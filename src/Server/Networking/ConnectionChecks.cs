using System.Collections.Generic;
using General.Networking;
using Welremex;

namespace Server.Networking
{
	/// <summary>
	/// A new connection becomes a connected player (Players.Connect) unless BlackAndWhitelisting (by the number of its
	/// NetworkID: 0 for LocalHost) or MaxPlayerCount refuses it; on a server with a password it is first asked for it
	/// (ClientMessageType.RequestPassword) and taken (Authorized) on the right PasswordClient answer. A refused connection
	/// gets its ConnectionRefusalReason and is closed, and leaves no player file. Until a connection is taken, its messages
	/// but the password are dropped.
	/// </summary>
	public static class ConnectionChecks
	{
		static readonly HashSet<NetworkID> awaitingPassword = new HashSet<NetworkID>();

		public static void OnNewConnection(NetworkID id)
		{
			ServerManager.Variables settings = ServerManager.ServerVariables;
			if (!BlackAndWhitelisting.IsAllowedBlackList(id.steamID.m_SteamID))
			{
				Refuse(id, ConnectionRefusalReason.BlackListed);
			}
			else if (!BlackAndWhitelisting.IsAllowedWhiteList(id.steamID.m_SteamID))
			{
				Refuse(id, ConnectionRefusalReason.NotOnWhiteList);
			}
			else if (Players.CountConnected >= settings.MaxPlayerCount)
			{
				Refuse(id, ConnectionRefusalReason.MaxPlayerCount);
			}
			else if (settings.HasPassword)
			{
				awaitingPassword.Add(id);
				Send(id, ClientMessageType.RequestPassword);
			}
			else
			{
				Players.Connect(id);
			}
		}

		/// <summary>
		/// Whether a message from a connection that is not a connected player goes on to NetworkWrapper.
		/// </summary>
		public static bool TakesMessage(NetworkID id, ServerMessageType type)
		{
			if (type == ServerMessageType.ClientDisconnect && awaitingPassword.Remove(id))
			{
				NetworkWrapper.InvokePlayerDisconnect(id);
			}
			return type == ServerMessageType.PasswordClient && awaitingPassword.Contains(id);
		}

		public static void ReceivePassword(Players.Player player, ByteReader data)
		{
			if (!awaitingPassword.Remove(player.ID))
			{
				return;
			}
			bool right = data.ReadString(false) == ServerManager.ServerVariables.ServerPassword;
			player.ShouldSave = right; // NetworkWrapper made the player for this message: it is saved only if taken
			if (!right)
			{
				Refuse(player.ID, ConnectionRefusalReason.InvalidPassword);
				return;
			}
			Players.Connect(player.ID);
			Send(player.ID, ClientMessageType.Authorized);
		}

		static void Refuse(NetworkID id, ConnectionRefusalReason reason)
		{
			Log.Write("Refused connection {0}: {1}", id.ToStringReadable(), reason);
			Send(id, ClientMessageType.ConnectionRefused, (ushort)reason);
			NetworkWrapper.InvokePlayerDisconnect(id);
		}

		static void Send(NetworkID id, ClientMessageType type, ushort? value = null)
		{
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				builder.Write(type);
				if (value.HasValue)
				{
					builder.Write(value.Value);
				}
				Players.Player player;
				if (!Players.TryGetPlayer(id, out player))
				{
					player = new Players.Player(id); // not taken in (GetPlayer would), so that no file is saved for it
				}
				NetworkWrapper.SendDisconnect(builder.ToArray(), player, NetworkMessageReliability.Reliable);
			}
		}
	}
}
