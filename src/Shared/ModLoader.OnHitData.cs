using Welremex;

public static partial class ModLoader
{
	/// <summary>
	/// What an OnPlayerHit callback is given: the hit, and the damage that it results in, which the callback may change.
	/// </summary>
	public class OnHitData
	{
		public enum EHitSourceType
		{
			None,
			PlayerClick,
			PlayerProjectile,
			FallDamage
		}

		public static ThreadedObjectPool<OnHitData> ObjectPool = new ThreadedObjectPool<OnHitData>(null, 10, null, null);

		public float HitDamage;
		public float ResultDamage;
		public EHitSourceType HitSourceType;
		public object HitSourceObject;
	}
}
