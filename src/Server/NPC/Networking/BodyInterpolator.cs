/*
 * Smooths a body between network samples. It keeps the last three positions and rotations and the
 * arrival times of the two newest, then blends two lerps each frame.
 */
using System;
using Welremex;
using UnityEngine;

public struct BodyInterpolator
{
	private Vector3 position0;
	private Vector3 position1;
	private Vector3 position2;
	private Quaternion rotation0;
	private Quaternion rotation1;
	private Quaternion rotation2;
	private float updateTime;
	private double update1;
	private double update2;

	public BodyInterpolator (float updateTime)
	{
		// Rotations start as identity rather than the all-zero default.
		this = default(BodyInterpolator);
		this.updateTime = updateTime;
		this.rotation0 = Quaternion.identity;
		this.rotation1 = Quaternion.identity;
		this.rotation2 = Quaternion.identity;
	}

	public float LastDifferenceMagnitude
	{
		get
		{
			return (this.position2 - this.position1).magnitude;
		}
	}

	public double TimeSinceUpdate
	{
		get
		{
			return Welremex.Time.SecondsSinceStartDoubleThisFrame - this.update2;
		}
	}

	/// <summary>
	/// Shifts each sample down one slot and puts the newest in slot 2, stamped with the current
	/// frame time.
	/// </summary>
	public void AddUpdate(Vector3 position, Quaternion rotation)
	{
		this.position0 = this.position1;
		this.position1 = this.position2;
		this.position2 = position;
		this.rotation0 = this.rotation1;
		this.rotation1 = this.rotation2;
		this.rotation2 = rotation;
		this.update1 = this.update2;
		this.update2 = Welremex.Time.SecondsSinceStartDoubleThisFrame;
	}

	/// <summary>
	/// This position-only update leaves rotation2 unchanged, so rotations 1 and 2 become equal.
	/// </summary>
	public void AddUpdate(Vector3 position)
	{
		this.position0 = this.position1;
		this.position1 = this.position2;
		this.position2 = position;
		this.rotation0 = this.rotation1;
		this.rotation1 = this.rotation2;
		this.update1 = this.update2;
		this.update2 = Welremex.Time.SecondsSinceStartDoubleThisFrame;
	}

	public float ApplyInterpolation(double timeNow, Transform transform)
	{
		// These are fractions of updateTime since the two newest samples. With updateTime 0.16,
		// 0.08 s after the newest sample percentP2toNow is 0.5. The blended position is converted
		// to floating-origin space, and the returned fraction lets callers expire stale bodies.
		float percentP2toNow = (float)(timeNow - this.update2) / this.updateTime;
		float percentP1toNow = (float)(timeNow - this.update1) / this.updateTime;
		Vector3 p2 = Welremex.Math.Lerp(this.position1, this.position2, percentP2toNow);
		Vector3 p1 = Welremex.Math.Lerp(this.position0, this.position1, percentP1toNow);
		transform.localPosition = FloatingOrigin.RealToFake(Welremex.Math.Lerp(p1, p2, percentP2toNow));
		Quaternion r2 = Welremex.Math.Lerp(this.rotation1, this.rotation2, percentP2toNow);
		Quaternion r1 = Welremex.Math.Lerp(this.rotation0, this.rotation1, percentP1toNow);
		transform.localRotation = Welremex.Math.Lerp(r1, r2, percentP2toNow);
		return percentP2toNow;
	}
}
