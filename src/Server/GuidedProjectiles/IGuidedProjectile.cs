/*
 * Contracts for projectiles that are advanced by a time step on each update, and for objects whose
 * position they can target.
 */
using UnityEngine;

namespace Server.GuidedProjectiles
{
	public interface IGuidedProjectile
	{
		GuidedProjectileID ID { get; }
		Vector3 Position { get; }
		bool Update (float deltaTime);
	}

	public interface IGuidedProjectileTargetable
	{
		Vector3 Position { get; }
	}
}
