/*
 * Binds settings dropdowns to video settings. Each component takes the Dropdown on its object in
 * Start and copies the current setting into it on every Update, so changes made elsewhere show up.
 * Set writes a chosen index back to the setting. Indexes map straight to enum values, except that
 * VideoPreset puts Custom at 0 and shifts the presets up by one, and VideoResolution builds its
 * options from screen modes.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Welremex.UI.Localization;

namespace Welremex.UI.SettingsMenu
{
	public class VideoPreset : MonoBehaviour
	{
		private Dropdown setting;
		/// <summary>
		/// The order matches options 1 to 7 after Custom, so dropdown index n is Presets[n - 1].
		/// </summary>
		private static List<SettingsVideo.SettingsCombination> Presets;
		List<Dropdown.OptionData> data = new List<Dropdown.OptionData>();

		private void Start()
		{
			setting = GetComponent<Dropdown>();

			data.Clear();
			data.Add(new Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitycustom")));
			data.Add(new Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitymaximum")));
			data.Add(new Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityveryhigh")));
			data.Add(new Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityhigh")));
			data.Add(new Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitymedium")));
			data.Add(new Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitylow")));
			data.Add(new Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityverylow")));
			data.Add(new Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityminimum")));
			setting.options = data;
		}

		private void Update()
		{
			// For example, if ActiveSettings equals the High preset, the match is Presets[2], so
			// the dropdown shows index 3; with no match it shows Custom.
			int matchIndex = MatchExistingToIndex();
			if (setting.value != matchIndex)
				setting.value = matchIndex;
		}

		public void Set(int value)
		{
			// Choosing Custom leaves the current settings as they are.
			if (value != 0)
				SettingsVideo.ActiveSettings = Presets[value - 1];
		}

		private static int MatchExistingToIndex()
		{
			for (int i = 0; i < Presets.Count; i++)
			{
				if (Presets[i].Equals(SettingsVideo.ActiveSettings))
					return i + 1;
			}
			return 0;
		}

		static VideoPreset()
		{
			Presets = new List<SettingsVideo.SettingsCombination>
			{
				new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.Maximum),
				new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.VeryHigh),
				new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.High),
				new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.Medium),
				new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.Low),
				new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.VeryLow),
				new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.Minimum)
			};
		}
	}

	public class VideoRagdoll : MonoBehaviour
	{
		private Dropdown setting;

		private void Start()
		{
			setting = GetComponent<Dropdown>();
		}

		private void Update()
		{
			// The dropdown's option order must follow the ERagdoll value order, since the index
			// and the enum are cast into each other.
			if (setting.value != (int)SettingsVideo.ActiveSettings.Ragdoll)
				setting.value = (int)SettingsVideo.ActiveSettings.Ragdoll;
		}

		public void Set(int value)
		{
			SettingsVideo.ActiveSettings.Ragdoll = (SettingsVideo.ERagdoll)value;
		}
	}

	public class VideoResolution : MonoBehaviour
	{
		/// <summary>
		/// Extra common sizes are merged with the modes the system reports, so they can be offered
		/// when they fit the display.
		/// </summary>
		private static List<Vector2Int> additionalResolutions;

		/// <summary>
		/// Holds the resolutions shown in the dropdown, in the same order as its options.
		/// </summary>
		private readonly List<Vector2Int> supportedResolutions = new List<Vector2Int>();

		private void Start()
		{
			RemakeList();
		}

		private void Update()
		{
			// The list is only usable in fullscreen; on switching into fullscreen, the dropdown's
			// current entry is applied once as the resolution.
			if (GetComponent<Dropdown>().interactable != SettingsVideo.FullScreen)
			{
				if (SettingsVideo.FullScreen)
					SetIndex(GetComponent<Dropdown>().value);
				GetComponent<Dropdown>().interactable = SettingsVideo.FullScreen;
			}
		}

		private void RemakeList()
		{
			supportedResolutions.Clear();
			int activeResolutionIndex = -1;
			// The set drops sizes that appear both in the reported modes and in the extra list.
			HashSet<Vector2Int> unsupportedResolutions = new HashSet<Vector2Int>(Screen.resolutions.Select(res => new Vector2Int(res.width, res.height)).Concat(additionalResolutions));
			// LINQ ordering is stable, so sorting by height and then again by width gives width
			// descending with ties by height descending: 1920x1200, 1920x1080, 1680x1050.
			List<Vector2Int> unsupportedResolutionList = unsupportedResolutions.ToList().OrderByDescending(res => res.y).OrderByDescending(res => res.x).ToList();
			for (int i = 0; i < unsupportedResolutionList.Count; i++)
			{
				Vector2Int res = unsupportedResolutionList[i];
				// Only sizes from 1024x720 up to the display's own size, inclusive, are kept.
				if (res.x < 1024 || res.x > Display.main.systemWidth)
					continue;
				if (res.y < 720 || res.y > Display.main.systemHeight)
					continue;
				// The first kept entry equal to the current screen size becomes the selected
				// index; if none match, it stays -1.
				if (res.x == Screen.width && res.y == Screen.height && activeResolutionIndex == -1)
					activeResolutionIndex = supportedResolutions.Count;
				supportedResolutions.Add(res);
			}
			List<Dropdown.OptionData> data = new List<Dropdown.OptionData>(supportedResolutions.Count);

			for (int i = 0; i < supportedResolutions.Count; i++)
			{
				Vector2Int res = supportedResolutions[i];
				data.Add(new Dropdown.OptionData(string.Format("{0}x{1}", res.x, res.y)));
			}
			GetComponent<Dropdown>().options = data;
			GetComponent<Dropdown>().value = activeResolutionIndex;
		}

		public void SetIndex(int newIndex)
		{
			// newIndex indexes the list the options were built from, so the two must stay in step;
			// RemakeList runs only in Start.
			SettingsVideo.ScreenResolution = supportedResolutions[newIndex];
		}

		static VideoResolution()
		{
			// Listed widest first; RemakeList drops entries larger than the display or below
			// 1024x720.
			additionalResolutions
				= new List<Vector2Int>
				{
					new Vector2Int(10240, 4320),
					new Vector2Int(8192, 4608),
					new Vector2Int(8192, 8192),
					new Vector2Int(7680, 4800),
					new Vector2Int(7680, 4320),
					new Vector2Int(6400, 4800),
					new Vector2Int(6400, 4096),
					new Vector2Int(5120, 4096),
					new Vector2Int(5120, 3200),
					new Vector2Int(5120, 2880),
					new Vector2Int(5120, 2160),
					new Vector2Int(4500, 3200),
					new Vector2Int(4096, 3072),
					new Vector2Int(4096, 2304),
					new Vector2Int(3840, 2400),
					new Vector2Int(3840, 2160),
					new Vector2Int(3440, 1440),
					new Vector2Int(3200, 2400),
					new Vector2Int(3200, 2048),
					new Vector2Int(3200, 1800),
					new Vector2Int(2880, 1800),
					new Vector2Int(2880, 900),
					new Vector2Int(2800, 2100),
					new Vector2Int(2736, 1824),
					new Vector2Int(2732, 2048),
					new Vector2Int(2560, 2048),
					new Vector2Int(2560, 1920),
					new Vector2Int(2560, 1800),
					new Vector2Int(2560, 1700),
					new Vector2Int(2560, 1600),
					new Vector2Int(2560, 1440),
					new Vector2Int(2560, 1080),
					new Vector2Int(2538, 1080),
					new Vector2Int(2304, 1728),
					new Vector2Int(2304, 1440),
					new Vector2Int(2160, 1440),
					new Vector2Int(2048, 1536),
					new Vector2Int(2048, 1280),
					new Vector2Int(2048, 1152),
					new Vector2Int(1920, 1440),
					new Vector2Int(1920, 1400),
					new Vector2Int(1920, 1280),
					new Vector2Int(1920, 1200),
					new Vector2Int(1920, 1080),
					new Vector2Int(1856, 1392),
					new Vector2Int(1800, 1440),
					new Vector2Int(1792, 1344),
					new Vector2Int(1776, 1000),
					new Vector2Int(1768, 992),
					new Vector2Int(1680, 1050),
					new Vector2Int(1600, 1280),
					new Vector2Int(1600, 1200),
					new Vector2Int(1600, 1024),
					new Vector2Int(1600, 900),
					new Vector2Int(1600, 768),
					new Vector2Int(1440, 1080),
					new Vector2Int(1440, 1024),
					new Vector2Int(1440, 960),
					new Vector2Int(1440, 900),
					new Vector2Int(1400, 1050),
					new Vector2Int(1366, 768),
					new Vector2Int(1334, 750),
					new Vector2Int(1280, 1024),
					new Vector2Int(1280, 960),
					new Vector2Int(1280, 854),
					new Vector2Int(1280, 800),
					new Vector2Int(1280, 768),
					new Vector2Int(1280, 720),
					new Vector2Int(1152, 900),
					new Vector2Int(1152, 864),
					new Vector2Int(1152, 768),
					new Vector2Int(1152, 720),
					new Vector2Int(1024, 768)
				};
		}
	}

	public class VideoShaderQuality : MonoBehaviour
	{
		private Dropdown setting;
		List<Dropdown.OptionData> data = new List<Dropdown.OptionData>();

		private void Start()
		{
			setting = GetComponent<Dropdown>();

			data.Clear();
			// The entry order high, medium, low gives indexes 0, 1 and 2, which are cast straight
			// to EShaderQuality.
			data.Add(new Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityhigh")));
			data.Add(new Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitymedium")));
			data.Add(new Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitylow")));
			setting.options = data;
		}

		private void Update()
		{
			if (setting.value != (int)SettingsVideo.ActiveSettings.ShaderQuality)
				setting.value = (int)SettingsVideo.ActiveSettings.ShaderQuality;
		}

		public void Set(int value)
		{
			SettingsVideo.ActiveSettings.ShaderQuality = (SettingsVideo.EShaderQuality)value;
		}
	}

	public class VideoSunShadowDistance : MonoBehaviour
	{
		Dropdown setting;

		private void Start()
		{
			setting = GetComponent<Dropdown>();
		}

		private void Update()
		{
			if (setting.value != (int)SettingsVideo.ActiveSettings.SunShadowDistance)
				setting.value = (int)SettingsVideo.ActiveSettings.SunShadowDistance;
		}

		public void Set(int value)
		{
			// The index is cast to ESunShadowQuality, so the options must follow that enum's value
			// order.
			SettingsVideo.ActiveSettings.SunShadowDistance = (SettingsVideo.ESunShadowQuality)value;
		}
	}

	public class VideoSunShadowQuality : MonoBehaviour
	{
		Dropdown setting;

		private void Start()
		{
			setting = GetComponent<Dropdown>();
		}

		private void Update()
		{
			if (setting.value != (int)SettingsVideo.ActiveSettings.SunShadowQuality)
				setting.value = (int)SettingsVideo.ActiveSettings.SunShadowQuality;
		}

		public void Set(int value)
		{
			SettingsVideo.ActiveSettings.SunShadowQuality = (SettingsVideo.ESunShadowQuality)value;
		}
	}

	public class VideoVSync : MonoBehaviour
	{
		Dropdown setting;

		private void Start()
		{
			setting = GetComponent<Dropdown>();
		}

		private void Update()
		{
			// VSync is stored as the plain dropdown index.
			if (setting.value != SettingsVideo.VSync)
				setting.value = SettingsVideo.VSync;
		}

		public void Set(int value)
		{
			SettingsVideo.VSync = value;
		}
	}
}
