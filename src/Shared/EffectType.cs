namespace Shared
{
	/// <summary>
	/// Indicator messages that are not an icon. They share the message's first byte with NPCIndicatorType,
	/// so their values follow NPCIndicatorType's.
	/// </summary>
	public enum EffectType : byte
	{
		HealthChange = 1,
		Remove = 2
	}
}
