// Stand-in for Unity's Post-processing Stack plug-in (UnityEngine.PostProcessing; nothing is rendered here): a
// behaviour holds its profile (a blank one until the game gives another), a profile holds its effects' models, and
// each model keeps whether it is on and its settings. Instantiate copies a profile with its own models.
namespace UnityEngine.PostProcessing
{
	/// <summary>
	/// Models keep an on flag and one settings struct; a profile's CloneObject gives its copy
	/// separate models via shallow Copy, so settings are copied by value.
	/// </summary>
	public abstract class PostProcessingModel
	{
		public bool enabled;

		internal PostProcessingModel Copy()
		{
			return (PostProcessingModel)MemberwiseClone();
		}
	}

	public class AmbientOcclusionModel : PostProcessingModel
	{
		public struct Settings
		{
			public float intensity;
		}

		public Settings settings = new Settings { intensity = 1f };
	}

	public class EyeAdaptationModel : PostProcessingModel
	{
	}

	public class BloomModel : PostProcessingModel
	{
		public struct BloomSettings
		{
			public float intensity;
		}

		public struct Settings
		{
			public BloomSettings bloom;
		}

		public Settings settings = new Settings { bloom = new BloomSettings { intensity = 0.5f } };
	}

	public class DepthOfFieldModel : PostProcessingModel
	{
		public struct Settings
		{
			public float focusDistance;
		}

		public Settings settings = new Settings { focusDistance = 10f };
	}

	public class AntialiasingModel : PostProcessingModel
	{
		public enum Method
		{
			Fxaa = 0,
			Taa = 1
		}

		public enum FxaaPreset
		{
			ExtremePerformance = 0,
			Default = 2,
			ExtremeQuality = 4
		}

		public struct FxaaSettings
		{
			public FxaaPreset preset;
		}

		public struct Settings
		{
			public Method method;
			public FxaaSettings fxaaSettings;
		}

		public Settings settings = new Settings { method = Method.Fxaa, fxaaSettings = new FxaaSettings { preset = FxaaPreset.Default } };
	}

	public class PostProcessingProfile : Object
	{
		public AmbientOcclusionModel ambientOcclusion = new AmbientOcclusionModel();
		public EyeAdaptationModel eyeAdaptation = new EyeAdaptationModel();
		public BloomModel bloom = new BloomModel();
		public DepthOfFieldModel depthOfField = new DepthOfFieldModel();
		public AntialiasingModel antialiasing = new AntialiasingModel();

		internal override Object CloneObject()
		{
			PostProcessingProfile copy = (PostProcessingProfile)base.CloneObject();
			copy.ambientOcclusion = (AmbientOcclusionModel)ambientOcclusion.Copy();
			copy.eyeAdaptation = (EyeAdaptationModel)eyeAdaptation.Copy();
			copy.bloom = (BloomModel)bloom.Copy();
			copy.depthOfField = (DepthOfFieldModel)depthOfField.Copy();
			copy.antialiasing = (AntialiasingModel)antialiasing.Copy();
			return copy;
		}
	}

	public class PostProcessingBehaviour : MonoBehaviour
	{
		/// <summary>
		/// A blank profile by default here; in the plug-in this field is null until set.
		/// </summary>
		public PostProcessingProfile profile = new PostProcessingProfile { name = "profile" };
	}
}
