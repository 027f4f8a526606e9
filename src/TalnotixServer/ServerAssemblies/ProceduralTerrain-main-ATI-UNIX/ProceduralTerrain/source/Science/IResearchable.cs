using System.Collections.Generic;

namespace Server.Science
{
    /// <summary>
    /// Interface for researchable objects.
    /// </summary>
    public interface IResearchable
    {
        /// <summary>
        /// Gets the key of this researchable object.
        /// </summary>
        /// <returns>The unique key.</returns>
        string GetKey();

        /// <summary>
        /// Gets the material key for the icon of this researchable object.
        /// </summary>
        string GetIcon();

        /// <summary>
        /// Gets the list of researchable dependency keys.
        /// </summary>
        IList<string> GetDependencies();

        /// <summary>
        /// Gets the list of science cost requirements for the whole research.
        /// </summary>
        IList<InventoryItem> GetScienceRequirements();

        /// <summary>
        /// Gets the number of times this researchable object can be researched.
        /// </summary>
        int GetResearchIterationCount();

        /// <summary>
        /// Called when the research is completed.
        /// </summary>
        void OnResearchComplete(ScienceManagerPlayer manager, EResearchCompletionReason reason);
    }
}
