/*
 * Defines the result codes a path search can return, a three-way up/straight/down traversal kind,
 * a one-byte connection field for a pathing node, and a combinable flag set of detailed path
 * search outcomes.
 */
using System;
using NPC;
using Welremex;
using Server.AI;
using Welremex.Threading;
using UnityEngine;
using System.Security.Cryptography;

namespace Server.AI
{
	public enum EPathFindingResult : byte
	{
		None = 0,
		Success,
		NotLoaded,
		Fail,
		DirtyChunks,
		OutOfRange
	}

	public enum Traversability : byte
	{
		None = 0,
		Up,
		Straight,
		Down
	}

	/// <summary>
	/// Each of the four directions takes two bits: Left uses bits 0-1, Right bits 2-3, Forward bits
	/// 4-5 and Back bits 6-7, with 1 meaning down, 2 forward and 3 up. For example, RightUp is 3
	/// shifted by 2, which is 12. Because up fills both bits, a direction is read as (value &amp;
	/// Mask) compared to Down, Forward or Up.
	/// </summary>
	[Flags]
	public enum EDataListNodeConnection : byte
	{
		None = 0,
		LeftDown = 1,
		LeftForward = 2,
		LeftUp = 3,

		LeftMask = 3,

		RightDown = 4,
		RightForward = 8,
		RightUp = 12,

		RightMask = 12,

		ForwardDown = 16,
		ForwardForward = 32,
		ForwardUp = 48,

		ForwardMask = 48,

		BackDown = 64,
		BackForward = 128,
		BackUp = 192,

		BackMask = 192,

		// the names DefaultPathFinder uses
		LeftNone = None, RightNone = None, ForwardNone = None, BackNone = None,
		LeftConnectionMask = LeftMask, RightConnectionMask = RightMask, ForwardConnectionMask = ForwardMask, BackConnectionMask = BackMask,
		LeftRightDirectMask = LeftMask | RightMask,
		ForBacDirectMask = ForwardMask | BackMask
	}

	/// <summary>
	/// Each value is a separate bit, so one result can carry several outcomes, such as Success
	/// together with PathThroughNull.
	/// </summary>
	[Flags]
	public enum EPrecisePathFindingResult
	{
		None = 0,
		Success = 1,
		PathThroughNull = 2,
		PartialSuccessGoalNotFound = 4,
		Disaster = 8,
		PathUnloaded = 16
	}
}
