/*
 * Keeps the list of live selections so that an origin shift can reposition all of them and Clear
 * can destroy all of them; Selection adds and removes itself here.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Welremex.Selecting
{
    [ModLoader.ModManager]
    public static class SelectionTracker
    {
        static List<Selection> collection = new List<Selection>();

        /// <summary>
        /// Registered with the mod loader for origin-shift events. Null entries are skipped because
        /// Unity objects compare equal to null once destroyed.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnOriginShift, "welremex.client.selectionoriginshift")]
        static void OnOriginShift(Vector3Int shift)
        {
            for (int i = 0; i < collection.Count; i++)
            {
                if (collection[i] != null)
                    collection[i].UpdatePosition();
            }
        }

        public static void Clear()
        {
            for (int i = 0; i < collection.Count; i++)
            {
                if (collection[i] != null)
                    collection[i].OnDestroy();
            }
            collection.Clear();
        }

        public static void Add(Selection selection)
        {
            // Adding is idempotent, so the same selection is never listed twice.
            if (!collection.Contains(selection))
                collection.Add(selection);
        }

        public static void Remove(Selection selection)
        {
            collection.Remove(selection);
        }
    }
}
