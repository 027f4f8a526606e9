/*
 * Builds the water material lazily from three texture paths read off a ByteReader. Initialize
 * supplies the paths before Get looks them up in FileTable and caches a material on the water
 * shader. ClearMaterial destroys that cache on main menu load, so the next Get rebuilds it.
 */
using Client.FileTable;
using static ModLoader;
using Welremex;
using UnityEngine;

[ModManagerAttribute]
public static class WaterMaterial
{
  static Material material;

  static string albedo;

  static string normal;

  static string special1;

  [ModCallback(ModLoader.EModCallbackType.OnMainMenuLoaded, "welremex.client.clearwatermaterial")]
  static void ClearMaterial()
  {
    GameObject.Destroy(material);
    material = null;
  }

  public static void Initialize(ByteReader reader)
  {
    // The read order fixes the stream layout: albedo, normal, then the special map.
    albedo = reader.ReadString(false);
    normal = reader.ReadString(false);
    special1 = reader.ReadString(false);
  }

  public static Material Get()
  {
    if (material == null)
    {
      FileTable.TryGetByPath(albedo, out Texture2D albedoTex);
      FileTable.TryGetByPath(normal, out Texture2D normalTex);
      FileTable.TryGetByPath(special1, out Texture2D special1Tex);

      material = new Material(Shader.Find("Custom/WaterShader2"));
      material.SetTexture("_NormalMap", normalTex);
      material.SetTexture("_MainTex", albedoTex);
      material.SetTexture("_SpecialMap", special1Tex);
    }
    return material;
  }
}
