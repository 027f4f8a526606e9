using BlockTypes.Builtin;
using UnityEngine;

namespace ColonySurvival.Client.IO
{
	/// <summary>
	/// The fog while the camera is under water: PlayerBody checks it each frame. Going under keeps the scene's fog
	/// settings and sets a thick blue fog; coming up puts the scene's settings back.
	/// </summary>
	public class WaterFog
	{
		static readonly Color UnderWaterColor = new Color(0.12f, 0.28f, 0.38f, 1f);
		const float UnderWaterDensity = 0.12f;

		bool isUnderWater;

		bool savedFog;
		FogMode savedMode;
		Color savedColor;
		float savedDensity;

		public void Check()
		{
			ushort type;
			bool underWater = Data.World != null
				&& Data.World.TryGetTypeAt(new Welremex.Vector3Int(PlayerBody.PositionRealCamera), out type)
				&& type == BuiltinBlocks.Water;
			if (underWater == isUnderWater)
			{
				return;
			}
			isUnderWater = underWater;
			if (underWater)
			{
				savedFog = RenderSettings.fog;
				savedMode = RenderSettings.fogMode;
				savedColor = RenderSettings.fogColor;
				savedDensity = RenderSettings.fogDensity;

				RenderSettings.fog = true;
				RenderSettings.fogMode = FogMode.Exponential;
				RenderSettings.fogColor = UnderWaterColor;
				RenderSettings.fogDensity = UnderWaterDensity;
			}
			else
			{
				RenderSettings.fog = savedFog;
				RenderSettings.fogMode = savedMode;
				RenderSettings.fogColor = savedColor;
				RenderSettings.fogDensity = savedDensity;
			}
		}
	}
}
