// Stand-in for the Time of Day plug-in (TOD_Sky, TOD_Scattering; nothing is rendered here): the sky keeps its cycle
// (the date and hour), its light source and its reflection settings; whether it is day is computed from the sun's
// height over the horizon, as the plug-in does. TOD_Sky.Instance is the sky enabled last, or null when there is none.
using System;
using UnityEngine;
using UnityEngine.Rendering;

public enum TOD_ReflectionType
{
	None = 0,
	Cubemap = 1
}

/// <summary>The date and hour of the sky's day cycle.</summary>
public class TOD_CycleParameters
{
	public float Hour = 12f;
	public int Day = 15;
	public int Month = 6;
	public int Year = 2000;

	/// <summary>The date and hour as DateTime ticks.</summary>
	public long Ticks
	{
		get { return new DateTime(Year, Month, Day).AddHours(Hour).Ticks; }
		set
		{
			DateTime time = new DateTime(value);
			Year = time.Year;
			Month = time.Month;
			Day = time.Day;
			Hour = (float)time.TimeOfDay.TotalHours;
		}
	}
}

public class TOD_ReflectionParameters
{
	public TOD_ReflectionType Mode = TOD_ReflectionType.None;
	public int CullingMask;
	public ReflectionProbeTimeSlicingMode TimeSlicing = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
	public float UpdateInterval = 1f;
}

/// <summary>The objects that make up the sky: its sun light.</summary>
public class TOD_Components
{
	public Light LightSource;
}

public class TOD_Sky : MonoBehaviour
{
	public static TOD_Sky Instance { get; private set; }

	public TOD_CycleParameters Cycle = new TOD_CycleParameters();
	public TOD_ReflectionParameters Reflection = new TOD_ReflectionParameters();
	public TOD_Components Components = new TOD_Components();

	/// <summary>Whether the sun is above the horizon.</summary>
	public bool IsDay
	{
		get { return SunAltitude() > 0.0; }
	}

	/// <summary>
	/// The sun's height over the horizon in radians, at the plug-in's default place (latitude, longitude and UTC offset
	/// 0): declination by the day of the year, hour angle by the hour.
	/// </summary>
	double SunAltitude()
	{
		DateTime date = new DateTime(Cycle.Ticks);
		double declination = -23.44 * Math.PI / 180.0 * Math.Cos(2.0 * Math.PI / 365.0 * (date.DayOfYear + 10));
		double hourAngle = (Cycle.Hour - 12.0) * 15.0 * Math.PI / 180.0;
		return Math.Asin(Math.Cos(declination) * Math.Cos(hourAngle));
	}

	void Awake()
	{
		GameObject light = new GameObject("Light");
		light.transform.SetParent(transform, false);
		Components.LightSource = light.AddComponent<Light>();
	}

	void OnEnable()
	{
		Instance = this;
	}

	void OnDisable()
	{
		if (Instance == this)
		{
			Instance = null;
		}
	}
}

/// <summary>The sky's light scattering effect on a camera.</summary>
public class TOD_Scattering : MonoBehaviour
{
	public float GlobalDensity = 0.001f;
}
