/*
 * Holds the client's table of NPC type settings received from the server, along with a small
 * struct that wraps a ushort id for lookups into that table. RequestTypes asks the server for the
 * table once, ParseSettings fills it from the compressed reply and allows another request, and
 * Reset empties it. Each entry uses one of two settings classes, chosen by a kind byte.
 */
using System;
using System.Collections.Generic;
using General.Networking;
using Welremex;
using UnityEngine;
using UnityEngine.Rendering;

namespace Client.NPCs
{
    public struct NPCType : IEquatable<NPCType>
    {
        /// <summary>
        /// Shared by every NPCType value. ParseSettings overwrites entries by id, and Reset
        /// replaces the whole dictionary.
        /// </summary>
        public static Dictionary<ushort, INPCTypeSettings> NPCTypes = new Dictionary<ushort, INPCTypeSettings>();

        ushort type;

        public NPCType(ushort type)
        {
            this.type = type;
        }

        public ushort Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException when the stored entry belongs to a different
        /// settings class than T; it does not return false in that case.
        /// </summary>
        public bool TryGetSettings<T>(out T settings) where T : INPCTypeSettings
        {
            INPCTypeSettings rawSettings;
            if (NPCTypes.TryGetValue(type, out rawSettings))
            {
                settings = (T)rawSettings;
                return true;
            }
            settings = default(T);
            return false;
        }

        public bool TryGetRawSettings(out INPCTypeSettings settings)
        {
            return NPCTypes.TryGetValue(type, out settings);
        }

        public bool Equals(NPCType other)
        {
            return type == other.type;
        }

        /// <summary>
        /// Blocks repeat requests until ParseSettings or Reset clears it.
        /// </summary>
        static bool didRequest = false;

        public static bool IsReceived(NPCType type)
        {
            return NPCTypes.ContainsKey(type.type);
        }

        public static void RequestTypes()
        {
            if (didRequest)
                return;

            didRequest = true;
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ServerMessageType.RequestNPCTypes);
                ClientWrapper.Send(builder.ToArray(), NetworkMessageReliability.Reliable);
            }
        }

        /// <summary>
        /// After the three shared texture names, each entry is a ushort id followed by a kind byte.
        /// Kind 0 reads a speed and two mask colours, and kind 1 reads a speed and three texture
        /// names. Object initialisers evaluate in the order written, so the field order here must
        /// match the stream.
        /// </summary>
        public static void ParseSettings(ByteReader compressed)
        {
            using (ByteReader reader = compressed.ReadCompressed())
            {
                didRequest = false;

                NPCTypeNormalSettings.AlbedoTexture = reader.ReadString();
                NPCTypeNormalSettings.NormalTexture = reader.ReadString();
                NPCTypeNormalSettings.SpecialTexture1 = reader.ReadString();

                int count = reader.ReadS32();
                while (count-- > 0)
                {
                    ushort type = reader.ReadU16();
                    switch (reader.ReadU8())
                    {
                        case 0:
                            NPCTypes[type] = new NPCTypeNormalSettings()
                            {
                                type = type,
                                movementSpeed = reader.ReadF32(),
                                maskColor0 = reader.ReadColor32(),
                                maskColor1 = reader.ReadColor32()
                            };
                            break;
                        case 1:
                            NPCTypes[type] = new NPCTypeMonsterSettings() 
                            {
                                type = type,
                                movementSpeed = reader.ReadF32(),
                                albedo = reader.ReadString(),
                                normal = reader.ReadString(),
                                special = reader.ReadString()
                            };
                            break;
                    }
                }
            }
        }

        public static void Reset()
        {
            NPCTypes = new Dictionary<ushort, INPCTypeSettings>();
            didRequest = false;
        }
    }

	public class NPCTypeNormalSettings : INPCTypeSettings
	{
		public ushort type;
		public float movementSpeed;

		public Color32 maskColor0, maskColor1;

        /// <summary>
        /// These fields are static, so the three names are shared by all normal NPC types and are
        /// set once per ParseSettings call.
        /// </summary>
        public static string AlbedoTexture, NormalTexture, SpecialTexture1;
	}

    public class NPCTypeMonsterSettings : INPCTypeSettings
    {
        public ushort type;
        public float movementSpeed;
        public string albedo, normal, special;
    }
}
