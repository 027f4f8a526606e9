// Stand-in for UnityEngine.Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter, Graphics and the renderer settings
// of UnityEngine.Rendering (the Unity renderer is not available here): renderers keep their mesh, material, property
// values and settings; nothing is drawn, so Graphics' draw calls draw nothing.
using UnityEngine.Rendering;

namespace UnityEngine
{
	public class Renderer : Component
	{
		MaterialPropertyBlock block = new MaterialPropertyBlock();

		public bool enabled = true;
		public Material sharedMaterial;
		public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
		public bool receiveShadows = true;
		public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
		public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
		public MotionVectorGenerationMode motionVectorGenerationMode = MotionVectorGenerationMode.Object;

		/// <summary>Keeps a copy of the block's values; null clears them, as in Unity.</summary>
		public void SetPropertyBlock(MaterialPropertyBlock properties)
		{
			if (properties == null)
			{
				block.Clear();
				return;
			}
			block.properties.CopyFrom(properties.properties);
		}

		internal override Component CloneComponent()
		{
			Renderer copy = (Renderer)base.CloneComponent();
			copy.block = new MaterialPropertyBlock();
			copy.block.properties.CopyFrom(block.properties);
			return copy;
		}
	}

	public class MeshRenderer : Renderer
	{
	}

	public class SkinnedMeshRenderer : Renderer
	{
		public Mesh sharedMesh;

		/// <summary>The skinned mesh in its current pose; with no bones here, its mesh as it is.</summary>
		public void BakeMesh(Mesh mesh)
		{
			if (sharedMesh == null)
			{
				return;
			}
			mesh.vertices = sharedMesh.vertices;
			mesh.triangles = sharedMesh.triangles;
		}
	}

	public class MeshFilter : Component
	{
		public Mesh sharedMesh;

		/// <summary>Its mesh (a new empty one when it has none, as the engine makes one).</summary>
		public Mesh mesh
		{
			get
			{
				if (sharedMesh == null)
				{
					sharedMesh = new Mesh();
				}
				return sharedMesh;
			}
			set { sharedMesh = value; }
		}
	}

	public enum MotionVectorGenerationMode
	{
		Camera = 0,
		Object = 1
	}

	/// <summary>Draw calls: nothing is drawn.</summary>
	public static class Graphics
	{
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer)
		{
		}

		public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties)
		{
		}

		public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer)
		{
		}

		/// <summary>Copies a texture's pixels into a layer of a texture array (when they have the same size and format).</summary>
		public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
		{
			Texture2D source = src as Texture2D;
			Texture2DArray target = dst as Texture2DArray;
			if (source != null && target != null)
			{
				target.CopyInto(dstElement, source.GetRawTextureData());
			}
		}
	}
}

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode
	{
		Off = 0,
		On = 1,
		TwoSided = 2
	}

	public enum LightProbeUsage
	{
		Off = 0,
		BlendProbes = 1
	}

	public enum ReflectionProbeUsage
	{
		Off = 0,
		BlendProbes = 1,
		BlendProbesAndSkybox = 2
	}

	public enum LightShadowResolution
	{
		Low = 0,
		Medium = 1,
		High = 2,
		VeryHigh = 3
	}

	public enum ReflectionProbeTimeSlicingMode
	{
		AllFacesAtOnce = 0,
		IndividualFaces = 1,
		NoTimeSlicing = 2
	}

	public enum CameraEvent
	{
		AfterLighting = 5
	}

	/// <summary>A list of rendering commands a camera runs; nothing is rendered, so the commands are not kept.</summary>
	public class CommandBuffer
	{
		public string name;

		public void Clear()
		{
		}

		public void BeginSample(string name)
		{
		}

		public void EndSample(string name)
		{
		}

		public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties)
		{
		}

		public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties)
		{
		}

		public void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
		{
		}
	}
}
