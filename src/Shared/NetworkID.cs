/*
 * Identifies a network peer by a kind and, for Steam peers, a 64-bit Steam id; every other kind
 * keeps id 0. On the wire it is one type byte, followed by the 8-byte id only for Steam, and the
 * ByteReader constructor reads that same layout back. As text, a Steam peer is its bare number and
 * any other kind is its enum name, which TryParse tells apart by trying a number first.
 */
using System;
using Steamworks;
using Welremex;

/// <summary>
/// Who a message comes from or goes to: the server itself, the player of this machine, or a Steam user.
/// </summary>
public struct NetworkID : IEquatable<NetworkID>
{
	public enum IDType : byte
	{
		Invalid,
		LocalHost,
		Steam,
		Server
	}

	public static readonly NetworkID Server = new NetworkID(IDType.Server);
	public static readonly NetworkID LocalHost = new NetworkID(IDType.LocalHost);

	public readonly IDType type;
	public readonly CSteamID steamID;

	public bool IsInvalid
	{
		get { return type == IDType.Invalid; }
	}

	NetworkID(IDType type)
	{
		this.type = type;
		// Id 0 for non-Steam kinds lets Equals and GetHashCode compare both fields the same way
		// for every kind.
		steamID = new CSteamID(0UL);
	}

	public NetworkID(CSteamID steamID)
	{
		type = IDType.Steam;
		this.steamID = steamID;
	}

	public NetworkID(ByteReader reader)
	{
		type = (IDType)reader.ReadU8();
		// The 8-byte id is read only after a Steam type byte, matching GetBytes; any other type
		// byte leaves the id at 0.
		steamID = new CSteamID(type == IDType.Steam ? reader.ReadU64() : 0UL);
	}

	public void GetBytes(ByteBuilder builder)
	{
		builder.Write((byte)type);
		if (type == IDType.Steam)
		{
			builder.Write(steamID.m_SteamID);
		}
	}

	/// <summary>
	/// The form saved as a key in the world's files; TryParse reads it back.
	/// </summary>
	public override string ToString()
	{
		return type == IDType.Steam ? steamID.m_SteamID.ToString() : type.ToString();
	}

	public string ToStringReadable()
	{
		return type == IDType.Steam ? string.Format("Steam {0}", steamID.m_SteamID) : type.ToString();
	}

	public static bool TryParse(string str, out NetworkID id)
	{
		ulong steam;
		IDType parsedType;
		if (ulong.TryParse(str, out steam))
		{
			id = new NetworkID(new CSteamID(steam));
			return true;
		}
		// Refusing the Steam and Invalid names keeps a text id from claiming Steam without its
		// number.
		if (Enum.TryParse(str, out parsedType) && parsedType != IDType.Steam && parsedType != IDType.Invalid)
		{
			id = new NetworkID(parsedType);
			return true;
		}
		id = default(NetworkID);
		return false;
	}

	public bool Equals(NetworkID other)
	{
		return type == other.type && steamID.m_SteamID == other.steamID.m_SteamID;
	}

	public override bool Equals(object obj)
	{
		return obj is NetworkID && Equals((NetworkID)obj);
	}

	public override int GetHashCode()
	{
		// For example, Server (3) with id 0 hashes to 0 ^ 3 = 3.
		return steamID.m_SteamID.GetHashCode() ^ (int)type;
	}

	public static bool operator ==(NetworkID a, NetworkID b)
	{
		return a.Equals(b);
	}

	public static bool operator !=(NetworkID a, NetworkID b)
	{
		return !a.Equals(b);
	}
}
