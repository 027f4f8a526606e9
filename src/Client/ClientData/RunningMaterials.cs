/*
 * Builds and caches one NPC material per NPC type id from that type's texture paths and mask
 * colors. Types whose settings resolve to the same albedo, normal and special textures and the
 * same mask RGB values share one material and property block, found by a linear scan of
 * loadedMaterials. When the main menu loads, both caches are emptied and their materials
 * destroyed.
 */
using System;
using System.Collections.Generic;
using Client;
using Client.NPCs;
using UnityEngine;

[ModLoader.ModManager]
public static class NPCMaterial
{
	/// <summary>
	/// Type id to material; a hit here skips every later step.
	/// </summary>
	static Dictionary<ushort, LoadedMaterial> perTypeMaterials = new Dictionary<ushort, LoadedMaterial>();
	/// <summary>
	/// Each distinct material once, scanned so types can share materials.
	/// </summary>
	static List<LoadedMaterial> loadedMaterials = new List<LoadedMaterial>();
	static Shader NPCShader;

	struct LoadedMaterial
	{
		public string Albedo;
		public string Normal;
		public string SpecialTexture1;
		public Material material;
		public Color32 mask0;
		public Color32 mask1;
		/// <summary>
		/// Set only for normal settings; monster materials leave it null.
		/// </summary>
		public MaterialPropertyBlock PropBlock;
	}

	static public void Get (NPCType npcType, MeshRenderer renderer)
	{
		Material mat;
		MaterialPropertyBlock propBlock;
		Get (npcType, out mat, out propBlock);
		renderer.sharedMaterial = mat;
		renderer.SetPropertyBlock (propBlock);
	}

	static public void Get (NPCType npcType, SkinnedMeshRenderer renderer)
	{
		Material mat;
		MaterialPropertyBlock propBlock;
		Get (npcType, out mat, out propBlock);
		renderer.sharedMaterial = mat;
		renderer.SetPropertyBlock (propBlock);
	}

	/// <summary>
	/// Both outputs are null when the type has no raw settings or has job settings; those results
	/// are not cached, so the lookup repeats on every call.
	/// </summary>
	static public void Get (NPCType npcType, out Material mat, out MaterialPropertyBlock propBlock)
	{
		LoadedMaterial lmat;
		if (perTypeMaterials.TryGetValue (npcType.Type, out lmat)) {
			mat = lmat.material;
			propBlock = lmat.PropBlock;
			return;
		} else {
			mat = null;
			propBlock = null;
		}

		INPCTypeSettings settings;
		if (npcType.TryGetRawSettings (out settings)) {
			string albedo;
			string normal;
			string special1;

			// Monster settings keep these default masks, so in the scan they match other monster
			// entries that also kept defaults.
			Color32 mask0 = new Color32(), mask1 = new Color32();
			if (settings is NPCTypeMonsterSettings) { //it's a monster settings
				NPCTypeMonsterSettings monsterSettings = (NPCTypeMonsterSettings)settings;
				albedo = monsterSettings.albedo;
				normal = monsterSettings.normal;
				special1 = monsterSettings.special;
			} else if (settings is NPCTypeNormalSettings) { //it's a normal settings
				albedo = NPCTypeNormalSettings.AlbedoTexture;
				normal = NPCTypeNormalSettings.NormalTexture;
				special1 = NPCTypeNormalSettings.SpecialTexture1;
				mask0 = ((NPCTypeNormalSettings)settings).maskColor0;
				mask1 = ((NPCTypeNormalSettings)settings).maskColor1;
			}
			else //it's a job settings
				return;

			//check if we've already loaded a matching material
			for (int i = 0; i < loadedMaterials.Count; i++) {
				LoadedMaterial jmat = loadedMaterials [i];
				// Mask alpha is not compared.
				if (jmat.Albedo == albedo && jmat.Normal == normal && jmat.SpecialTexture1 == special1
				    && jmat.mask0.r == mask0.r && jmat.mask0.g == mask0.g && jmat.mask0.b == mask0.b
				    && jmat.mask1.r == mask1.r && jmat.mask1.g == mask1.g && jmat.mask1.b == mask1.b)
				{
					perTypeMaterials [npcType.Type] = jmat;
					mat = jmat.material;
					propBlock = jmat.PropBlock;
					return;
				}
			}


			// The shader is looked up once and kept for all later materials.
			if(NPCShader == null)
			{
				NPCShader = Shader.Find("Custom/NPCShader");
            }

			lmat.material = new Material (NPCShader);
			// A path missing from the file table gives a null texture.
			lmat.material.SetTexture("_MainTex", GetTexture(albedo));
			lmat.material.SetTexture("_BumpMap", GetTexture(normal));
			lmat.material.SetTexture("_SpecialMap1", GetTexture(special1));
			lmat.material.enableInstancing = true;

			if(settings is NPCTypeNormalSettings)
			{
				NPCTypeNormalSettings settingsNormal = (NPCTypeNormalSettings)settings;
				lmat.PropBlock = new MaterialPropertyBlock();
				lmat.mask0 = settingsNormal.maskColor0;
				lmat.mask1 = settingsNormal.maskColor1;
				
				lmat.PropBlock.SetColor("_Mask0Color", settingsNormal.maskColor0);
				lmat.PropBlock.SetColor("_Mask1Color", settingsNormal.maskColor1);
			}
			
			lmat.Albedo = albedo;
			lmat.Normal = normal;
			lmat.SpecialTexture1 = special1;

			perTypeMaterials [npcType.Type] = lmat;
			loadedMaterials.Add (lmat);

			mat = lmat.material;
			propBlock = lmat.PropBlock;
		}
	}

	/// <summary>
	/// Destroys each material reached through the per-type map, then empties both caches so the
	/// next Get builds fresh materials.
	/// </summary>
	[ModLoader.ModCallback (ModLoader.EModCallbackType.OnMainMenuLoaded, "welremex.client.clearnpcmaterial")]
	static void ClearNPCMaterial ()
	{
		foreach (var npcMat in perTypeMaterials.Values) {
			UnityEngine.Object.Destroy (npcMat.material);
		}
		loadedMaterials.Clear ();
		perTypeMaterials.Clear ();
	}

	static Texture2D GetTexture (string path)
	{
		Texture2D tex;
		if (Client.FileTable.FileTable.TryGetByPath (path, out tex)) {
			return tex;
		}

		return null;
	}
}
