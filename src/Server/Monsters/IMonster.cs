/*
 * Contracts for a monster and for a monster spawner. The monster has a position, health and speed,
 * is updated each tick and takes hits and ragdolls. It can also carry an optional dictionary of
 * temporary values. The spawner is simply updated each tick.
 */
using Welremex;
using Welremex.Collections;
using UnityEngine;

namespace Server.Monsters
{
	public interface IMonster
	{
		Vector3 Position { get; }
		Vector3 PositionToAimFor { get; }
		Players.Player OriginalGoal { get; }
		int ID { get; }
		bool IsValid { get; }
		float TotalHealth { get; }
		float CurrentHealth { get; }
		float MovementSpeed { get; }
		/// <summary>
		/// True if the Monster should be removed.
		/// </summary>
		bool Update();

		void OnDiscard();

		void OnHit(float damage, object hitSource = null, ModLoader.OnHitData.EHitSourceType hitSourceType = ModLoader.OnHitData.EHitSourceType.None);

		void OnRagdoll();

		BoxedDictionary GetTempValues(bool allocateIfNull = false);
		void SetTempValues(BoxedDictionary dict);
	}

	public interface IMonsterSpawner
	{
		void Update();
	}
}
