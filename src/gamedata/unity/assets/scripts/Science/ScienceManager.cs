/*
 * Owns the client's list of research entries and applies the player's progress sent by the server.
 * The constructor parses every entry, resolves dependency keys once all entries are known and
 * hands the list to the UI. ReceivePersonal then takes either a full snapshot or a delta; a delta
 * that arrives before any snapshot triggers a request for full data instead. Both paths update
 * progress, track the active entry, recompute states and mark the UI dirty.
 */
using System.Collections.Generic;

using static ModLoader;

using Welremex;

using Shared;

namespace Client.Science
{
    public class ScienceManager
    {
        List<Researchable> researchables;
        Dictionary<string, Researchable> researchablesDict;
        Researchable activeResearchable;
        int dataVersion;
        bool gotInitialData = false;

        /// <summary>
        /// Dependencies are resolved only after the whole list is read, so an entry may name one
        /// defined later. A repeated key makes Dictionary.Add throw.
        /// </summary>
        public ScienceManager(ByteReader compressed)
        {
            using (ByteReader reader = compressed.ReadCompressed())
            {
                int count = (int)reader.ReadVariableUInt();
                researchables = new List<Researchable>(count);
                researchablesDict = new Dictionary<string, Researchable>(count);

                while (count-- > 0)
                {
                    var researchable = new Researchable(reader);
                    researchablesDict.Add(researchable.Key, researchable);
                    researchables.Add(researchable);
                }
            }

            for (int i = 0; i < researchables.Count; i++)
                researchables[i].ResolveDependencies(this);

            Client.UI.Science.ScienceManager.RegisterResearchables(researchables);
        }

        public Researchable ActiveResearchable
        {
            get
            {
                return activeResearchable;
            }
        }

        public int DataVersion
        {
            get
            {
                return dataVersion;
            }
        }

        public bool TryGetResearchable(string key, out Researchable researchable)
        {
            return researchablesDict.TryGetValue(key, out researchable);
        }

        /// <summary>
        /// Returns null for an unknown key, which is how ResolveDependencies drops missing
        /// prerequisites.
        /// </summary>
        public Researchable GetResearchable(string key)
        {
            Researchable researchable;
            bool gotResearchable = researchablesDict.TryGetValue(key, out researchable);
            return researchable;
        }

        /// <summary>
        /// dataVersion rises on every message, including a delta that is dropped while full data is
        /// requested.
        /// </summary>
        public void ReceivePersonal(ByteReader compressed)
        {
            dataVersion++;

            using (ByteReader reader = compressed.ReadCompressed())
            {
                byte type = reader.ReadU8();
                if (type == 0)
                {
                    ReadInitial(reader);
                }
                else
                {
                    // A delta touches only the entries it lists, so before any snapshot it is
                    // discarded and full data is requested instead.
                    if (!gotInitialData)
                    {
                        using (ByteBuilder builder = ByteBuilder.Get())
                        {
                            builder.Write(General.Networking.ServerMessageType.RequestResearchData);
                            ClientWrapper.Send(builder.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
                            return;
                        }
                    }

                    ReadDelta(reader);
                }
            }
        }

        /// <summary>
        /// Records follow until a 0 byte. Type 1 is the active entry with its progress, type 2 is
        /// progress for another entry, and other bytes carry no payload. A type-1 record replaces
        /// an earlier record for the same key, and every entry missing from the snapshot is reset
        /// to 0.
        /// </summary>
        private void ReadInitial(ByteReader reader)
        {
            List<KeyValuePair<string, int>> progressData = new List<KeyValuePair<string, int>>();
            string activeKey = null;
            while (true)
            {
                byte readType = reader.ReadU8();
                if (readType == 0)
                    break;
                if (readType == 1 || readType == 2)
                {
                    KeyValuePair<string, int> progress = new KeyValuePair<string, int>(reader.ReadString(), (int)reader.ReadVariableUInt());
                    if (readType == 1)
                    {
                        activeKey = progress.Key;
                        bool updated = false;
                        for (int r = 0; r < progressData.Count; r++)
                        {
                            if (progressData[r].Key == progress.Key)
                            {
                                progressData[r] = progress;
                                updated = true;
                                break;
                            }
                        }
                        if (!updated)
                            progressData.Add(progress);
                    }
                    else
                    {
                        progressData.Add(progress);
                    }
                }
            }

            // With no active record, the active entry is cleared. If the active key matches no
            // entry, the previous active entry stays.
            if (activeKey == null)
                activeResearchable = null;

            for (int i = 0; i < researchables.Count; i++)
            {
                string key = researchables[i].Key;

                if (key == activeKey)
                    activeResearchable = researchables[i];

                bool found = false;
                for (int p = 0; p < progressData.Count; p++)
                {
                    if (progressData[p].Key == key)
                    {
                        researchables[i].SetProgress(progressData[p].Value);
                        found = true;
                        break;
                    }
                }

                if (!found)
                    researchables[i].SetProgress(0);
            }

            // States are computed in a second pass, after all progress is set, so each
            // dependency's completion is current.
            for (int r = 0; r < researchables.Count; r++)
                researchables[r].CheckState();

            UI.Science.ScienceManager.SetDirty();
            gotInitialData = true;
        }

        /// <summary>
        /// Only the listed entries change, and unknown keys are skipped. States are then rechecked
        /// for all entries, because a dependency that finishes can change entries that are not in
        /// the delta.
        /// </summary>
        private void ReadDelta(ByteReader reader)
        {
            string activeKey = null;
            while (true)
            {
                byte readType = reader.ReadU8();
                if (readType == 0)
                    break;

                if (readType == 1 || readType == 2)
                {
                    string key = reader.ReadString();
                    int progress = (int)reader.ReadVariableUInt();

                    if (readType == 1)
                        activeKey = key;

                    Researchable researchable;
                    if (researchablesDict.TryGetValue(key, out researchable))
                        researchable.SetProgress(progress);
                }
            }

            if (activeKey == null)
                activeResearchable = null;

            for (int i = 0; i < researchables.Count; i++)
            {
                if (researchables[i].Key == activeKey)
                    activeResearchable = researchables[i];

                researchables[i].CheckState();
            }

            UI.Science.ScienceManager.SetDirty();
        }
    }
}
