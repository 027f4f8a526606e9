/*
 * Registers NPC types with their settings and sends them to clients. NPCType wraps a ushort ID
 * handed out by NPCTypeID from 1 upward, so 0 means no valid type. After item types are defined,
 * entries of gamedata/npctypes.json become standard or monster settings, stored in two static maps
 * keyed by type and by key name; a later callback registers the monster textures. A packet
 * describing all types is built on demand, cached, dropped whenever settings are added, and sent
 * to each player on connect.
 */
using System;
using Welremex;
using Welremex.JSON;
using Welremex.Helpers;
using System.Collections.Generic;
using UnityEngine;
using Server.FileTable;

namespace Server.NPCs
{
    [ModLoader.ModManager]
    public struct NPCType : IEquatable<NPCType>
    {
        private ushort type;

        public NPCType(ushort type)
        {
            this.type = type;
        }

        public ushort Type
        {
            get { return this.type; }
            // The setter changes which registered type this value refers to.
            set { this.type = value; }
        }

        public bool IsValid
        {
            get { return this.type != 0; }
        }

        /// <summary>
        /// The laborer ID is looked up on first use and cached. While the cache holds 0 the lookup
        /// repeats, and if no laborer is registered it yields 0, matching only an invalid type of
        /// 0.
        /// </summary>
        public bool IsLaborer
        {
            get
            {
                if (NPCType.laborerID_cached == 0)
                {
                    NPCType.laborerID_cached = GetByKeyNameOrDefault("welremex.laborer").type;
                }
                return this.type == NPCType.laborerID_cached;
            }
        }

        /// <summary>
        /// Returns false with null when the type is not registered or its settings are not of kind
        /// T, such as a worker type asked for NPCTypeMonsterSettings.
        /// </summary>
        public bool TryGetSettings<T>(out T settings) where T : class, INPCTypeSettings
        {
            INPCTypeSettings found;
            if (NPCType.NPCTypes.TryGetValue(this, out found))
            {
                settings = found as T;
                return settings != null;
            }
            settings = default(T);
            return false;
        }

        /// <summary>
        /// Equality compares only the ID.
        /// </summary>
        public bool Equals(NPCType other)
        {
            return this.type == other.type;
        }

        /// <summary>
        /// Falls back to the struct's default string when the type has no registered settings.
        /// </summary>
        public override string ToString()
        {
            INPCTypeSettings type;
            if (NPCTypes.TryGetValue(this, out type))
            {
                return type.PrintName;
            }
            return base.ToString();
        }

        public static Dictionary<string, NPCType> NPCTypesByKeyName = new Dictionary<string, NPCType>();
        public static Dictionary<NPCType, INPCTypeSettings> NPCTypes = new Dictionary<NPCType, INPCTypeSettings>();


        /// <summary>
        /// The packet is the NPCTypes message id followed by a compressed payload. The payload
        /// holds the three standard texture paths, the number of types, then each type's WriteTo
        /// record in dictionary enumeration order. The bytes are cached in serverMessage and
        /// rebuilt only after AddSettings clears that cache.
        /// </summary>
        public static byte[] GetServerPacket()
        {
            if (NPCType.serverMessage == null)
            {
                using (ByteBuilder builder = ByteBuilder.Get())
                {
                    builder.Write(General.Networking.ClientMessageType.NPCTypes);
                    using (ByteBuilder payload = ByteBuilder.Get())
                    {
                        payload.Write(NPCTypeStandardSettings.AlbedoTexture);
                        payload.Write(NPCTypeStandardSettings.NormalTexture);
                        payload.Write(NPCTypeStandardSettings.SpecialTexture1);
                        payload.Write(NPCTypes.Count);

                        foreach (KeyValuePair<NPCType, INPCTypeSettings> current in NPCType.NPCTypes)
                        {
                            current.Value.WriteTo(payload);
                        }
                        builder.WriteCompressed(payload);
                    }
                    NPCType.serverMessage = builder.ToArray();
                }
            }
            return NPCType.serverMessage;
        }

        /// <summary>
        /// Settings with the same Type or KeyName as earlier ones replace those map entries.
        /// Clearing serverMessage makes the next GetServerPacket include the change.
        /// </summary>
        public static void AddSettings(INPCTypeSettings settings)
        {
            NPCType type = new NPCType(settings.Type);
            NPCType.NPCTypes[type] = settings;
            NPCType.NPCTypesByKeyName[settings.KeyName] = type;
            NPCType.serverMessage = null;
        }

        /// <summary>
        /// Unknown key names fall back to the laborer type. If that is missing too, the default
        /// NPCType with ID 0 is returned, which IsValid reports as invalid.
        /// </summary>
        public static NPCType GetByKeyNameOrDefault(string keyName)
        {
            NPCType result;
            if (!NPCType.NPCTypesByKeyName.TryGetValue(keyName, out result))
                NPCType.NPCTypesByKeyName.TryGetValue("welremex.laborer", out result);
            return result;
        }

        /// <summary>
        /// Each settings constructor draws the next ID, so IDs increase in file order. Entries
        /// whose npcType is neither "worker" nor "monster" are ignored, and nothing is registered
        /// if the file does not deserialize.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.loadnpctypes")]
        [ModLoader.ModCallbackProvidesFor("welremex.server.loadnpcs")]
        private static void LoadNPCTypes()
        {
            JSONNode root;
            if (JSON.Deserialize("gamedata/npctypes.json", out root, true, true))
            {
                foreach (JSONNode current in root.LoopArray())
                {
                    string value = current.GetAs<string>("npcType");
                    switch (value)
                    {
                        case "worker":
                          NPCType.AddSettings(new NPCTypeStandardSettings(current));
                          break;
                        case "monster":
                          NPCType.AddSettings(new NPCTypeMonsterSettings(current));
                          break;
                    }
                }
            }
        }

        /// <summary>
        /// Declared to depend on the loading callback, so NPCTypes is filled when it runs; only
        /// monster settings have textures to register.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.registermonstertextures")]
        [ModLoader.ModCallbackDependsOn("welremex.server.loadnpctypes")]
        private static void RegisterMonsterTextures()
        {
            foreach (INPCTypeSettings settings in NPCType.NPCTypes.Values)
            {
                if (settings is NPCTypeMonsterSettings)
                {
                    ((NPCTypeMonsterSettings)settings).RegisterTextures();
                }
            }

        }
        
        /// <summary>
        /// Every connecting player gets the same cached packet, built on the first request.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnPlayerConnectedLate, "welremex.server.sendnpctypes")]
        private static void SendNPCTypes(Players.Player player)
        {
            NetworkWrapper.Send(NPCType.GetServerPacket(), player, NetworkMessageReliability.ReliableWithBuffering);
        }

        private static ushort laborerID_cached;
        private static byte[] serverMessage;
    }


    /// <summary>
    /// Settings for worker types, written with kind byte 0.
    /// </summary>
    public class NPCTypeStandardSettings : INPCTypeSettings
    {
        public NPCTypeStandardSettings()
        {
            // empty
        }
        /// <summary>
        /// Without a "data" child the field initializers stay, so inventoryCapacity remains 500000.
        /// With one, a missing inventoryCapacity key gives 0.4 instead. Mask colours default to
        /// "#000000" and are parsed with Unity's ColorUtility, then stored as Color32.
        /// </summary>
        public NPCTypeStandardSettings(JSONNode node)
      {
            type = NPCTypeID.GetNextID();
            node.TryGetAsOrDefault<string>("keyName", out keyName, "MISSNG_NAME");
            node.TryGetAsOrDefault<string>("printName", out printName, "MISSING_PRINT_NAME");
            UnityEngine.Color color;
            string colorHex;
            JSONNode data;
            if( node.TryGetChild("data", out data))
            {
                data.TryGetAsOrDefault<float>("inventoryCapacity", out inventoryCapacity, .4f);
                data.TryGetAsOrDefault<float>("movementSpeed", out movementSpeed, 2.3f);
                data.TryGetAsOrDefault<string>("maskColor0", out colorHex, "#000000");
                UnityEngine.ColorUtility.TryParseHtmlString(colorHex, out color);
                maskColor0 = color;
                data.TryGetAsOrDefault<string>("maskColor1", out colorHex, "#000000");
                UnityEngine.ColorUtility.TryParseHtmlString(colorHex, out color);
                maskColor1 = color;
            }
           
        }

        public ushort Type
        {
            get
            {
                return type;
            }
        }

        public string KeyName
        {
            get
            {
                return keyName;
            }
        }

        public string PrintName
        {
            get
            {
                return printName;
            }
        }

        /// <summary>
        /// Records are concatenated in the packet with no length prefix, so the kind byte after the
        /// ID is what tells a reader that speed and two mask colours follow.
        /// </summary>
        public void WriteTo(ByteBuilder b)
        {
            b.Write(type);
            b.Write((Byte)0); // 0 = standard types, monster = 1
            b.Write(movementSpeed);
            b.Write(maskColor0);
            b.Write(maskColor1);
        }

        public static string AlbedoTexture = "gamedata/textures/materials/npc/base_npc_albedo.png";
        public static string NormalTexture = "gamedata/textures/materials/npc/base_npc_normal.png";
        public static string SpecialTexture1 = "gamedata/textures/materials/npc/base_npc_specu_emiss_smooth_mask.png";

        public float inventoryCapacity = 500000;
        public float movementSpeed = 2.3f;
        public ushort type;
        public string keyName;
        public string printName;
        public UnityEngine.Color32 maskColor0;
        public UnityEngine.Color32 maskColor1;
    }

    public class NPCTypeMonsterSettings : INPCTypeSettings
    {
        public NPCTypeMonsterSettings()
        {
            // empty!
        }

        /// <summary>
        /// Without a "data" child, speed, health, damage and cooldown keep their zero defaults and
        /// the texture paths start out null. Each path is simplified and then passed through
        /// ModLoader.RedirectFile; the redirected path is the one registered and sent to clients.
        /// </summary>
        public NPCTypeMonsterSettings(JSONNode node)
        {
            type = NPCTypeID.GetNextID();
            node.TryGetAsOrDefault<string>("keyName", out keyName, "MISSNG_NAME");
            node.TryGetAsOrDefault<string>("printName", out printName, "MISSING_PRINT_NAME");
            JSONNode data;
            if (node.TryGetChild("data", out data))
            {
                data.TryGetAsOrDefault<float>("movementSpeed", out movementSpeed, 2.3f);
                data.TryGetAsOrDefault<float>("initialHealth", out initialHealth, 100);
                data.TryGetAsOrDefault<float>("punchDamage", out punchDamage, 25);
                data.TryGetAsOrDefault<int>("punchCooldownMS", out punchCooldownMS, 2000);

                data.TryGetAsOrDefault<string>("albedo", out albedo, "gamedata/textures/materials/npc/base_monster_albedo.png");
                data.TryGetAsOrDefault<string>("normal", out normal, "gamedata/textures/materials/npc/base_monster_normal.png");
                data.TryGetAsOrDefault<string>("special", out special, "gamedata/textures/materials/npc/base_monster_specu_emiss_smooth_mask.png");
            }

            albedo = IOHelper.SimplifyRelativeDirectory(albedo, string.Empty);
            albedo = ModLoader.RedirectFile(albedo);

            normal = IOHelper.SimplifyRelativeDirectory(normal, string.Empty);
            normal = ModLoader.RedirectFile(normal);

            special = IOHelper.SimplifyRelativeDirectory(special, string.Empty);
            special = ModLoader.RedirectFile(special);
        }

        public ushort Type
        {
            get
            {
                return type;
            }
        }

        public string KeyName
        {
            get
            {
                return keyName;
            }
        }

        public string PrintName
        {
            get
            {
                return printName;
            }
        }

        /// <summary>
        /// Albedo and special maps are registered as gamma textures and the normal map as linear,
        /// since a normal map holds direction data rather than colour.
        /// </summary>
        public void RegisterTextures()
        {
            Server.FileTable.FileTable.Register(albedo, Shared.ECachedFileType.MonsterTextureGamma);
            Server.FileTable.FileTable.Register(normal, Shared.ECachedFileType.MonsterTextureLinear);
            Server.FileTable.FileTable.Register(special, Shared.ECachedFileType.MonsterTextureGamma);
        }

        /// <summary>
        /// Starts like the standard record but with kind byte 1, then speed and the three texture
        /// paths; health, damage and cooldown are not written.
        /// </summary>
        public void WriteTo(ByteBuilder b)
        {
            b.Write(type);
            b.Write((Byte)1); // 0 = standard types, monster = 1
            b.Write(movementSpeed);
            b.Write(albedo);
            b.Write(normal);
            b.Write(special);
        }

        public float movementSpeed;
        public float initialHealth;
        public float punchDamage;
        public int punchCooldownMS;
        public ushort type;
        public string keyName;
        public string printName;
        public string albedo;
        public string normal;
        public string special;
    }

    /// <summary>
    /// Hands out type IDs in increasing order from 1, leaving 0 for invalid.
    /// </summary>
    public static class NPCTypeID
    {
        private static ushort nextUnusedID = 1;

        public static ushort GetNextID()
        {
            ushort result = NPCTypeID.nextUnusedID;
            // The ushort cast wraps, so the ID after 65535 is 0.
            NPCTypeID.nextUnusedID = (ushort)(result + 1);
            return result;
        }

        /// <summary>
        /// After Reset, new settings get IDs from 1 again.
        /// </summary>
        public static void Reset()
        {
            NPCTypeID.nextUnusedID = 1;
        }
    }
}
