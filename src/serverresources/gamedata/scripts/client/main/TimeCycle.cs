/*
 * Keeps the TOD_Sky day cycle in step with tick counts pushed in through UpdateTime, and holds
 * shadow settings requested before a sky exists. UpdateTime records where the blend starts and
 * ends and restarts a stopwatch. Unity's per-frame Update then blends the sky's ticks from the
 * start value to the end value over one second, and after that runs them forward at the given
 * rate. The shadow setters write straight to the sky light when it exists; otherwise they store
 * the value and raise a flag for Update. Reset zeroes the start ticks on main menu load, so the
 * next UpdateTime jumps instead of blending.
 */
using static ModLoader;
using Welremex;
using System;

[ModManagerAttribute]
public class TimeCycle : UnityEngine.MonoBehaviour
{
  static long TicksNow;
  static long TicksPrevious;

  static float RealSecondsPerFakeHour;

  const float MoonRise = 23f;
  const float MoonSet = 4f;
  const float MoonTop = 1.5f;

  const float SunRise = 4f;
  const float SunSet = 23f;
  const float SunTop = 13.5f;

  static UnityEngine.Material activeSkybox;
  static System.Diagnostics.Stopwatch TimeSinceUpdate;
  static bool ShouldUpdateSettings;
  static UnityEngine.Rendering.LightShadowResolution NewShadowResolution;
  static UnityEngine.LightShadows NewShadowsState;
  static float NewShadowBias;

  static bool IsSun
  {
    get { return TOD_Sky.Instance.IsDay; }
  }

  public static void SetShadowResolution(UnityEngine.Rendering.LightShadowResolution shadowRes)
  {
    if (TOD_Sky.Instance == null)
    {
      ShouldUpdateSettings = true;
      NewShadowResolution = shadowRes;
      return;
    }

    TOD_Sky.Instance.Components.LightSource.shadowResolution = shadowRes;
  }

  public static void SetShadows(UnityEngine.LightShadows state)
  {
    if (TOD_Sky.Instance == null)
    {
      ShouldUpdateSettings = true;
      NewShadowsState = state;
      return;
    }

    TOD_Sky.Instance.Components.LightSource.shadows = state;
  }

  public static void SetShadowBias(float bias)
  {
    if (TOD_Sky.Instance == null)
    {
      ShouldUpdateSettings = true;
      NewShadowBias = bias;
      return;
    }

    TOD_Sky.Instance.Components.LightSource.shadowBias = bias;
  }

  public static void UpdateTime(long ticks, float secondsPerHour)
  {
    // On the first call, or with no sky, the blend starts at the received ticks, so there is
    // nothing to blend. Otherwise it starts from where the sky currently shows, which may already
    // be past the last target.
    if (TicksPrevious == 0 || TOD_Sky.Instance == null)
    {
      TicksPrevious = ticks;
    }
    else
    {
      TicksPrevious = TOD_Sky.Instance.Cycle.Ticks;
    }

    TicksNow = ticks;

    RealSecondsPerFakeHour = secondsPerHour;

    if (TimeSinceUpdate == null)
    {
      TimeSinceUpdate = new System.Diagnostics.Stopwatch();
    }

    TimeSinceUpdate.Reset();
    TimeSinceUpdate.Start();

    // A gap over three in-game hours (3 × 36,000,000,000 ticks) jumps straight to the new time
    // instead of sweeping across it.
    if (Welremex.Math.Abs(TicksNow - TicksPrevious) > TimeSpan.TicksPerHour * 3)
    {
      TicksPrevious = TicksNow;
    }
  }

  void Update()
  {
    // Applies the values the setters stored while no sky existed.
    if (ShouldUpdateSettings)
    {
      TOD_Sky.Instance.Components.LightSource.shadowResolution = NewShadowResolution;
      TOD_Sky.Instance.Components.LightSource.shadows = NewShadowsState;
      TOD_Sky.Instance.Components.LightSource.shadowBias = NewShadowBias;

      ShouldUpdateSettings = false;
    }

    if (TimeSinceUpdate != null && TimeSinceUpdate.IsRunning)
    {
      double LastUpdateTimespan = TimeSinceUpdate.Elapsed.TotalSeconds;
      if (LastUpdateTimespan >= 1)
      {
        // The first second is spent reaching TicksNow, so extrapolation counts from there. With 60
        // seconds per hour and 31 s elapsed, it adds (31 − 1) / 60 = 0.5 hour.
        TOD_Sky.Instance.Cycle.Ticks = TicksNow + (long)((double)TimeSpan.TicksPerHour * (LastUpdateTimespan - 1) * (1 / RealSecondsPerFakeHour));
      }
      else
      {
        // Elapsed seconds below one serve as the lerp factor, giving a linear move from previous
        // to new.
        TOD_Sky.Instance.Cycle.Ticks = (long)Welremex.Math.Lerp((double)TicksPrevious, (double)TicksNow, LastUpdateTimespan);
      }

      DebugStats.SetStat(DebugStats.NumberType.TimeSinceHeartBeat, LastUpdateTimespan);
    }

    DebugStats.SetStat(DebugStats.NumberType.DayTime, TOD_Sky.Instance.Cycle.Hour);
  }

  /// <summary>
  /// After zeroing, the next UpdateTime uses the received ticks as both ends of the blend.
  /// </summary>
  [ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.client.resettime")]
  static void Reset()
  {
    TicksPrevious = 0;
  }
}
