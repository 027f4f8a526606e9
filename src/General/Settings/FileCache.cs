/*
 * Per-process cache of parsed settings files, keyed by file path. Add replaces any earlier node
 * for the same path. Callers get the cached node itself, so values set through one holder are seen
 * by every other holder of that file.
 */
using System.Collections.Generic;
using Welremex.JSON;

namespace General.Settings
{
    static class FileCache
    {
        static readonly Dictionary<string, JSONNode> CachedSettings = new Dictionary<string, JSONNode>();

        public static bool TryGet(string file, out JSONNode node)
        {
            return CachedSettings.TryGetValue(file, out node);
        }

        public static void Add(string file, JSONNode node)
        {
            CachedSettings[file] = node;
        }

        /// <summary>
        /// Also would clear any memory data!
        /// </summary>
        public static void Clear()
        {
            CachedSettings.Clear();
        }
    }
}
