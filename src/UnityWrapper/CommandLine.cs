/*
 * Options for loading or creating a world, filled from launch arguments in UnityWrapper.Start and
 * passed to ServerManager.Initialize.
 */
using Welremex;
using UnityEngine;

public struct ServerOptions
{
	public int seedA;
	public string worldName;
	public bool monstersOn;
	public string initialSettingsType;
	public bool monstersDoubled;
	public bool monstersDayTime;
}
