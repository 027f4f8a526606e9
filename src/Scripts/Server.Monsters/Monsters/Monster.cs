/*
 * Keeps the server's live monsters in three indexes at once: by ID, by the chunk of their
 * position, and as a count per owning player. It also drives each monster's per-frame update. Add
 * and Remove keep the three indexes in step, and UpdateMonsterChunk moves a monster between chunk
 * buckets when its chunk changes. Update advances the spawner first, then every monster, and
 * removes those whose Update returns false only after the loop. Chunk bucket lists are taken from
 * a shared pool and handed back when they empty.
 */
using Welremex;
using Server.Monsters.NPC;
using Server.NPCs;
using Server.AI;
using System;
using System.Collections.Generic;
using Welremex.Threading;

namespace Server.Monsters
{
    public static class MonsterTracker
    {
        public static bool Contains(int ID)
        {
            return allMonsters.ContainsKey(ID);
        }

        public static bool TryGetMonsterByID(int ID, out IMonster monster)
        {
            return allMonsters.TryGetValue(ID, out monster); 
        }

        public static int MonstersTotal
        {
            get { return allMonsters.Count; }
        }

        /// <summary>
        /// Counts are keyed by the player's ID; a player with no tracked monsters has no entry and
        /// yields 0.
        /// </summary>
        public static int MonstersPerPlayer(Players.Player player)
        {
            int amount;
            if (monstersPerPlayer.TryGetValue(player.ID, out amount))
            {
                return amount;
            }
            else
                return 0;
        }

        /// <summary>
        /// Matching monsters are gathered into the shared scratch list first, and OnRagdoll is
        /// called afterwards, outside the enumeration of allMonsters. The list is emptied before
        /// and after, so no entries pass between this method and Update.
        /// </summary>
        public static void KillAllZombies(Players.Player player)
        {
            monsterRemovable.Clear();
            foreach (IMonster monster in allMonsters.Values)
            {
                if (monster.OriginalGoal == player)
                {
                    monsterRemovable.Add(monster);
                }
            }

            for (int i = 0; i < monsterRemovable.Count; i++)
            {
                monsterRemovable[i].OnRagdoll();
            }

            monsterRemovable.Clear();
        }

        /// <summary>
        /// Returns the visible monster with the lowest score within range of posStart, or null.
        /// Only chunk buckets between the chunks of the cube's two corners (posStart ± range) are
        /// visited, stepping 16 per axis. Score is distance × 20 plus a health penalty: the full
        /// shortfall below preferedHealth, or 0.33 of the excess above it. At distance 3 with
        /// preferedHealth 100, a monster at 40 health scores 60 + 60 = 120 and one at 130 scores 60
        /// + 9.9 = 69.9, so the healthier one wins.
        /// </summary>
        public static IMonster Find(Vector3Int posStart, int range, float preferedHealth) 
        {
            Vector3Int minChunk = (posStart - Vector3Int.one * range).ToChunk();
            Vector3Int farChunk = (posStart + Vector3Int.one * range).ToChunk();
            float distBest = float.MaxValue;
            IMonster monsterBest = null;
            UnityEngine.Vector3 positionOrigin = posStart.Vector;
            float rangeF = (float)range;
            for (int x = minChunk.x; x <= farChunk.x; x = x + 16)
            {
                for (int y = minChunk.y; y <= farChunk.y; y = y + 16)
                {
                    for (int z = minChunk.z; z <= farChunk.z; z = z + 16)
                    {
                        Vector3Int key = new Vector3Int(x, y, z);
                        List<IMonster> value;
                        if (monstersByChunk.TryGetValue(key, out value))
                        {
                            // A null bucket is dropped from the dictionary when it is met.
                            if (value == null)
                            {
                                monstersByChunk.Remove(key);
                            }
                            else
                            {
                                for (int i = 0; i < value.Count; i++)
                                {
                                    IMonster monster = value[i];

                                    UnityEngine.Vector3 position = monster.PositionToAimFor;
                                    // Distance is measured to PositionToAimFor and must be
                                    // strictly below range, so the accepted region is a sphere
                                    // inside the scanned block of chunks.
                                    float distance = UnityEngine.Vector3.Distance(positionOrigin, position);
                                    if (distance < rangeF)
                                    {
                                        float score = distance * 20f;
                                        // The health penalty is never negative, so the
                                        // distance-only score is a lower bound. Candidates that
                                        // cannot beat the best are skipped before the health and
                                        // line-of-sight checks.
                                        if (score < distBest)
                                        {
                                            float currentHealth = monster.CurrentHealth;
                                            if (currentHealth < preferedHealth)
                                            {
                                                score += preferedHealth - currentHealth;
                                            }
                                            else
                                            {
                                                score += (currentHealth - preferedHealth) * 0.33f;
                                            }

                                            // Line of sight is tested last, only for a candidate
                                            // that would otherwise become the best.
                                            if (score < distBest && General.Physics.Physics.CanSee(positionOrigin, position))
                                            {
                                                monsterBest = monster;
                                                distBest = score;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return monsterBest;
        }

        /// <summary>
        /// Expects a bucket to exist for oldChunk. The monster is found there by ID and removed. If
        /// that empties the bucket, the list goes back to the pool and its key is dropped. The
        /// monster is then appended to the newChunk bucket, which is taken from the pool when it is
        /// missing or null.
        /// </summary>
        public static void UpdateMonsterChunk(Vector3Int oldChunk, Vector3Int newChunk, int ID)
        {
            List<IMonster> monsters;
            bool success = monstersByChunk.TryGetValue(oldChunk, out monsters);
            IMonster thisZombie = null;
            for (int i = 0; i < monsters.Count; i++)
            {
                if (monsters[i].ID == ID)
                {
                    thisZombie = monsters[i];
                    monsters.RemoveAt(i);
                    break;
                }
            }
            if (monsters.Count == 0) {
                poolZombieLists.Return(monsters);
				monstersByChunk.Remove(oldChunk);
			}
			if (monstersByChunk.TryGetValue (newChunk, out monsters) && monsters != null)
			{
				monsters.Add(thisZombie);
			}
			else
			{
				monsters = poolZombieLists.Get ();
				monsters.Add(thisZombie);
				monstersByChunk[newChunk] = monsters;
			}
        }

        /// <summary>
        /// The per-player count is keyed by OriginalGoal's ID and starts at 1 on the first add.
        /// Assigning into allMonsters replaces any monster already stored under the same ID.
        /// </summary>
        public static void Add(IMonster monster)
        {
            int commonMonsterCount;
            if (monstersPerPlayer.TryGetValue(monster.OriginalGoal.ID, out commonMonsterCount))
            {
                commonMonsterCount++;
                monstersPerPlayer[monster.OriginalGoal.ID] = commonMonsterCount;
            }
            else
                monstersPerPlayer[monster.OriginalGoal.ID] = 1;

            // The bucket is chosen from the position at the moment of adding; later chunk changes
            // have to go through UpdateMonsterChunk.
            Vector3Int chunk = new Vector3Int (monster.Position).ToChunk ();
			allMonsters[monster.ID] = monster;
            List<IMonster> monstersByChunk;

            // now add it to the right bucket of monsters in this chunk, or add that bucket of monsters and then add the zombie to it
            if (MonsterTracker.monstersByChunk.TryGetValue(chunk, out monstersByChunk) && monstersByChunk != null)
                monstersByChunk.Add(monster);
            else
            {
                monstersByChunk = poolZombieLists.Get();
                monstersByChunk.Add(monster);
                MonsterTracker.monstersByChunk[chunk] = monstersByChunk;
            }
        }

        /// <summary>
        /// Undoes Add: the player's count is decremented, and its entry is dropped at 0 so
        /// MonstersPerPlayer falls back to 0. The chunk bucket is recomputed from the current
        /// position, so it matches only if UpdateMonsterChunk kept it current.
        /// </summary>
        public static void Remove(IMonster monster)
        {
            int zombieCount;
            if (monstersPerPlayer.TryGetValue(monster.OriginalGoal.ID, out zombieCount))
            {
                zombieCount--;
                if (zombieCount == 0)
                {
                    monstersPerPlayer.Remove(monster.OriginalGoal.ID);
                }
                else
                    monstersPerPlayer[monster.OriginalGoal.ID] = zombieCount;
            }
            allMonsters.Remove(monster.ID);

            Vector3Int key = new Vector3Int(monster.Position).ToChunk();
            
            List<IMonster> zombies;
            // get the bucket of zombies the zombie is in
            if (monstersByChunk.TryGetValue(key, out zombies) && zombies != null)
            {
                // remove the zombie from the list of zombies
                zombies.Remove(monster);
                //check if we just got rid of the last zombie in the chunk. if so, remove the entry in the dictionary
                if (zombies.Count == 0)
                {
                    monstersByChunk.Remove(key);
                }
            }
		}

		static Dictionary <Vector3Int, List<IMonster>> monstersByChunk = new Dictionary <Vector3Int, List<IMonster>>();
		static Dictionary <int, IMonster> allMonsters = new Dictionary<int, IMonster>();
		static Dictionary <NetworkID, int> monstersPerPlayer = new Dictionary<NetworkID, int>();

		/// <summary>
		/// TimeUpdate is the time of the previous Update. DeltaTimeUpdate, the seconds between the
		/// last two Updates, is set before the spawner and the monsters are updated.
		/// </summary>
		public static double TimeUpdate;

		public static float DeltaTimeUpdate;

		public static void Update()
        {
			// On the first call the delta covers the time since the static constructor ran.
			double timeCurrent = Time.SecondsSinceStartDoubleThisFrame;

			DeltaTimeUpdate = (float)(timeCurrent - TimeUpdate);
			TimeUpdate = timeCurrent;

            if (MonsterTracker.MonsterSpawner != null)
            {
                MonsterTracker.MonsterSpawner.Update();
            }
            
            // Removal waits until after the loop because a Dictionary cannot be changed while its
            // Values are being enumerated.
            foreach (IMonster monster in allMonsters.Values)
            {
                if (!monster.Update())
                {
                    monsterRemovable.Add(monster);
                }
            }
            
            if (monsterRemovable.Count > 0)
            {
                for (int i = 0; i < monsterRemovable.Count; i++)
                {
                    Remove(monsterRemovable[i]);
                }
                monsterRemovable.Clear();
            }
            DebugStats.SetStat(DebugStats.NumberType.MonsterCount, allMonsters.Count);
        }

        /// <summary>
        /// Scratch list shared by Update and KillAllZombies.
        /// </summary>
        static List<IMonster> monsterRemovable = new List<IMonster>();
        static MonsterTracker ()
        {
            TimeUpdate = Time.SecondsSinceStartDouble;
        }
        public static IMonsterSpawner MonsterSpawner = null;

        /// <summary>
        /// Pool of chunk bucket lists, created with a callback that clears a list.
        /// </summary>
        static ThreadedObjectPool<List<IMonster>> poolZombieLists = new ThreadedObjectPool<List<IMonster>>(null, 10, (list) => list.Clear(), null);
    }

}
