/*
 * Builds terrain texture arrays and materials from a list of texture mappings read from a
 * ByteReader, and maps each mapping key to its four layer indices. Initialize loads each mapping's
 * albedo, normal, height and emissive files into four TextureArrayPart collections and turns each
 * into a Texture2DArray through TextureArrayWrapper. It then records per-key layer indices in
 * Lookup and creates two materials that share the arrays. GetUVs serves Lookup to the meshing
 * code, and ClearTerrainMaterial, run when the main menu loads, releases what Initialize created.
 */
using System.Collections.Generic;
using Client.FileTable;
using static ModLoader;
using Welremex;
using UnityEngine;

[ModLoader.ModManager]
public static class TerrainMaterial
{
    private static Material material;
    private static Material meshMaterial;

    /// <summary>
    /// The stream holds a signed 32-bit count, then five strings per entry in the order key,
    /// albedo, emissive, height, normal; the reads must keep this order.
    /// </summary>
    public static void Initialize(ByteReader reader)
    {
        int cnt = reader.ReadS32();
        List<TextureMapping> mappings = new List<TextureMapping>(cnt);
        for (int i = 0; i < cnt; i++)
        {
            mappings.Add(new TextureMapping()
            {
                key = reader.ReadString(false),
                pathAlbedo = reader.ReadString(false),
                pathEmissive = reader.ReadString(false),
                pathHeight = reader.ReadString(false),
                pathNormal = reader.ReadString(false)
            });
        }

        TextureArrayPart albedo = new TextureArrayPart();
        TextureArrayPart normal = new TextureArrayPart();
        TextureArrayPart height = new TextureArrayPart();
        TextureArrayPart emissive = new TextureArrayPart();

        // A path repeated across mappings is loaded once, so each array holds one layer per
        // distinct path that loaded.
        foreach (TextureMapping mapping in mappings)
        {
            albedo.LoadTexture(mapping.pathAlbedo);
            normal.LoadTexture(mapping.pathNormal);
            height.LoadTexture(mapping.pathHeight);
            emissive.LoadTexture(mapping.pathEmissive);
        }

        // Albedo is stored as sRGB (linear false); normal, height and emissive data are stored
        // linear.
        TextureArrayWrapper arrAlbedo = albedo.Process(false);
        TextureArrayWrapper arrNormal = normal.Process(true);
        TextureArrayWrapper arrHeight = height.Process(true);
        TextureArrayWrapper arrEmissive = emissive.Process(true);

        foreach (TextureMapping mapping in mappings)
        {
            string key = mapping.key;

            // Components are ordered albedo, normal, height, emissive. A path that failed to load
            // maps to the fallback file's layer, or to 0 if the fallback is missing too.
            Vector4 vec4 = new Vector4(
                arrAlbedo.GetIndex(mapping.pathAlbedo, "gamedata/textures/materials/blocks/albedo/error.png"),
                arrNormal.GetIndex(mapping.pathNormal, "gamedata/textures/materials/blocks/normal/neutral.png"),
                arrHeight.GetIndex(mapping.pathHeight, "gamedata/textures/materials/blocks/heightSmoothnessSpecularity/neutral.png"),
                arrEmissive.GetIndex(mapping.pathEmissive, "gamedata/textures/materials/blocks/emissiveMaskAlpha/neutral.png"));

            // Dictionary.Add throws on a repeated key. Duplicate keys in the stream, or a second
            // Initialize without ClearTerrainMaterial in between, therefore fail here.
            Lookup.Add(key, vec4);
        }

        // Kept so ClearTerrainMaterial can destroy them.
        texArrays.Add(arrAlbedo.TextureArray);
        texArrays.Add(arrNormal.TextureArray);
        texArrays.Add(arrHeight.TextureArray);
        texArrays.Add(arrEmissive.TextureArray);
        
        material = new Material(Shader.Find("Custom/TerrainShader2"));
        material.SetTexture("_MainTex", arrAlbedo.TextureArray);
        material.SetTexture("_BumpMap", arrNormal.TextureArray);
        material.SetTexture("_SpecialMap1", arrHeight.TextureArray);
        material.SetTexture("_SpecialMap2", arrEmissive.TextureArray);

        // Uses the same four arrays with a second shader and GPU instancing enabled;
        // GetMeshesMaterial returns it.
        meshMaterial = new Material(Shader.Find("Custom/TerrainShaderMeshes"));
        meshMaterial.enableInstancing = true;
        meshMaterial.SetTexture("_MainTex", arrAlbedo.TextureArray);
        meshMaterial.SetTexture("_BumpMap", arrNormal.TextureArray);
        meshMaterial.SetTexture("_SpecialMap1", arrHeight.TextureArray);
        meshMaterial.SetTexture("_SpecialMap2", arrEmissive.TextureArray);
    }

    /// <summary>
    /// An unknown key logs an error and returns the "error" entry. When "error" itself is missing,
    /// the result is a zero vector, which also ends the recursion.
    /// </summary>
    public static Vector4 GetUVs(string type)
    {
        if (Lookup.ContainsKey(type))
            return Lookup[type];
        Welremex.Log.WriteError("Tried to get non-existent material: {0}", type);

        return type == "error" ? new Vector4() : GetUVs("error");
    }

    public static Material Get()
    {
        return material;
    }

    public static Material GetMeshesMaterial()
    {
        return meshMaterial;
    }

    /// <summary>
    /// Destroys the arrays and both materials and empties Lookup, so Initialize can run again.
    /// </summary>
    [ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.client.clearterrainmaterial")]
    private static void ClearTerrainMaterial()
    {
        Lookup.Clear();
        
        for (int i = 0; i < texArrays.Count; i++)
        {
            Object.Destroy(texArrays[i]);
        }
        texArrays.Clear();

        Object.Destroy(material);
        Object.Destroy(meshMaterial);

    }

    private struct TextureMapping
    {
        public string key;
        public string pathAlbedo;
        public string pathEmissive;
        public string pathHeight;
        public string pathNormal;
    }

    private static Dictionary<string, Vector4> Lookup = new Dictionary<string, Vector4>();
    private static List<Texture2DArray> texArrays = new List<Texture2DArray>();

    private class TextureArrayPart
    {
        public TextureArrayPart()
        {
        }

        private readonly Dictionary<string, Texture2D> LoadedTextures = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Loads a texture from FileTable once per path. A missing file logs a warning, and any
        /// exception is logged and swallowed; either way the path is left out of the array.
        /// </summary>
        public void LoadTexture(string name)
        {
            try
            {
                if (!LoadedTextures.ContainsKey(name))
                {
                    Texture2D tex;
                    if(Client.FileTable.FileTable.TryGetByPath(name, out tex))
                    {
                        LoadedTextures.Add(name, tex);
                    }
                    else
                    {
                        Log.WriteWarning("Missing texture: {0}", name);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.WriteException("Failed loading texture [{0}]", ex, name);
            }
        }

        public TextureArrayWrapper Process(bool linear)
        {
            return new TextureArrayWrapper(LoadedTextures, linear);
        }
    }

    /// <summary>
    /// Copies a set of textures into one 256x256 ARGB32 Texture2DArray with mipmaps, one layer per
    /// texture, and records each path's layer.
    /// </summary>
    private class TextureArrayWrapper
    {
        private readonly Texture2DArray textureArray;

        private readonly Dictionary<string, int> textureIndices = new Dictionary<string, int>();

        public TextureArrayWrapper(Dictionary<string, Texture2D> textures, bool linear)
        {
            textureArray = new Texture2DArray(256, 256, textures.Count, TextureFormat.ARGB32, true, linear);
            textureArray.name = string.Format("Array of {0} textures", textures.Count);
            textureArray.anisoLevel = 16;
            textureArray.filterMode = FilterMode.Trilinear;

            int idx = 0;
            foreach (KeyValuePair<string, Texture2D> tex in textures)
            {
                // Copies only mip 0 of each source, so sources must match the array's size and a
                // compatible format. Each source is destroyed afterwards, so a TextureArrayPart
                // can be processed only once.
                Graphics.CopyTexture(tex.Value, 0, 0, textureArray, idx, 0);

                textureIndices[tex.Key] = idx;

                Object.Destroy(tex.Value);
                idx++;
            }

            // Rebuilds the mip chain from the copied level 0 and, with makeNoLongerReadable set to
            // true, drops the CPU-side copy.
            textureArray.Apply(true, true);
        }

        public Texture2DArray TextureArray
        {
            get
            {
                return textureArray;
            }
        }

        /// <summary>
        /// Returns the layer for name, else the layer for fallback, else 0.
        /// </summary>
        public int GetIndex(string name, string fallback)
        {
            int index;
            if (textureIndices.TryGetValue(name, out index))
            {
                return index;
            }
            else if (textureIndices.TryGetValue(fallback, out index))
            {
                return index;
            }
            else
            {
                return 0;
            }
        }

        public void SetToMaterial(Material mat, string name)
        {
            mat.SetTexture(name, textureArray);
        }
    }
}
