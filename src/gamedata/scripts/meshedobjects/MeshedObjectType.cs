/*
 * Registers meshed object kinds and sends their table to players. Register gives each kind the
 * next ushort ID and indexes its settings both by ID and by key. SendTable serializes every
 * settings entry from the key index into one message. The message is cached, and each Register
 * clears the cache, so the next send rebuilds it. Each player gets the table when the late connect
 * callback fires.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using Welremex;
using static ModLoader;
using General.Networking;

namespace Server.MeshedObjects
{
	/// <summary>
	/// Wrapper struct around ushort ID
	/// </summary>
	[ModManager]
	public struct MeshedObjectType : IEquatable<MeshedObjectType>
	{
		public ushort type;

		const ushort IDMax = 65534;
		const ushort IDMin = 1;
		static ushort IDNext = IDMin;
		//contains settings keyed by their ushort type
		public static Dictionary<ushort, MeshedObjectTypeSettings> RegisteredTypesByUShort = new Dictionary<ushort, Server.MeshedObjects.MeshedObjectTypeSettings>();

		public static Dictionary<string, MeshedObjectTypeSettings> RegisteredTypesByKey = new Dictionary<string, Server.MeshedObjects.MeshedObjectTypeSettings>();

		public MeshedObjectType (ushort type)
		{
			this.type = type;
		}

		public MeshedObjectTypeSettings Settings {
			get {
				return GetSettings(this.type);
			}
		}

		public bool Equals(MeshedObjectType other)
		{
			return this.type == other.type;
		}

		/// <summary>
		/// All three lookups use the dictionary indexer, so an unknown type or key throws
		/// KeyNotFoundException.
		/// </summary>
		public static MeshedObjectTypeSettings GetSettings(Server.MeshedObjects.MeshedObjectType type)
		{
			return RegisteredTypesByUShort [type.type];
		}
		public static MeshedObjectTypeSettings GetSettings(ushort key)
		{
			return RegisteredTypesByUShort [key];
		}
		public static MeshedObjectTypeSettings GetSettings(string key)
		{
			return RegisteredTypesByKey [key];
		}


		/// <summary>
		/// Registering a key again replaces its entry in the key index, but the earlier ID entry
		/// stays; only key-index entries are sent in the table.
		/// </summary>
		public static MeshedObjectType Register(MeshedObjectTypeSettings settings)
		{
			tablePackage = null;
			settings.associatedType = new MeshedObjectType(IDNext++);
			RegisteredTypesByUShort [settings.associatedType.type] = settings;
			RegisteredTypesByKey [settings.key] = settings;
			return settings.associatedType;
		}


		private static byte[] tablePackage;

		public static void SendTable(Players.Player player)
		{
			if (tablePackage == null) {
				using (ByteBuilder bb = ByteBuilder.Get ()) {
					bb.Write ((ushort)ClientMessageType.MeshedObjectTable);
					// The entry count is written before the entries so the client knows how many
					// to read.
					bb.Write (RegisteredTypesByKey.Count);
					foreach (MeshedObjectTypeSettings settings in RegisteredTypesByKey.Values) {
						settings.WriteTo (bb);
					}
					tablePackage = bb.ToArray ();
				}
			}
			NetworkWrapper.Send(tablePackage, player, NetworkMessageReliability.ReliableWithBuffering);
		}

		[ModCallback(ModLoader.EModCallbackType.OnPlayerConnectedLate, "welremex.server.meshedobjects.sendtable")]
		static void OnPlayerConnectedLate(Players.Player player)
		{
			SendTable(player);
		}
	}
}
