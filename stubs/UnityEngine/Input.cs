// Stand-in for UnityEngine.Input, KeyCode, Cursor and CursorLockMode (the Unity engine is not available here): no
// keyboard, mouse or window is attached, so the mouse stays at (0, 0), and no key is down and every axis is 0, unless a
// test sets them with these setters (they are not part of Unity's Input):
//   Input.SetKey(KeyCode key, bool down)   holds a key (mouse buttons are KeyCode.Mouse0 ...) down or lets it go;
//                                          GetKeyDown answers true from the press to the end of the next frame the loop runs
//   Input.SetAxis(string axisName, float value)   what GetAxis and GetAxisRaw answer for the axis ("Mouse X" ...)
//   Input.Reset()                          lets every key go and sets the axes back to 0
using System.Collections.Generic;

namespace UnityEngine
{
	public static class Input
	{
		static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
		static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
		static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

		public static bool GetKey(KeyCode key)
		{
			lock (held)
			{
				return held.Contains(key);
			}
		}

		public static bool GetKeyDown(KeyCode key)
		{
			lock (held)
			{
				return pressed.Contains(key);
			}
		}

		/// <summary>Whether a key or mouse button is held down.</summary>
		public static bool anyKey
		{
			get
			{
				lock (held)
				{
					return held.Count > 0;
				}
			}
		}

		public static float GetAxis(string axisName)
		{
			lock (held)
			{
				float value;
				return axes.TryGetValue(axisName, out value) ? value : 0f;
			}
		}

		public static float GetAxisRaw(string axisName)
		{
			return GetAxis(axisName);
		}

		public static Vector3 mousePosition
		{
			get { return Vector3.zero; }
		}

		/// <summary>Test setter: holds key down (true) or lets it go (false).</summary>
		public static void SetKey(KeyCode key, bool down)
		{
			lock (held)
			{
				if (down && held.Add(key))
				{
					pressed.Add(key);
				}
				else if (!down)
				{
					held.Remove(key);
					pressed.Remove(key);
				}
			}
		}

		/// <summary>Test setter: the value of an axis.</summary>
		public static void SetAxis(string axisName, float value)
		{
			lock (held)
			{
				axes[axisName] = value;
			}
		}

		/// <summary>Test setter: no key down, every axis 0.</summary>
		public static void Reset()
		{
			lock (held)
			{
				held.Clear();
				pressed.Clear();
				axes.Clear();
			}
		}

		/// <summary>The end of a frame: keys pressed before it are no longer "down", only held.</summary>
		internal static void EndFrame()
		{
			lock (held)
			{
				pressed.Clear();
			}
		}
	}

	/// <summary>The keys the game names, with Unity's values.</summary>
	public enum KeyCode
	{
		None = 0,
		Escape = 27,
		Space = 32,
		Alpha0 = 48,
		Alpha1 = 49,
		Alpha2 = 50,
		Alpha3 = 51,
		Alpha4 = 52,
		Alpha5 = 53,
		Alpha6 = 54,
		Alpha7 = 55,
		Alpha8 = 56,
		Alpha9 = 57,
		A = 97,
		D = 100,
		F = 102,
		G = 103,
		I = 105,
		Q = 113,
		R = 114,
		S = 115,
		T = 116,
		W = 119,
		Z = 122,
		KeypadMultiply = 268,
		KeypadMinus = 269,
		KeypadPlus = 270,
		F1 = 282,
		F4 = 285,
		F5 = 286,
		F6 = 287,
		F7 = 288,
		F8 = 289,
		F9 = 290,
		F10 = 291,
		F11 = 292,
		LeftShift = 304,
		LeftControl = 306,
		LeftAlt = 308,
		Mouse0 = 323,
		Mouse1 = 324
	}

	public static class Cursor
	{
		public static CursorLockMode lockState { get; set; }

		public static bool visible { get; set; } = true;
	}

	public enum CursorLockMode
	{
		None = 0,
		Locked = 1
	}
}
