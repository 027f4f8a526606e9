namespace Server.Science
{
    /// <summary>
    /// Reason for researchable completion.
    /// </summary>
    public enum EResearchCompletionReason
    {
        /// <summary>
        /// Player completed the research.
        /// </summary>
        ProgressCompleted,

        /// <summary>
        /// Player was loaded already having completed the research.
        /// </summary>
        Loaded
    }
}
