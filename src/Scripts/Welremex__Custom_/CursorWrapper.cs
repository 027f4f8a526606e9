/*
 * Converts Unity's cursor lock mode and visibility to CursorState flags and back; any lock mode
 * other than Locked reads as unlocked.
 */
using UnityEngine;

namespace Welremex
{
	public static class CursorWrapper
	{
		public static CursorState State
		{
			get
			{
				return (Cursor.lockState == CursorLockMode.Locked ? CursorState.Locked : 0) | (Cursor.visible ? CursorState.Visible : 0);
			}
		}

		public static void SetState(CursorState state)
		{
			CursorState state2 = State;
			// Only properties whose flag differs from the current state are written.
			if ((state2 & CursorState.Locked) != (state & CursorState.Locked))
			{
				Cursor.lockState = ((state & CursorState.Locked) != 0 ? CursorLockMode.Locked : CursorLockMode.None);
			}
			if ((state2 & CursorState.Visible) != (state & CursorState.Visible))
			{
				Cursor.visible = ((state & CursorState.Visible) != 0);
			}
		}
	}
}
