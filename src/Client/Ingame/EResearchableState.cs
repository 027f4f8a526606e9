namespace Shared.Science
{
	/// <summary>
	/// Where a researchable stands for the player. Researchable.CompareTo lists the higher values first: the research
	/// that can be done now, then the locked research, then the completed.
	/// </summary>
	public enum EResearchableState : byte
	{
		Invalid,
		Complete,
		Unavailable,
		Available
	}
}
