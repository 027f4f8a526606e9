/*
 * Decides when, what and where to spawn zombies for each colony banner. After the world loads, one
 * spawner instance is installed into MonsterTracker, whose Update then calls this Update each
 * frame. Update walks the banners under a per-call time budget and compares each owner's tracked
 * monster count with a cap derived from colony size, calling SpawnZombie while the count is below
 * the cap. SpawnZombie picks a type with two random rolls over colony-size-dependent
 * distributions, finds a spawn point and a path to the banner, registers the zombie with
 * MonsterTracker, and reports the outcome through colony.OnZombieSpawn.
 */
using Welremex;
using Welremex.Threading;
using Welremex.JSON;
using Server.AI;
using Server.NPCs;
using System.Diagnostics;
using General.Settings;

namespace Server.Monsters
{
    [ModLoader.ModManager]
    public class MonsterSpawner : IMonsterSpawner
    {
        /// <summary>
        /// Result of TryGetSpawnLocation; SpawnZombie passes true to OnZombieSpawn for NotLoaded
        /// and false for Fail.
        /// </summary>
        public enum ESpawnResult
        {
            Success, NotLoaded, Fail
        }

        public MonsterSpawner()
        {

        }

        [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterWorldLoad, "welremex.server.monsterspawner.register")]
        private static void Register()
        {
            MonsterTracker.MonsterSpawner = new MonsterSpawner();
        }

        /// <summary>
        /// A key name that is not registered falls back to the laborer type, via
        /// NPCType.GetByKeyNameOrDefault.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterWorldLoad, "welremex.server.monsterspawner.fetchnpctypes")]
        private static void Fetch()
        {
            MonsterSpawner.MonsterAA = NPCType.GetByKeyNameOrDefault("welremex.monsteraa");
            MonsterSpawner.MonsterAB = NPCType.GetByKeyNameOrDefault("welremex.monsterab");
            MonsterSpawner.MonsterAC = NPCType.GetByKeyNameOrDefault("welremex.monsterac");

            MonsterSpawner.MonsterBA = NPCType.GetByKeyNameOrDefault("welremex.monsterba");
            MonsterSpawner.MonsterBB = NPCType.GetByKeyNameOrDefault("welremex.monsterbb");
            MonsterSpawner.MonsterBC = NPCType.GetByKeyNameOrDefault("welremex.monsterbc");

            MonsterSpawner.MonsterCA = NPCType.GetByKeyNameOrDefault("welremex.monsterca");
            MonsterSpawner.MonsterCB = NPCType.GetByKeyNameOrDefault("welremex.monstercb");
            MonsterSpawner.MonsterCC = NPCType.GetByKeyNameOrDefault("welremex.monstercc");
        }

        public static NPCType MonsterAA, MonsterAB, MonsterAC, MonsterBA, MonsterBB, MonsterBC, MonsterCA, MonsterCB, MonsterCC;

        /// <summary>
        /// Returns two cumulative thresholds for GetTypeToSpawn: a roll below x picks group A,
        /// below y group B, otherwise C. Vector2.Lerp clamps its factor, so negative counts give
        /// (1, 1). For 100 colonists the 80–120 branch uses t = 20 / 50 = 0.4, giving (0.65, 0.89):
        /// 65% A, 24% B, 11% C.
        /// </summary>
        public static UnityEngine.Vector2 GetZombieDistribution(float colonistCount)
        {
            // the fraction of zombies that are in the A group and B group respectively
            //  so (0.5, 0.25) means half are A zombies and 1/4 are B zombies
            // this is why these max out at 1
            if(colonistCount < 35)
                return UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(1, 1), new UnityEngine.Vector2(0.95f, 1), colonistCount / 35f);
            if (colonistCount < 50)
                return UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(0.95f, 1), new UnityEngine.Vector2(0.85f, 1), (colonistCount - 35) / (50.0f - 35.0f));
            if(colonistCount < 80)
                return UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(0.85f, 1), new UnityEngine.Vector2(0.75f, 0.95f), (colonistCount - 50) / (80.0f - 50.0f));
            if(colonistCount < 120)
                return UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(0.75f, 0.95f), new UnityEngine.Vector2(0.5f, 0.8f), (colonistCount - 80) / 50.0f);
            if(colonistCount < 180)
                return UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(0.5f, 0.8f), new UnityEngine.Vector2(0.25f, 0.75f), (colonistCount-120) / (180.0f - 120.0f));
            if(colonistCount < 250)
                return UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(0.25f, 0.75f), new UnityEngine.Vector2(0.2f, 0.5f), (colonistCount - 180) / (250.0f - 180.0f));
            if (colonistCount < 350)
                return UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(0.2f, 0.5f), new UnityEngine.Vector2(0.1f, 0.3f), (colonistCount - 250) / (350.0f - 250.0f));
            return new UnityEngine.Vector2(0.1f, 0.3f);
        }

        /// <summary>
        /// For 20 colonists, t = 10 / 20 = 0.5 gives (0.8, 0.95): 80% AA, 15% AB, 5% AC.
        /// </summary>
        public static UnityEngine.Vector2 GetZombieADistribution(float colonistCount)
        {
            // the fraction of A zombies that are AA, AB, and AC zombies respectively (so (0.5,0.8) means 50% are AA, 30% are AB, and 20% are AC
            if (colonistCount < 10)
                return UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(1, 1), new UnityEngine.Vector2(0.9f, 1), colonistCount / 10f);
            if (colonistCount < 30)
                return UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(0.9f, 1), new UnityEngine.Vector2(0.7f, 0.9f), (colonistCount - 10) / (30.0f - 10.0f));
            if (colonistCount < 50)
                return UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(0.7f, 0.9f), new UnityEngine.Vector2(0.5f, 0.8f), (colonistCount - 30) / 50.0f);
            if (colonistCount < 100)
                return UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(0.5f, 0.8f), new UnityEngine.Vector2(0.25f, 0.75f), (colonistCount - 50) / 100.0f);
            if (colonistCount < 150)
                return UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(0.25f, 0.75f), new UnityEngine.Vector2(0.2f, 0.5f), (colonistCount - 100) / 150.0f);
            if (colonistCount < 200)
                return UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(0.2f, 0.5f), new UnityEngine.Vector2(0.1f, 0.3f), (colonistCount - 150) / 200.0f);
            return new UnityEngine.Vector2(0.1f, 0.3f);
        }

        /// <summary>
        /// Below 35 colonists every B zombie is BA. For 92.5 colonists, t = 57.5 / 115 = 0.5 gives
        /// (0.625, 0.875).
        /// </summary>
        public static UnityEngine.Vector2 GetZombieBDistribution(float colonistCount)
        {
            // zombie B group shifts from AA to AC zombies more quickly (B shifts to A while A shifts to C, which is why these are different functions)
            if (colonistCount < 35)
                return new UnityEngine.Vector2(1, 1);
            if (colonistCount < 150)
                return UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(1, 1), new UnityEngine.Vector2(0.25f, 0.75f), (colonistCount - 35) / (150.0f - 35.0f));
            if (colonistCount < 500)
                return UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(0.25f, 0.75f), new UnityEngine.Vector2(0.1f, 0.3f), (colonistCount - 150) / (500.0f - 150.0f));
            return new UnityEngine.Vector2(0.1f, 0.3f);
        }

        /// <summary>
        /// Below 80 colonists every C zombie is CA. For 240 colonists, t = 160 / 320 = 0.5 gives
        /// (0.625, 0.875); from 1000 up it is fixed at (0.1, 0.3).
        /// </summary>
        public static UnityEngine.Vector2 GetZombieCDistribution(float colonistCount)
        {
            // zombie C group shifts from AA to AC zombies more slowly (C shifts to A more slowly than shifts to C, with similar break points)
            if (colonistCount < 80)
                return new UnityEngine.Vector2(1, 1);
            if (colonistCount < 400)
                return UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(1, 1), new UnityEngine.Vector2(0.25f, 0.75f), (colonistCount - 80) / (400.0f - 80.0f));
            if (colonistCount < 1000)
                return UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(0.25f, 0.75f), new UnityEngine.Vector2(0.1f, 0.3f), (colonistCount - 400) / (1000.0f - 400.0f));
            return new UnityEngine.Vector2(0.1f, 0.3f);
        }

        /// <summary>
        /// x never exceeds y in any of the distributions, so a single roll against both thresholds
        /// falls into one of three consecutive bands.
        /// </summary>
        public static NPCType GetZombieA(float colonistCount)
        {
            UnityEngine.Vector2 distribution = GetZombieADistribution(colonistCount);
            float r = Random.NextFloat(0, 1);
            if (r < distribution.x)
                return MonsterSpawner.MonsterAA;
            if (r < distribution.y)
                return MonsterSpawner.MonsterAB;
            return MonsterSpawner.MonsterAC;
        }

        public static NPCType GetZombieB(float colonistCount)
        {
            UnityEngine.Vector2 distribution = GetZombieBDistribution(colonistCount);
            float r = Random.NextFloat(0, 1);
            if (r < distribution.x)
                return MonsterSpawner.MonsterBA;
            if (r < distribution.y)
                return MonsterSpawner.MonsterBB;
            return MonsterSpawner.MonsterBC;
        }

        public static NPCType GetZombieC(float colonistCount)
        {
            UnityEngine.Vector2 distribution = GetZombieCDistribution(colonistCount);
            float r = Random.NextFloat(0, 1);
            if (r < distribution.x)
                return MonsterSpawner.MonsterCA;
            if (r < distribution.y)
                return MonsterSpawner.MonsterCB;
            return MonsterSpawner.MonsterCC;
        }

        /// <summary>
        /// Uses two independent rolls: the first picks the group, and the second, inside
        /// GetZombieA/B/C, picks the type within it. The chance of a type is the product of its two
        /// bands.
        /// </summary>
        public static NPCType GetTypeToSpawn(float colonistCount)
        {
            UnityEngine.Vector2 distribution = GetZombieDistribution(colonistCount);
            float r = Random.NextFloat(0, 1);
            if (r < distribution.x)
                return GetZombieA(colonistCount);
            if (r < distribution.y)
                return GetZombieB(colonistCount);
            return GetZombieC(colonistCount);
        }

        /// <summary>
        /// The per-colonist rate moves from ZombiesPerNPC at 0 colonists to ZombiesPerNPCSecondary
        /// at ZombiesPerNPCSecondaryAtCount, and InverseLerp clamps it there beyond that count. The
        /// rate is then multiplied by the colonist count. With rates 0.5 and 0.2, the second
        /// reached at 100, 50 colonists give t = 0.5, a rate of 0.35 and a cap of 17.5. Zero
        /// colonists give a cap of 0.
        /// </summary>
        public float GetMaxZombieCount(float colonistCount)
        {
            float lerped = UnityEngine.Mathf.InverseLerp(0, variables.ZombiesPerNPCSecondaryAtCount, colonistCount);
            return Welremex.Math.Lerp(variables.ZombiesPerNPC, variables.ZombiesPerNPCSecondary, lerped) * colonistCount;
        }
        
        public void Update()
        {
            // Nothing happens before the world is initialized or while the AI manager reports
            // busy.
            if (!World.Initialized || AIManager.IsBusy())
                return;
            WorldSettings ws = ServerManager.WorldSettings;
            // Spawning needs zombies enabled and either the time cycle's monster period or the
            // daytime-monsters setting; MonstersDoubled doubles every cap.
            bool bZombies = ws.ZombiesEnabled && (TimeCycle.ShouldSpawnMonsters || ws.MonstersDayTime);
            int zombieFactor = ws.MonstersDoubled ? 2 : 1;

            double timeNow = Time.SecondsSinceStartDoubleThisFrame;
            int numberOfBanners = BannerTracker.GetCount();

            // The stopwatch restarts on each call and is checked before each banner. Once
            // MSPerTick milliseconds pass, the remaining banners are not visited in this call, and
            // the next call begins again at index 0.
            maxTimePerTick.Reset();
            maxTimePerTick.Start();

            for (int i = 0; i < numberOfBanners; i++)
            {
                if (maxTimePerTick.Elapsed.TotalMilliseconds > variables.MSPerTick)
                    break;

                Banner banner;
                if (!BannerTracker.TryGetAtIndex(i, out banner) || !banner.KeyLocation.IsValid)
                    continue;
                
                // The count is taken per owner, so all banners of one owner share it, and it
                // already includes zombies spawned for earlier banners in the same call.
                Colony colony = Colony.Get(banner.Owner);
                // When spawning is off, or the cap is 0 or less (as with no colonists), the colony
                // is still told OnZombieSpawn(true).
                if (bZombies)
                {
                    float max = GetMaxZombieCount(colony.FollowerCount) * zombieFactor;

                    if (max > 0)
                    {
                        float current = MonsterTracker.MonstersPerPlayer(banner.Owner);
                        // A cap of 17.5 lets spawning go on up to 18 monsters, since 17 < 17.5.
                        if (current < max)
                        {
                            // In siege mode a colony spawns at most once per siegeModeCooldown
                            // seconds. The timestamp is stored before SpawnZombie runs, so a
                            // failed spawn also starts the cooldown.
                            if (colony.InSiegeMode)
                            {
                                if ((timeNow - colony.LastSiegeModeSpawn) < siegeModeCooldown)
                                    continue;
                                colony.LastSiegeModeSpawn = timeNow;
                            }
                            MonsterSpawner.SpawnZombie(colony, banner);
                        }
                    }
                    else
                        colony.OnZombieSpawn(true);
                }
                else
                    colony.OnZombieSpawn(true);
            }
            maxTimePerTick.Stop();
        }

        public static void SpawnZombie(Colony colony, Banner bannerGoal)
        {
            Vector3Int positionStart;
            NPCType random = GetTypeToSpawn(colony.FollowerCount);
            // Outside the monster period the walk distance stays 500. During it, the distance is
            // the real seconds left in the night times 85% of the type's movement speed, plus the
            // banner's safe radius. With 60 s left, speed 2.3 and safe radius 50, that gives 60 ×
            // 1.955 + 50 = 167.3, which then caps the spawn radius.
            float walkDistance = 500;
            if (TimeCycle.ShouldSpawnMonsters)
            {
                NPCTypeMonsterSettings monsterSettings;
                random.TryGetSettings<NPCTypeMonsterSettings>(out monsterSettings);
                walkDistance = TimeCycle.NightLengthLeftInRealSeconds * (monsterSettings.movementSpeed * 0.85f) + bannerGoal.SafeRadius;
            }
            ESpawnResult result = MonsterSpawner.TryGetSpawnLocation(bannerGoal, walkDistance, out positionStart);
            switch (result)
            {
                case ESpawnResult.Success:
                    Path path;
                    if (AIManager.ZombiePathFinder.TryFindPath(positionStart, bannerGoal.KeyLocation, out path, 2000000000) == EPathFindingResult.Success)
                    {
                        // OnMonsterSpawned callbacks run before the monster is added to
                        // MonsterTracker.
                        IMonster monster = new NPC.Zombie(random, path, bannerGoal.Owner);
                        ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnMonsterSpawned, monster);
                        MonsterTracker.Add(monster);
                        colony.OnZombieSpawn(true);
                        break;
                    }
                    else
                    {
                        colony.OnZombieSpawn(false);
                        break;
                    }
                case ESpawnResult.NotLoaded:
                    colony.OnZombieSpawn(true);
                    break;
                case ESpawnResult.Fail:
                    colony.OnZombieSpawn(false);
                    break;
            }
        }

        /// <summary>
        /// Vertical offsets tried around terrain height, nearest first.
        /// </summary>
        private static readonly sbyte[] offsets = new sbyte[]{0, 1, -1, 2, -2};

        /// <summary>
        /// Makes up to 40 random tries around the banner's key location; spawnRadius is the walk
        /// distance, capped by MaxSpawnRadius and rounded. The first candidate in an unloaded area
        /// ends the search with NotLoaded. Otherwise the first standable point wins, and 40
        /// rejected tries give Fail, leaving positionFinal as invalidPos.
        /// </summary>
        public static ESpawnResult TryGetSpawnLocation(Banner primaryBanner, float maxSpawnWalkDistance, out Vector3Int positionFinal)
        {
            Vector3Int yAndOffset = new Vector3Int();
            Vector3Int key = primaryBanner.KeyLocation;
            positionFinal = Vector3Int.invalidPos;
            int safeRadius = primaryBanner.SafeRadius;
            int spawnRadius = Math.RoundToInt(Math.Min(maxSpawnWalkDistance, (float)primaryBanner.MaxSpawnRadius));
            int count = BannerTracker.GetCount();
            for (int maxX = 0; maxX < 40; maxX++)
            {
                yAndOffset.x = key.x + Random.Next(-spawnRadius, spawnRadius);
                yAndOffset.z = key.z + Random.Next(-spawnRadius, spawnRadius);
                yAndOffset.y = Math.RoundToInt(TerrainGeneration.TerrainGenerator.UsedGenerator.GetHeight(yAndOffset.x, yAndOffset.z));

                Vector3Int testDist = key - yAndOffset;
                // Keeps points whose offset has a MaxPartAbs above safeRadius and whose x-z
                // Manhattan distance is strictly below spawnRadius. With safeRadius 50 and
                // spawnRadius 120, ignoring height: an offset of (60, 30) passes, (40, 40) is too
                // close, and (80, 50) is too far at 130.
                if (testDist.MaxPartAbs <= safeRadius || Math.Abs(testDist.x) + Math.Abs(testDist.z) >= spawnRadius)
                {
                    continue;
                }

                // A point inside the safe radius of any banner whose colony has followers is
                // rejected; banners of colonies without followers do not shield their area.
                bool insideSafeArea = false;
                for (int i = 0; i < count; i++)
                {
                    Banner b;
                    if (!BannerTracker.TryGetAtIndex(i, out b))
                        continue;
                    Colony colony = Colony.Get(b.Owner);
                    if (colony.FollowerCount > 0 && (b.KeyLocation - yAndOffset).MaxPartAbs <= b.SafeRadius)
                    {
                        insideSafeArea = true;
                        break;
                    }
                }
                if (insideSafeArea)
                    continue;
                if (!AIManager.Loaded(yAndOffset))
                    return ESpawnResult.NotLoaded;
                // If none of the five heights is standable, this try is spent and a new random
                // point is drawn.
                for (int j = 0; j < offsets.Length; j++)
                {
                    Vector3Int newPos = yAndOffset.Add(0, offsets[j], 0);
                    if (AIManager.CanStandAt(newPos))
                    {
                        positionFinal = newPos;
                        return ESpawnResult.Success;
                    }
                }
            }
            return ESpawnResult.Fail;
        }

        private Variables variables = new Variables();

        /// <summary>
        /// Settings for this spawner; the constructor passes the settings file and its "Zombies"
        /// section to the base helper.
        /// </summary>
        [AutoVariable]
        public class Variables : VariablesHelper
        {
            public float ZombiesPerNPC;
            public float ZombiesPerNPCSecondary;
            public float ZombiesPerNPCSecondaryAtCount;
            /// <summary>
            /// Millisecond budget for each Update call.
            /// </summary>
            public float MSPerTick;

            public Variables()
                : base("gamedata/settings/server.json", "Zombies")
            {
                // empty!
            }
        }

        /// <summary>
        /// Compared with the gap between Time.SecondsSinceStartDoubleThisFrame and
        /// colony.LastSiegeModeSpawn.
        /// </summary>
        static double siegeModeCooldown = 3f; // seconds
        Stopwatch maxTimePerTick = new Stopwatch();
    }
}
