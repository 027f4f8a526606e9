/*
 * Holds the world origin that separates real world coordinates from fake scene coordinates: fake
 * equals real minus origin. The conversion methods add or subtract it in integer or float form.
 * SetOriginTo snaps the origin to multiples of 16 around a position without notifying anyone.
 * ShiftOrigin moves the origin by an offset, fires OnOriginShift so holders of fake positions can
 * subtract the shift, and then tells the world.
 */
using UnityEngine;
using Welremex;
public static class FloatingOrigin
{
	public static Vector3Int Origin {
		get {
			return origin;
		}
	}

	public static Vector3 OriginFloats {
		get {
			return originFloats;
		}
	}

	public static Vector3Int FakeToReal(Vector3Int floatingPoint)
	{
		floatingPoint.x += origin.x;
		floatingPoint.y += origin.y;
		floatingPoint.z += origin.z;
		return floatingPoint;
	}

	public static Vector3 FakeToReal(Vector3 floatingPoint)
	{
		floatingPoint.x += originFloats.x;
		floatingPoint.y += originFloats.y;
		floatingPoint.z += originFloats.z;
		return floatingPoint;
	}

	public static Vector3Int RealToFake(Vector3Int worldPoint)
	{
		worldPoint.x -= origin.x;
		worldPoint.y -= origin.y;
		worldPoint.z -= origin.z;
		return worldPoint;
	}

	public static Vector3 RealToFake(Vector3 floatingPoint)
	{
		floatingPoint.x -= originFloats.x;
		floatingPoint.y -= originFloats.y;
		floatingPoint.z -= originFloats.z;
		return floatingPoint;
	}

	/// <summary>
	/// Each axis ends as a multiple of 16, leaving a remainder in (0, 16]. For example, x = 40
	/// gives origin 32 and x = -5 gives -16. With x = 16 the value drops to 0 and then climbs back,
	/// giving origin 0.
	/// </summary>
	public static void SetOriginTo(Vector3 position)
	{		
		origin = Vector3Int.zero;

		while (position.x >= 16) {
			origin.x += 16;
			position.x -= 16;
		}
		while (position.x <= 0) {
			origin.x -= 16;
			position.x += 16;
		}

		while (position.y >= 16) {
			origin.y += 16;
			position.y -= 16;
		}
		while (position.y <= 0) {
			origin.y -= 16;
			position.y += 16;
		}

		while (position.z >= 16) {
			origin.z += 16;
			position.z -= 16;
		}
		while (position.z <= 0) {
			origin.z -= 16;
			position.z += 16;
		}

		originFloats = origin.Vector;
		Log.Write("[Floating Origin] Set origin to {0}", origin);
	}

	public static void ShiftOrigin(Vector3Int shift)
	{
		// Both origin fields are updated before the callbacks fire, so listeners that convert
		// positions already see the new origin.
		origin += shift;
		originFloats = origin.Vector;
		ModLoader.TriggerCallbacks (ModLoader.EModCallbackType.OnOriginShift, shift);
		if (Data.World != null) {
			Data.World.OnNewOrigin ();
		}
	}

	private static Vector3Int origin = Vector3Int.zero;
	private static Vector3 originFloats = Vector3.zero;
}
