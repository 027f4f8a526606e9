/*
 * Represents one research entry from the server: the items each iteration costs, how many
 * iterations it takes, and which other entries must be finished first. It is read with dependency
 * keys only, and ResolveDependencies then swaps those keys for object references. The item counts,
 * CheckState and CompareTo all walk that resolved list, so they must not run before it.
 * SetProgress stores server progress and reports certain finished keys as platform stats,
 * CheckState derives the state, and CompareTo orders entries.
 */
using System;
using System.Collections.Generic;
using static ModLoader;
using Welremex;
using Shared;
using Shared.Science;
using UnityEngine;

namespace Client.Science
{
    public class Researchable : IComparable<Researchable>
    {
        string key, icon;
        EResearchableState state;
        List<InventoryItem> requirementsPerIteration;
        List<Researchable> dependencies;

        int iterations, progress;

        /// <summary>
        /// Holds the dependency keys from construction until ResolveDependencies, which sets this
        /// field to null.
        /// </summary>
        List<string> dependenciesUnresolved;

        /// <summary>
        /// The stream holds, in order: key, icon, iteration count, a count of requirement pairs
        /// (item id and amount), then a count of dependency keys followed by the keys.
        /// </summary>
        public Researchable(ByteReader reader)
        {
            key = reader.ReadString();
            icon = reader.ReadString();
            iterations = (int)reader.ReadVariableUInt();

            int count = (int)reader.ReadVariableUInt();
            requirementsPerIteration = new List<InventoryItem>(count);
            for (int r = 0; r < count; r++)
                requirementsPerIteration.Add(new InventoryItem(reader.ReadVariableUShort(), (int)reader.ReadVariableUInt()));

            count = (int)reader.ReadVariableUInt();
            dependenciesUnresolved = new List<string>(count);
            for (int d = 0; d < count; d++)
                dependenciesUnresolved.Add(reader.ReadString());
        }

        /// <summary>
        /// Built on first use as key + ".name" and key + ".description", then reused on later
        /// calls.
        /// </summary>
        string cached_translationkey, cached_translationdescription;

        /// <summary>
        /// For translation
        /// </summary>
        public string TranslationKey
        {
            get
            {
                if (cached_translationkey == null)
                    cached_translationkey = key + ".name";
                return cached_translationkey;
            }
        }

        /// <summary>
        /// For translation
        /// </summary>
        public string TranslationDescription
        {
            get
            {
                if (cached_translationdescription == null)
                    cached_translationdescription = key + ".description";
                return cached_translationdescription;
            }
        }

        /// <summary>
        /// Named key for this researchable
        /// </summary>
        public string Key
        {
            get
            {
                return key;
            }
        }

        public string Icon
        {
            get
            {
                return icon;
            }
        }

        public List<Researchable> Dependencies
        {
            get
            {
                return dependencies;
            }
        }

        public List<InventoryItem> Requirements
        {
            get
            {
                return requirementsPerIteration;
            }
        }

        public EResearchableState State
        {
            get
            {
                return state;
            }
        }

        public int Iterations
        {
            get
            {
                return iterations;
            }
        }

        public int Progress
        {
            get
            {
                return progress;
            }
        }

        public bool IsComplete
        {
            get
            {
                return progress >= iterations;
            }
        }

        /// <summary>
        /// Adds up the per-iteration amounts, multiplies by iterations, then adds each dependency's
        /// own total recursively. For example, amounts 3 and 2 over 4 iterations give 20, and a
        /// dependency needing 10 brings this to 30. A dependency reached through two paths is
        /// counted twice, and the graph must have no cycles.
        /// </summary>
        public int ItemsNeededTotal
        {
            get
            {
                int total = 0;
                for (int i = 0; i < requirementsPerIteration.Count; i++)
                    total += requirementsPerIteration[i].Amount;
                total *= iterations;

                for (int i = 0; i < dependencies.Count; i++)
                    total += dependencies[i].ItemsNeededTotal;
                return total;
            }
        }

        /// <summary>
        /// Follows the same walk, scaled by the iterations still left. In the example above at
        /// progress 1, this entry adds 5 × 3 = 15. Each dependency adds its own remainder, which is
        /// 0 once that dependency is complete.
        /// </summary>
        public int ItemsNeededLeft
        {
            get
            {
                if (IsComplete)
                    return 0;

                int total = 0;
                for (int i = 0; i < requirementsPerIteration.Count; i++)
                    total += requirementsPerIteration[i].Amount;
                total *= iterations - progress;

                for (int i = 0; i < dependencies.Count; i++)
                    total += dependencies[i].ItemsNeededLeft;
                return total;
            }
        }

        /// <summary>
        /// Keys that the manager does not know are dropped without notice, so an unknown
        /// prerequisite never blocks availability.
        /// </summary>
        public void ResolveDependencies(ScienceManager manager)
        {
            dependencies = new List<Researchable>(dependenciesUnresolved.Count);
            for (int i = 0; i < dependenciesUnresolved.Count; i++)
            {
                Researchable researchable = manager.GetResearchable(dependenciesUnresolved[i]);
                if (researchable != null)
                    dependencies.Add(researchable);
            }
            dependenciesUnresolved = null;
        }

        /// <summary>
        /// Whenever progress reaches the iteration count for one of the listed keys, the matching
        /// stat is set to 1. The stat is set again on every later update while the entry stays
        /// complete.
        /// </summary>
        public void SetProgress(int progress)
        {
            this.progress = progress;

            if (IsComplete)
            {
                switch (key)
                {
                    case "welremex.baseresearch.healthregensize4":
                        SteamManager.StatsManager.SetStat("UnlockedHealthRegenSize4", 1);
                        break;
                    case "welremex.baseresearch.healthsize1":
                        SteamManager.StatsManager.SetStat("UnlockedHealthSize1", 1);
                        break;
                    case "welremex.baseresearch.bronzeanvil":
                        SteamManager.StatsManager.SetStat("UnlockedBronzeAnvil", 1);
                        break;
                    case "welremex.baseresearch.bloomery":
                        SteamManager.StatsManager.SetStat("UnlockedBloomery", 1);
                        break;
                    case "welremex.baseresearch.sciencebagadvanced":
                        SteamManager.StatsManager.SetStat("UnlockedAdvancedScienceBag", 1);
                        break;
                    case "welremex.baseresearch.bannerradius5":
                        SteamManager.StatsManager.SetStat("UnlockedBannerRange5", 1);
                        break;
                    case "welremex.baseresearch.archery":
                        SteamManager.StatsManager.SetStat("UnlockedArchery", 1);
                        break;
                    case "welremex.baseresearch.stonemasonworkbench":
                        SteamManager.StatsManager.SetStat("UnlockedStonemason", 1);
                        break;
                    case "welremex.baseresearch.dyertable":
                        SteamManager.StatsManager.SetStat("UnlockedDyer", 1);
                        break;
                    case "welremex.baseresearch.lantern":
                        SteamManager.StatsManager.SetStat("UnlockedLantern", 1);
                        break;
                    case "welremex.baseresearch.constructiondigger":
                        SteamManager.StatsManager.SetStat("UnlockedDigger", 1);
                        break;
                    case "welremex.baseresearch.constructiondiggersize5":
                        SteamManager.StatsManager.SetStat("UnlockedDiggerSize5", 1);
                        break;
                }
            }
        }

        /// <summary>
        /// Reads each dependency's completion through IsComplete rather than through its state, so
        /// the result does not depend on which entry is checked first. Returns true only when the
        /// state changed.
        /// </summary>
        public bool CheckState()
        {
            EResearchableState newState = EResearchableState.Invalid;

            if (IsComplete)
            {
                newState = EResearchableState.Complete;
            }
            else
            {
                newState = EResearchableState.Available;
                for (int i = 0; i < dependencies.Count; i++)
                {
                    if (!dependencies[i].IsComplete)
                    {
                        newState = EResearchableState.Unavailable;
                        break;
                    }
                }
            }

            if (state != newState)
            {
                state = newState;
                return true;
            }
            return false;
        }

        static Dictionary<string, int> dd;

        /// <summary>
        /// Entries with a higher state value sort first. Within one state, smaller item counts come
        /// first, using the full total for complete entries and the remaining count for all others.
        /// </summary>
        public int CompareTo(Researchable other)
        {
            if (state > other.state)
                return -1;
            if (state < other.state)
                return 1;

            int sizeThis = 0, sizeOther = 0;

            if (state == EResearchableState.Complete)
            {
                sizeThis = ItemsNeededTotal;
                sizeOther = other.ItemsNeededTotal;
            }
            else
            {
                sizeThis = ItemsNeededLeft;
                sizeOther = other.ItemsNeededLeft;
            }

            if (sizeThis < sizeOther)
                return -1;
            if (sizeThis > sizeOther)
                return 1;
            return 0;
        }
    }
}
