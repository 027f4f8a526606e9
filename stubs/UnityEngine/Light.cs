// Stand-in for UnityEngine.Light (the Unity renderer is not available here): a light keeps its settings; nothing is lit.
using UnityEngine.Rendering;

namespace UnityEngine
{
	public class Light : Behaviour
	{
		public Color color = Color.white;
		public float intensity = 1f;
		public float range = 10f;
		public LightShadows shadows;
		public LightShadowResolution shadowResolution;
		public float shadowBias = 0.05f;
	}

	public enum LightShadows
	{
		None = 0,
		Hard = 1,
		Soft = 2
	}
}
