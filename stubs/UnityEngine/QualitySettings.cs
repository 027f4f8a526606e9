// Stand-in for UnityEngine.QualitySettings and SystemInfo (the Unity renderer is not available here): the quality
// settings keep what the game sets; the graphics device is the engine's null device (no GPU: nothing is drawn), which
// supports none of the optional features.
namespace UnityEngine
{
	public static class QualitySettings
	{
		public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
		public static int vSyncCount { get; set; } = 1;
		public static float shadowDistance { get; set; } = 150f;
		public static int shadowCascades { get; set; } = 4;
		public static float shadowCascade2Split { get; set; } = 1f / 3f;
		public static Vector3 shadowCascade4Split { get; set; } = new Vector3(0.067f, 0.2f, 0.467f);
	}

	public enum AnisotropicFiltering
	{
		Disable = 0,
		Enable = 1
	}

	public static class SystemInfo
	{
		public static string graphicsDeviceVersion
		{
			get { return "NULL 1.0 [1.0]"; }
		}

		public static bool supports2DArrayTextures
		{
			get { return false; }
		}

		public static bool supports3DTextures
		{
			get { return false; }
		}

		public static bool supportsComputeShaders
		{
			get { return false; }
		}

		public static bool supportsInstancing
		{
			get { return false; }
		}
	}
}
