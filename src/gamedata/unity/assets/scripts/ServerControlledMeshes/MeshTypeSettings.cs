/*
 * Describes one server-defined mesh type: its id, the path of its mesh file in the file table and
 * a texture mapping name, plus the imported Unity mesh. Register parses or stores settings in a
 * static table keyed by type index, and GetSettings reads them back. The table is cleared when the
 * main menu loads.
 */
using System;
using UnityEngine;
using Welremex;
using static ModLoader;
using Shared;
using Welremex.Collections;
using System.Collections.Generic;
using Client.FileTable;

namespace Client.ControlledMeshes
{
    [ModManager]
    public struct MeshTypeSettings : IEquatable<MeshTypeSettings>
    {
        public MeshType type;
        public string meshPath;
        public string textureMapping;
        public Mesh mesh;

        public MeshTypeSettings(ByteReader reader)
        {
            // Assigns every field first, so that under struct definite-assignment rules the
            // constructor may call the instance method LoadMesh.
            this = default(MeshTypeSettings);
            type = new MeshType(reader.ReadU16());
            meshPath = reader.ReadString();
            textureMapping = reader.ReadString();
            LoadMesh();
        }

        /// <summary>
        /// Leaves mesh unchanged when the path is not in the file table. Otherwise the raw bytes
        /// are imported with UVs taken from the texture mapping.
        /// </summary>
        public void LoadMesh()
        {
            byte[] data;
            if (FileTable.FileTable.TryGetByPath(meshPath, out data))
                mesh = MeshImporter.ImportFile(meshPath, data, global::Rendering.CompressUV(TerrainMaterial.GetUVs(textureMapping)));
        }

        public bool Equals(MeshTypeSettings other)
        {
            return type.Equals(other.type);
        }

        static readonly Dictionary<ushort, MeshTypeSettings> Table = new Dictionary<ushort, MeshTypeSettings>();

        public static bool IsLoaded { get { return Table.Count > 0; } }

        /// <summary>
        /// Throws KeyNotFoundException for an index that was never registered.
        /// </summary>
        public static MeshTypeSettings GetSettings(MeshType type)
        {
            return Table[type.index];
        }

        public static MeshTypeSettings GetSettings(ushort index)
        {
            return Table[index];
        }

        public static void Register(ByteReader reader)
        {
            Register(new MeshTypeSettings(reader));
        }

        public static void Register(MeshTypeSettings settings)
        {
            Table[settings.type.index] = settings;
        }

        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnMainMenuLoaded, "welremex.client.servercontrolledmeshes.resetsettingstable")]
        static void OnReloaded()
        {
            Table.Clear();
        }
    }
}
