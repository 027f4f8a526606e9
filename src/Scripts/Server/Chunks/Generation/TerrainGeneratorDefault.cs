/*
 * Builds server chunks from seeded noise. Each world column gets weighted biomes and a surface
 * height, which are reduced to a dominant biome and a rounded height and then turned into block
 * ids by depth. QueueChunk hands positions to a worker running FillChunkData, which fills a
 * 16×16×16 array from cached 16×16 column results. It then either finishes the chunk or passes it
 * to a second worker running AddTrees when tree blocks could reach it. Trees come from JSON
 * structure and forest files, and each chunk column gets a cached, clipped list of tree blocks
 * rolled from noise. The noise, settings, column cache and tree caches are static and shared by
 * both workers, and the constructor sets them up and searches for a seed.
 */
using System.Collections.Generic;
using System.IO;
using Path = System.IO.Path;

using BlockTypes.Builtin;


using Welremex;
using Welremex.Collections;
using Welremex.Helpers;
using Welremex.JSON;
using Welremex.Noise;
using Welremex.Threading;

using Server.AI;

using UnityEngine;

namespace Server.TerrainGeneration {

    using General.Settings;
    using General.Networking;
    using static ModLoader;
    using Networking;
    using static Players;

    /// <summary>
    /// One instance is built in Initialize and installed as TerrainGenerator.UsedGenerator. Its
    /// constructor also reassigns the static noise generator, settings, results pool and results
    /// cache that every nested type reads, so building a second instance replaces that shared
    /// state.
    /// </summary>
    [ModManager]
    public class TerrainGeneratorDefault : ITerrainGenerator {
        /// <summary>
        /// Copy of WorldSettings.SeedA once the constructor's seed search ends; biomeGen is seeded
        /// with the same value.
        /// </summary>
        private int seed;
        /// <summary>
        /// First generation stage: chunk positions queued here are processed by FillChunkData on
        /// this wrapper's thread.
        /// </summary>
        private ThreadWrapper<Vector3Int> chunkFillerBase;
        /// <summary>
        /// Second stage: FillChunkData queues positions here when trees may reach the chunk, and
        /// AddTrees processes them.
        /// </summary>
        private ThreadWrapper<Vector3Int> chunkFillerTrees;
        /// <summary>
        /// Pool of 4096-entry block arrays, one per 16×16×16 chunk fill; its reset delegate clears
        /// the whole array.
        /// </summary>
        private ThreadedObjectPool<ushort[]> threadedChunkArray;
        /// <summary>
        /// Largest depth passed to AddDepthLayer. GetBlockType returns DarkStone for any depth
        /// beyond it without scanning layers.
        /// </summary>
        public int layersMaxDepth;

        /// <summary>
        /// Per-column terrain sample: up to four weighted biomes plus a float surface height,
        /// computed from the shared noise and settings for one (x, z).
        /// </summary>
        private struct HeightResults {
            /// <summary>
            /// One biome with its blend weight, kept in 0..1 by AddBiome's range check.
            /// </summary>
            private struct WeightedBiome {
                public EBiomeType biome;
                public float weight;
                public WeightedBiome(EBiomeType b, float w) {
                    biome = b;
                    weight = w;
                }
            }
            /// <summary>
            /// Four fixed slots a..d. A slot with weight 0 counts as empty for GetCount and
            /// GetBiomeData, but its biome field still holds a value.
            /// </summary>
            private struct WeightedBiomes {
                WeightedBiome a, b, c, d;

                /// <summary>
                /// Starts with biomeA at full weight and the other slots at default, which is how
                /// cached bare results are turned back into a HeightResults.
                /// </summary>
                public WeightedBiomes(EBiomeType biomeA) {
                    a = new WeightedBiome(biomeA, 1f);
                    b = default(WeightedBiome);
                    c = default(WeightedBiome);
                    d = default(WeightedBiome);
                }

                /// <summary>
                /// Maps 0..3 to slots a..d. Any other index reads slot a and makes the setter do
                /// nothing. The setter is private, so only AddBiome writes through it.
                /// </summary>
                public WeightedBiome this[int index] {
                    get {
                        switch(index) {
                            case 0:
                            return a;
                            case 1:
                            return b;
                            case 2:
                            return c;
                            case 3:
                            return d;
                        }
                        return a;
                    }
                    private set {
                        switch(index) {
                            case 0:
                            a = value;
                            break;
                            case 1:
                            b = value;
                            break;
                            case 2:
                            c = value;
                            break;
                            case 3:
                            d = value;
                            break;
                        }
                    }
                }

                /// <summary>
                /// Counts slots with positive weight. GetBiomeData writes this count and then one
                /// entry per slot passing the same test, so the two stay in step.
                /// </summary>
                public int GetCount() {
                    int count = 0;
                    for(int i = 0; i < 4; i++) {
                        if(this[i].weight > 0) {
                            count++;
                        }
                    }
                    return count;
                }

                /// <summary>
                /// Ties go to the lowest slot, because GetMaxIndex uses strict comparisons.
                /// </summary>
                public WeightedBiome GetMaxWeighted() {
                    return this[GetMaxIndex()];
                }

                /// <summary>
                /// Blends a biome in at the given weight. Existing weights are scaled by 1 -
                /// weight. If the biome already has a slot, weight is added there. Otherwise all
                /// weights are rescaled again and the lowest slot is overwritten. The total weight
                /// can drift from 1, which ResolveHeight's averaging tolerates because it divides
                /// by the summed weights.
                /// </summary>
                public void AddBiome(EBiomeType type, float weight) {
                    // Callers clamp their weights with Math.Min or Math.Clamp before calling,
                    // because anything outside 0..1 throws here.
                    if(weight < 0 || weight > 1) {
                        throw new System.ArgumentOutOfRangeException("weight", weight, "Weight out of range, must be >= 0f && <= 1f");
                    }

                    // A zero weight would scale nothing and only overwrite the lowest slot with an
                    // empty entry, so it returns early.
                    if(weight == 0) { //no change
                        return;
                    }

                    // Full weight drops every other biome. For example, GetBiome at band height
                    // 1.0 gives Tundra weight 1, which removes the Snow that was added just
                    // before.
                    if(weight == 1) { //clear all others
                        a = new WeightedBiome(type, weight);
                        b = new WeightedBiome();
                        c = new WeightedBiome();
                        d = new WeightedBiome();
                        return;
                    }

                    // Shrinks every slot so the new weight can take its share. With a=Snow 1 and a
                    // new 0.5, a drops to 0.5.
                    float invWeight = 1 - weight;
                    a.weight *= invWeight;
                    b.weight *= invWeight;
                    c.weight *= invWeight;
                    d.weight *= invWeight;

                    // Matching is by biome value only and checks slots in order, so an empty slot
                    // whose default biome equals type also takes the weight.
                    if(a.biome == type) {
                        a.weight += weight;
                        return;
                    }
                    if(b.biome == type) {
                        b.weight += weight;
                        return;
                    }
                    if(c.biome == type) {
                        c.weight += weight;
                        return;
                    }
                    if(d.biome == type) {
                        d.weight += weight;
                        return;
                    }

                    // The new biome replaces the smallest slot. Example: a=Snow 0.5 with the rest
                    // at 0 gives lowest index 1, x=(0.5-0)/0.5=1, and slot b becomes Tundra 0.5,
                    // so Snow and Tundra are each 0.5.
                    int lowestWeight = GetMinIndex();
                    float x = invWeight;
                    x -= this[lowestWeight].weight;
                    x /= invWeight;
                    a.weight *= x;
                    b.weight *= x;
                    c.weight *= x;
                    d.weight *= x;

                    this[lowestWeight] = new WeightedBiome(type, weight);
                }

                /// <summary>
                /// Strict less-than comparisons keep the earlier slot on ties, so a=0.5 and b=0.5
                /// yields 0.
                /// </summary>
                private int GetMaxIndex() {
                    float maxWeight = a.weight;
                    int maxIndex = 0;
                    if(maxWeight < b.weight) {
                        maxIndex = 1;
                        maxWeight = b.weight;
                    }
                    if(maxWeight < c.weight) {
                        maxIndex = 2;
                        maxWeight = c.weight;
                    }
                    if(maxWeight < d.weight) {
                        return 3;
                    }
                    return maxIndex;
                }
                /// <summary>
                /// Strict greater-than comparisons keep the earlier slot on ties, so empty slots
                /// are filled in order b, c, d once a holds weight.
                /// </summary>
                private int GetMinIndex() {
                    float minWeight = a.weight;
                    int minIndex = 0;
                    if(minWeight > b.weight) {
                        minIndex = 1;
                        minWeight = b.weight;
                    }
                    if(minWeight > c.weight) {
                        minIndex = 2;
                        minWeight = c.weight;
                    }
                    if(minWeight > d.weight) {
                        return 3;
                    }
                    return minIndex;
                }
            }

            /// <summary>
            /// Biome blend for this column; ResolveBiomeFinal may add Shore, Ocean, Taiga, Tundra
            /// or Snow after the height is computed.
            /// </summary>
            private WeightedBiomes biomeResults;
            /// <summary>
            /// Surface height in blocks, still fractional; ToBareResults and ResolvedInt round it.
            /// </summary>
            private float heightResolved;
            /// <summary>
            /// World coordinates of the sample, reused by every noise lookup in the height and tree
            /// methods.
            /// </summary>
            private double xPos, zPos;

            /// <summary>
            /// Full evaluation in three steps. GetBiome picks the band biomes from z. The band
            /// heights are averaged by weight. ResolveBiomeFinal then lowers the coast, clamps to
            /// the ocean floor and adds water and altitude biomes. Those later biomes do not feed
            /// back into the height. Example: Snow 0.5 at 80 and Tundra 0.5 at 70 gives 75.
            /// </summary>
            public HeightResults(double x, double z) {
                this.xPos = x;
                this.zPos = z;
                this.heightResolved = 0;

                biomeResults = GetBiome(x, z);

                float heightSum = 0f, heightWeight = 0f;
                ResolveHeight(biomeResults[0], ref heightSum, ref heightWeight);
                ResolveHeight(biomeResults[1], ref heightSum, ref heightWeight);
                ResolveHeight(biomeResults[2], ref heightSum, ref heightWeight);
                ResolveHeight(biomeResults[3], ref heightSum, ref heightWeight);

                // Dividing by the summed weights turns the sums into a weighted mean even when
                // AddBiome has left weights that do not total 1.
                this.heightResolved = heightSum / heightWeight;

                ResolveBiomeFinal();
            }

            /// <summary>
            /// Rebuilds a sample from cached bare results: the dominant biome alone at weight 1,
            /// with the already rounded height. NewTreeColumn uses this to get tree results without
            /// rerunning the noise.
            /// </summary>
            public HeightResults(double x, double z, GeneratorResultsBare resultsBare) {
                this.xPos = x;
                this.zPos = z;
                this.heightResolved = resultsBare.heightResolved;
                this.biomeResults = new WeightedBiomes(resultsBare.biome);
            }

            /// <summary>
            /// Reduces the sample to what chunk filling needs: the highest-weighted biome and the
            /// rounded height.
            /// </summary>
            public GeneratorResultsBare ToBareResults() {
                return new GeneratorResultsBare() {
                    biome = biomeResults.GetMaxWeighted().biome,
                    heightResolved = this.ResolvedInt
                };
            }

            /// <summary>
            /// Rounded surface height used as the top block's y in GetBlockType and as the tree
            /// ground height.
            /// </summary>
            public int ResolvedInt { get { return Math.RoundToInt(heightResolved); } }

            public float Resolved { get { return heightResolved; } }

            /// <summary>
            /// Writes one count byte, then a biome name string and a float weight for each slot
            /// with weight above zero.
            /// </summary>
            public void GetBiomeData(ByteBuilder builder) {
                builder.Write((byte)biomeResults.GetCount());
                for(int i = 0; i < 4; i++) {
                    if(biomeResults[i].weight > 0f) {
                        builder.Write(biomeResults[i].biome.ToString());
                        builder.Write(biomeResults[i].weight);
                    }
                }
            }

            /// <summary>
            /// Chooses tree settings from the dominant biome. The arguments after the ground height
            /// are a noise roll, a chance threshold and a density. Biomes not listed get
            /// ETreeType.None and no trees.
            /// </summary>
            public TreeResults GetTreeResults() {
                switch(biomeResults.GetMaxWeighted().biome) {
                    case EBiomeType.Taiga:
                    return new TreeResults(ETreeType.Taiga, ResolvedInt, biomeGen.Evaluate(0.02 * xPos, 0.02 * zPos), 0.9, 0.8);
                    case EBiomeType.Savanna:
                    return new TreeResults(ETreeType.Savanna, ResolvedInt, biomeGen.Evaluate(0.03 * xPos, 0.03 * zPos), 0.3, 0.2);
                    case EBiomeType.RainForest:
                    return ResolveTreeRainForest();
                    case EBiomeType.TemperateForest:
                    case EBiomeType.Mediterranean:
                    return ResolveTreeTemperateForest();
                    default:
                    return new TreeResults(ETreeType.None, ResolvedInt);
                }
            }

            /// <summary>
            /// Columns more than 1 block above HeightTerrain use lower-frequency noise, chance 0.8
            /// and density 1.0. Lower columns use 0.03-scale noise, chance 0.3 and density 0.3.
            /// </summary>
            private TreeResults ResolveTreeTemperateForest() {
                float height = heightResolved - variables.HeightTerrain;
                if(height > 1) {
                    return new TreeResults(ETreeType.Temperate, ResolvedInt, biomeGen.Evaluate(0.01 * xPos, 0.01 * zPos), 0.8, 1.0);
                }
                return new TreeResults(ETreeType.Temperate, ResolvedInt, biomeGen.Evaluate(0.03 * xPos, 0.03 * zPos), 0.3, 0.3);
            }

            /// <summary>
            /// Jungle trees use 0.03-scale noise and chance 0.8 above HeightTerrain + 1, and
            /// 0.01-scale noise and chance 0.95 otherwise, with density 2 in both cases.
            /// </summary>
            private TreeResults ResolveTreeRainForest() {
                float height = heightResolved - variables.HeightTerrain;
                if(height > 1) {
                    return new TreeResults(ETreeType.Jungle, ResolvedInt, biomeGen.Evaluate(0.03 * xPos, 0.03 * zPos), 0.8, 2);
                }
                return new TreeResults(ETreeType.Jungle, ResolvedInt, biomeGen.Evaluate(0.01 * xPos, 0.01 * zPos), 0.95, 2);
            }

            /// <summary>
            /// Adjusts the averaged height and biome blend for the island edge, sea level and
            /// altitude. The steps run in order, so each later step sees the height and dominant
            /// biome left by the one before.
            /// </summary>
            private void ResolveBiomeFinal() {

                #region Ocean and island
                // Distance past each island half-extent. Values are negative inside the island,
                // for example x=900 with IslandWidthHalf 1000 gives -100.
                float offsetXAbs = (float)(Math.Abs(xPos) - variables.IslandWidthHalf);
                float offsetZAbs = (float)(Math.Abs(zPos) - variables.IslandHeightHalf);
                // Only columns within 12 blocks of an edge, or beyond it, are touched.
                if(Math.Max(offsetXAbs, offsetZAbs) >= -12) {
                    float ratio = 0f;
                    // The axis nearer its edge drives the ratio. Noise sampled along the other
                    // axis's offset makes the coastline wobble along its length by up to 4 + 8
                    // blocks.
                    if(offsetXAbs >= offsetZAbs) {
                        ratio += offsetXAbs;
                        ratio += 4f * biomeGen.Evaluate((offsetZAbs + 34243.6) * 0.05, 0);
                        ratio += 8f * biomeGen.Evaluate((offsetZAbs - 39283.6) * 0.01, 0);
                    } else {
                        ratio += offsetZAbs;
                        ratio += 4f * biomeGen.Evaluate((offsetXAbs - 39283.6) * 0.05, 0);
                        ratio += 8f * biomeGen.Evaluate((offsetXAbs + 34243.6) * 0.01, 0);
                    }

                    // Only non-negative ratios lower the land. A ratio of 5 drops the height by 5
                    // × CoastWeight, so water meets the edge without a cliff.
                    if(ratio >= 0) {
                        heightResolved -= ratio * variables.CoastWeight;
                    }
                }
                #endregion

                #region Water and sand
                // Nothing sinks below HeightOceanFloor, whether from the coast drop or from deep
                // band heights.
                heightResolved = Math.Max(variables.HeightOceanFloor, heightResolved);

                // Height relative to sea level; positive values are above water.
                float oceanDifference = heightResolved - variables.HeightOcean;
                // Shore blending covers -3 to ShoreHeight. Above water the weight is a flat 0.55.
                // Below it the weight is -0.55/3 × difference, so -3 gives 0.55 and -1 gives about
                // 0.18.
                if(oceanDifference <= variables.ShoreHeight && oceanDifference >= -3) {
                    if(oceanDifference >= 0) {
                        biomeResults.AddBiome(EBiomeType.Shore, 0.55f);
                    } else {
                        biomeResults.AddBiome(EBiomeType.Shore, -0.18333334f * oceanDifference); //-0.55 / 3
                    }
                }
                // Ocean is added after Shore, so its AddBiome scales Shore down. At the waterline
                // the weight is 0.55. Below, it rises by 0.075 per block and reaches the 1 cap at
                // -6, which removes every other biome. Above, it falls linearly to 0 at
                // ShoreHeight.
                if(oceanDifference <= variables.ShoreHeight) {
                    if(oceanDifference <= 0) {
                        biomeResults.AddBiome(EBiomeType.Ocean, Math.Min(1f, 0.55f + -0.075f * oceanDifference));
                    } else {
                        biomeResults.AddBiome(EBiomeType.Ocean, (variables.ShoreHeight - oceanDifference) * (0.55f / variables.ShoreHeight));
                    }
                }
                #endregion

                #region Temperate resolution
                // Altitude biomes depend on the dominant biome after the water step, checked once.
                // Each AddBiome then works on the blend left by the one before. Heights are
                // measured above HeightTerrain.
                switch(biomeResults.GetMaxWeighted().biome) {
                    case EBiomeType.TemperateForest:
                    case EBiomeType.Mediterranean:
                    float height = heightResolved - variables.HeightTerrain;
                    // The Taiga weight is clamp((35 - |h - 105|) × 0.1, 0, 1): full from 80 to
                    // 130, and 0.2 at h=72. At the 70 and 135 ends it is 0, which AddBiome
                    // ignores.
                    if(height >= 70 && height <= 135)
                        biomeResults.AddBiome(EBiomeType.Taiga, Math.Clamp((35 - Math.Abs(height - 105)) * 0.1f, 0f, 1f));

                    // The Tundra weight is full from 140 to 180 and fades over the 10 blocks on
                    // each side of that range.
                    if(height >= 130 && height <= 190)
                        biomeResults.AddBiome(EBiomeType.Tundra, Math.Clamp((30 - Math.Abs(height - 160)) * 0.1f, 0f, 1f));

                    // Snow fades in over 10 blocks, for example 0.5 at h=185 and full from 190
                    // upward.
                    if(height >= 180)
                        biomeResults.AddBiome(EBiomeType.Snow, Math.Min(1f, (height - 180) * 0.1f));
                    break;
                    // Tundra-dominant columns turn to snow from 125 and are fully snow by 135.
                    case EBiomeType.Tundra:
                    float heightT = heightResolved - variables.HeightTerrain;
                    if(heightT >= 125) {
                        biomeResults.AddBiome(EBiomeType.Snow, Math.Min(1f, (heightT - 125) * 0.1f));
                    }
                    break;
                    // Taiga and Savanna get a Tundra band centred at 97.5, full from 75 to 120,
                    // then Snow from 125 as with Tundra.
                    case EBiomeType.Taiga:
                    case EBiomeType.Savanna:
                    float heightTS = heightResolved - variables.HeightTerrain;
                    if(heightTS >= 65 && heightTS <= 130)
                        biomeResults.AddBiome(EBiomeType.Tundra, Math.Clamp((32.5f - Math.Abs(heightTS - 97.5f)) * 0.1f, 0f, 1f));

                    if(heightTS >= 125)
                        biomeResults.AddBiome(EBiomeType.Snow, Math.Min(1f, (heightTS - 125) * 0.1f));
                    break;
                }
                #endregion

            }

            /// <summary>
            /// Adds one biome's height to the running weighted sum. Empty slots are skipped. A
            /// biome with no case here adds neither height nor weight, so the mean ignores it.
            /// </summary>
            private void ResolveHeight(WeightedBiome weightedBiome, ref float heightSum, ref float heightWeight) {
                if(weightedBiome.weight <= 0f) {
                    return;
                }
                switch(weightedBiome.biome) {
                    case EBiomeType.Ocean:
                    case EBiomeType.Shore:
                    ResolveHeightDefault(weightedBiome, ref heightSum, ref heightWeight);
                    break;
                    case EBiomeType.Snow:
                    ResolveHeightSnow(weightedBiome, ref heightSum, ref heightWeight);
                    break;
                    case EBiomeType.Tundra:
                    ResolveHeightTundra(weightedBiome, ref heightSum, ref heightWeight);
                    break;
                    case EBiomeType.Taiga:
                    ResolveHeightTaiga(weightedBiome, ref heightSum, ref heightWeight);
                    break;
                    case EBiomeType.Desert:
                    ResolveHeightDesert(weightedBiome, ref heightSum, ref heightWeight);
                    break;
                    case EBiomeType.TemperateForest:
                    case EBiomeType.Mediterranean:
                    ResolveHeightTemperateForest(weightedBiome, ref heightSum, ref heightWeight);
                    break;
                    case EBiomeType.Savanna:
                    ResolveHeightSavanna(weightedBiome, ref heightSum, ref heightWeight);
                    break;
                    case EBiomeType.RainForest:
                    ResolveHeightRainForest(weightedBiome, ref heightSum, ref heightWeight);
                    break;
                }
            }

            /// <summary>
            /// Ocean and Shore contribute a flat sea-level height.
            /// </summary>
            private void ResolveHeightDefault(WeightedBiome weightedBiome, ref float heightSum, ref float heightWeight) {
                heightSum += variables.HeightOcean * weightedBiome.weight;
                heightWeight += weightedBiome.weight;
            }

            /// <summary>
            /// Snow is HeightTerrain plus a mountain term, where terrain noise above 0.5 is raised
            /// by up to 300, plus a small cliff term.
            /// </summary>
            private void ResolveHeightSnow(WeightedBiome weightedBiome, ref float heightSum, ref float heightWeight) {
                float heightLocal = variables.HeightTerrain;
                Vector3 mountainResults;

                heightLocal += ResolveMountain(0.5f, 300f, out mountainResults);

                // The 0.5·n+0.5 mapping treats noise of about -1..1 as 0..1. Values above 0.85 add
                // up to 0.15 × 6.67 × 7 = 7 blocks.
                float cliff = 0.5f * biomeGen.Evaluate(xPos * 0.05 - 1524.34, zPos * 0.05 - 9874.4) + 0.5f;
                if(cliff > 0.85f) {
                    heightLocal += (cliff - 0.85f) * 6.6666665f * 7f;
                }

                heightSum += heightLocal * weightedBiome.weight;
                heightWeight += weightedBiome.weight;
            }

            /// <summary>
            /// Tundra builds a relative height from three noise scales, shared with Taiga and
            /// RainForest through identical coordinates. It scales that by the broad noise and adds
            /// HeightTerrain last.
            /// </summary>
            private void ResolveHeightTundra(WeightedBiome weightedBiome, ref float heightSum, ref float heightWeight) {
                float interpolationHeight = 0.5f * biomeGen.Evaluate(xPos * 0.005 + 3324.34, zPos * 0.005 + 3434.4) + 0.5f;
                float interpolationValley = 0.5f * biomeGen.Evaluate(xPos * 0.01 + 12330.123, zPos * 0.01 - 2523.1) + 0.5f;
                float interpolationMicro = 0.5f * biomeGen.Evaluate(xPos * 0.05 - 1524.34, zPos * 0.05 - 9874.4) + 0.5f;

                float heightLocal = 0f;
                // Valley noise above 0.7 adds a quadratic rise, with (0.3)² × 11.1 × 50 = 50 at
                // the top. A ridge term adds up to ±10 and peaks at valley 0.85, with its sign set
                // by the fine noise.
                if(interpolationValley > 0.7f) {
                    heightLocal += (interpolationValley - 0.7f) * (interpolationValley - 0.7f) * 11.111111f * 50f;
                    heightLocal += (0.15f - Math.Abs(interpolationValley - 0.85f)) * 6.6666665f * (2f * interpolationMicro - 1f) * 10f;
                }

                // Where the mean of the broad and valley noise is below 0.5, up to 20 is taken off
                // via the S-curve of 2 × (0.5 - mean).
                float totalInterpolation = (interpolationHeight + interpolationValley) * 0.5f;
                if(totalInterpolation < 0.5f) {
                    heightLocal -= Math.SCurvePow3(2f * (0.5f - totalInterpolation)) * 20f;
                }

                // The relative part is multiplied by 0.5..1.5 from the broad noise before
                // HeightTerrain is added, so flat tundra stays near base level.
                heightLocal *= interpolationHeight + 0.5f;
                heightLocal += variables.HeightTerrain;

                heightSum += heightLocal * weightedBiome.weight;
                heightWeight += weightedBiome.weight;
            }

            /// <summary>
            /// Taiga starts at HeightTerrain, rises linearly with valley noise and adds a mountain
            /// term or a dip from a combined noise value.
            /// </summary>
            private void ResolveHeightTaiga(WeightedBiome weightedBiome, ref float heightSum, ref float heightWeight) {
                float interpolationHeight = 0.5f * biomeGen.Evaluate(xPos * 0.005 + 3324.34, zPos * 0.005 + 3434.4) + 0.5f;
                float interpolationValley = 0.5f * biomeGen.Evaluate(xPos * 0.01 + 12330.123, zPos * 0.01 - 2523.1) + 0.5f;
                float interpolationMicro = 0.5f * biomeGen.Evaluate(xPos * 0.05 - 1524.34, zPos * 0.05 - 9874.4) + 0.5f;

                float heightLocal = variables.HeightTerrain;

                if(interpolationValley > 0.4f) {
                    // Valley noise from 0.4 to 1 maps linearly to 0..16 blocks, because 0.6 ×
                    // 1.667 = 1.
                    heightLocal += (interpolationValley - 0.4f) * 1.6666666f * 16f;
                }

                // The combination runs from 0 to 1.35. Above 0.9 it adds the S-curve of
                // (t-0.9)/0.45 times 60, with the input reaching 1 at 1.35. Below 0.5 it subtracts
                // up to 20.
                float totalInterpolation = interpolationHeight + interpolationValley * 0.25f + interpolationMicro * 0.1f;
                if(totalInterpolation > 0.9f) {
                    heightLocal += Math.SCurvePow3(Math.Clamp((totalInterpolation - 0.9f) * 2.2222223f, 0f, 1f)) * 60f;
                } else if(totalInterpolation < 0.5f) {
                    heightLocal -= Math.SCurvePow3(2f * (0.5f - totalInterpolation)) * 20f;
                }

                heightSum += heightLocal * weightedBiome.weight;
                heightWeight += weightedBiome.weight;
            }

            /// <summary>
            /// Desert is gentle: valley noise from 0.1 to 1 adds 0..20 blocks on top of
            /// HeightTerrain.
            /// </summary>
            private void ResolveHeightDesert(WeightedBiome weightedBiome, ref float heightSum, ref float heightWeight) {
                float interpolationValley = 0.5f * biomeGen.Evaluate(xPos * 0.01 + 12330.123, zPos * 0.01 - 2523.1) + 0.5f;

                float heightLocal = 0;

                if(interpolationValley > 0.1f) {
                    heightLocal += (interpolationValley - 0.1f) * 1.1111112f * 20f;
                }

                heightLocal += variables.HeightTerrain;

                heightSum += heightLocal * weightedBiome.weight;
                heightWeight += weightedBiome.weight;
            }

            /// <summary>
            /// Temperate and Mediterranean get low hills, occasional valleys and rarer mountains,
            /// where terrain noise above 0.6 is raised by up to 350.
            /// </summary>
            private void ResolveHeightTemperateForest(WeightedBiome weightedBiome, ref float heightSum, ref float heightWeight) {
                float heightLocal = variables.HeightTerrain;

                float interpolationHills = 0.5f * biomeGen.Evaluate(xPos * 0.01 + 12330.123, zPos * 0.01 - 2523.1) + 0.5f;
                // Hill noise above 0.5 adds up to (0.5 × 2) × 8 = 8 blocks.
                if(interpolationHills > 0.5f) {
                    heightLocal += (interpolationHills - 0.5f) * 2f * 8f;
                } else {
                    // Below 0.5 the hill noise can cut a valley. Its depth is the shortfall scaled
                    // to 0..1, times a second noise shifted to 0..2, which only counts above 1.5
                    // and saturates at 1.75, times 25.
                    float difference = 2 * (0.5f - interpolationHills);
                    float interpolationValleyNoise = biomeGen.Evaluate(xPos * 0.006 + 32432.0, zPos * 0.006 + 7293.0) + 1f;
                    if(interpolationValleyNoise > 1.5f) {
                        interpolationValleyNoise = Math.Min((interpolationValleyNoise - 1.5f) * 4f, 1f);
                        heightLocal -= (float)(difference * interpolationValleyNoise * 25f);
                    }
                }
                Vector3 mountainResults;

                heightLocal += ResolveMountain(0.6f, 350f, out mountainResults);

                heightSum += heightLocal * weightedBiome.weight;
                heightWeight += weightedBiome.weight;
            }

            /// <summary>
            /// Savanna adds a mountain term and reuses that call's raw noise to cut valleys instead
            /// of sampling new noise.
            /// </summary>
            private void ResolveHeightSavanna(WeightedBiome weightedBiome, ref float heightSum, ref float heightWeight) {

                float heightLocal = variables.HeightTerrain;
                Vector3 mountainResults;

                heightLocal += ResolveMountain(0.6f, 350f, out mountainResults);

                // Mixes the mountain warp noise (x) and the broad mountain noise (z) into roughly
                // 0..2. Below 0.4 it subtracts up to 20 via the S-curve of (0.4 - v) × 2.5.
                float interpolationValleys = 0.5f * mountainResults.x + 0.5f * mountainResults.z + 1f;
                if(interpolationValleys < 0.4f) {
                    heightLocal -= Math.SCurvePow3((0.4f - interpolationValleys) * 2.5f) * 20f;
                }

                heightSum += heightLocal * weightedBiome.weight;
                heightWeight += weightedBiome.weight;
            }

            /// <summary>
            /// RainForest follows Taiga's pattern with a lower valley threshold and a combination
            /// that either lowers or raises the ground around 0.7.
            /// </summary>
            private void ResolveHeightRainForest(WeightedBiome weightedBiome, ref float heightSum, ref float heightWeight) {
                float interpolationHeight = 0.5f * biomeGen.Evaluate(xPos * 0.005 + 3324.34, zPos * 0.005 + 3434.4) + 0.5f;
                float interpolationValley = 0.5f * biomeGen.Evaluate(xPos * 0.01 + 12330.123, zPos * 0.01 - 2523.1) + 0.5f;
                float interpolationMicro = 0.5f * biomeGen.Evaluate(xPos * 0.05 - 1524.34, zPos * 0.05 - 9874.4) + 0.5f;

                float heightLocal = 0f;

                if(interpolationValley > 0.2f) {
                    heightLocal += (interpolationValley - 0.2f) * 1.25f * 18f;
                }

                // Below 0.7 the S-curve input reaches 1 at t=0 and lowers the ground by up to 20.
                // Above 0.7 it reaches 1 at t=1.35 and raises it by up to 60.
                float totalInterpolation = interpolationHeight + interpolationValley * 0.25f + interpolationMicro * 0.1f;
                if(totalInterpolation < 0.7f) {
                    heightLocal -= Math.SCurvePow3(1.4285715f * (0.7f - totalInterpolation)) * 20f;
                } else {
                    heightLocal += Math.SCurvePow3(1.5384616f * (totalInterpolation - 0.7f)) * 60f;
                }

                heightLocal += variables.HeightTerrain;
                heightSum += heightLocal * weightedBiome.weight;
                heightWeight += weightedBiome.weight;
            }

            /// <summary>
            /// Returns extra height for mountains. A very low-frequency noise (0.001) is remapped
            /// above the prevelance threshold and shaped by an S-curve times height. genResults
            /// returns the raw x, y and z noise values for callers such as Savanna, and is filled
            /// even when the result is 0.
            /// </summary>
            private float ResolveMountain(float prevelance, float height, out Vector3 genResults) {
                genResults = new Vector3();

                genResults.x = biomeGen.Evaluate(xPos * 0.006 + 213.0, zPos * 0.006 - 342.0);
                genResults.y = biomeGen.Evaluate(xPos * 0.015 + 765.0, zPos * 0.015 - 513.0);

                // Two faster noises shift the sampling point of the broad noise slightly, so
                // mountain outlines are not smooth blobs.
                double prevOffset = 4314.0 + 0.02 * genResults.x + 0.01 * genResults.y;

                genResults.z = biomeGen.Evaluate(xPos * 0.001 + prevOffset, zPos * 0.001 + prevOffset);

                float mountainInterp = 0.5f * genResults.z + 0.5f;

                // Values above the threshold are stretched back to 0..1. Example: prevelance 0.6
                // and interp 0.8 give (0.8 - 0.6) / 0.4 = 0.5.
                if(mountainInterp > prevelance) {
                    mountainInterp = (mountainInterp - prevelance) * (1f / (1f - prevelance));

                    prevOffset = 300 + 0.05 * biomeGen.Evaluate(xPos * 0.05 + 400.0, zPos * 0.05 - 400.0);

                    // Blends in up to 20% of another noise. The blend share is twice the mountain
                    // value capped at 0.2, so mountain feet stay smooth and the rest get rough.
                    float mountainMicroRoughnessInterpolation = Math.Min(mountainInterp * 2, 0.2f);
                    float mountainMicroRoughness = 0.5f * biomeGen.Evaluate(xPos * 0.010 - prevOffset, zPos * 0.010 - prevOffset) + 0.5f;

                    mountainInterp = (1f - mountainMicroRoughnessInterpolation) * mountainInterp + mountainMicroRoughnessInterpolation * mountainMicroRoughness;
                    return (float)Math.SCurvePow3(mountainInterp) * height;
                } else
                    return 0f;
            }

            /// <summary>
            /// Picks biomes from latitude alone: |z| against IslandHeightHalf maps to a value from
            /// 8 at z=0 down to 0 at the edge and beyond. Each unit of that value is one band from
            /// Snow at 0..1 to RainForest at 7..8. The seed has no effect here.
            /// </summary>
            private static WeightedBiomes GetBiome(double x, double z) {
                const float heightStep = 0.2f, heightPrev = 0.7f;
                WeightedBiomes results = new WeightedBiomes();
                // Max with 0 keeps this at or above zero, so height is never negative.
                float heightInterpolation = (float)Math.Max(0.0, 1.0 - Math.Abs(z) * variables.OneOverIslandHeightHalf);
                float height = 8f * heightInterpolation;
                if(height < 0f) {
                    return new WeightedBiomes(EBiomeType.Ocean);
                }
                // Each band's weight is (0.7 - distance from its centre) / 0.2, capped at 1, and
                // the early return ends the scan before the next band. Example at 0.9: Snow gets
                // min(1, 1.5) = 1 and Tundra gets 0.5, leaving Snow and Tundra at 0.5 each. At 0.8
                // Tundra gets 0, so Snow stays alone.
                if(height < 1f + heightStep) {
                    results.AddBiome(EBiomeType.Snow, Math.Min(1f, (heightPrev - Math.Abs((height - 0.5f))) * (1f / heightStep)));
                    if(height < 1f - heightStep) {
                        return results;
                    }
                }
                if(height < 2f + heightStep) {
                    results.AddBiome(EBiomeType.Tundra, Math.Min(1f, (heightPrev - Math.Abs((height - 1.5f))) * (1f / heightStep)));
                    if(height < 2f - heightStep) {
                        return results;
                    }
                }
                if(height < 3f + heightStep) {
                    results.AddBiome(EBiomeType.Taiga, Math.Min(1f, (heightPrev - Math.Abs((height - 2.5f))) * (1f / heightStep)));
                    if(height < 3f - heightStep) {
                        return results;
                    }
                }
                if(height < 4f + heightStep) {
                    results.AddBiome(EBiomeType.TemperateForest, Math.Min(1f, (heightPrev - Math.Abs((height - 3.5f))) * (1f / heightStep)));
                    if(height < 4f - heightStep) {
                        return results;
                    }
                }
                if(height < 5f + heightStep) {
                    results.AddBiome(EBiomeType.Mediterranean, Math.Min(1f, (heightPrev - Math.Abs((height - 4.5f))) * (1f / heightStep)));
                    if(height < 5f - heightStep) {
                        return results;
                    }
                }
                if(height < 6f + heightStep) {
                    results.AddBiome(EBiomeType.Desert, Math.Min(1f, (heightPrev - Math.Abs((height - 5.5f))) * (1f / heightStep)));
                    if(height < 6f - heightStep) {
                        return results;
                    }
                }
                if(height < 7f + heightStep) {
                    results.AddBiome(EBiomeType.Savanna, Math.Min(1f, (heightPrev - Math.Abs((height - 6.5f))) * (1f / heightStep)));
                    if(height < 7f - heightStep) {
                        return results;
                    }
                }
                // The last band needs no upper check. Values near 8 still give RainForest a weight
                // capped at 1.
                results.AddBiome(EBiomeType.RainForest, Math.Min(1f, (heightPrev - Math.Abs((height - 7.5f))) * (1f / heightStep)));
                return results;
            }
        }

        /// <summary>
        /// The part of a sample that chunk filling and tree placement keep: dominant biome and
        /// rounded surface height.
        /// </summary>
        private struct GeneratorResultsBare {
            public EBiomeType biome;
            public int heightResolved;
        }

        /// <summary>
        /// Column results keyed by chunk origin. It holds up to 512 arrays, and evicted arrays go
        /// back to GeneratorResultsPool.
        /// </summary>
        static CacheLastUsed<Vector2Int, GeneratorResultsBare[]> GeneratorCache;
        /// <summary>
        /// Pool of 256-entry arrays, one per 16×16 column block. GetResultsArray overwrites every
        /// entry, so old contents do not matter.
        /// </summary>
        static ThreadedObjectPool<GeneratorResultsBare[]> GeneratorResultsPool;
        /// <summary>
        /// Noise source shared by every height, biome and tree calculation, seeded in the
        /// constructor's seed loop.
        /// </summary>
        private static OpenSimplexNoise biomeGen;
        /// <summary>
        /// Terrain settings read by the HeightResults code and by GetBlockType.
        /// </summary>
        private static Variables variables;

        /// <summary>
        /// Half-range used by FillChunkData when it skips chunks from the centre sample and when it
        /// estimates height bounds for those chunks.
        /// </summary>
        private const int MAX_HEIGHT_DIFF_FROM_MIDDLE = 20;

        /// <summary>
        /// Sets up the pools, worker threads, noise, settings and cache, then loads tree files. The
        /// loop then picks a seed, and the ore layers are registered last. Trees.Initialize comes
        /// before any chunk work because FillChunkData reads MaximumTreeSize.
        /// </summary>
        public TerrainGeneratorDefault() {
            // Arrays are 16 × 16 so that one array holds the results for one chunk column.
            GeneratorResultsPool = new ThreadedObjectPool<GeneratorResultsBare[]>(() => new GeneratorResultsBare[16 * 16], 10, null, null);
            chunkFillerBase = new ThreadWrapper<Vector3Int>(FillChunkData, "TerrainGenerator base filler", DebugStats.GraphType.TerrainGeneratorBase);
            chunkFillerTrees = new ThreadWrapper<Vector3Int>(AddTrees, "TerrainGenerator tree filler", DebugStats.GraphType.TerrainGeneratorTrees);
            // 4096 = 16³ blocks. The reset clears the full array.
            threadedChunkArray = new ThreadedObjectPool<ushort[]>(() => new ushort[16 * 16 * 16], 3, arr => System.Array.Clear(arr, 0, 4096), null);

            biomeGen = new OpenSimplexNoise();
            variables = new Variables();
            // Eviction hands arrays back to the pool, so an array taken from the cache can be
            // reused once its entry is evicted.
            GeneratorCache = new CacheLastUsed<Vector2Int, GeneratorResultsBare[]>(512, arr => {
                GeneratorResultsPool.Return(arr);
            });

            //another hack
            Trees.Initialize();

            //horrible hack!
            while(true) {
                // Repeats until the starting column's dominant biome is TemperateForest. Each miss
                // increments SeedA, logs the biome and saves the settings, so the chosen seed
                // persists. The latitude band does not depend on the seed. Only the noise-driven
                // height, coast and altitude steps change with it.
                seed = ServerManager.WorldSettings.SeedA;
                biomeGen.SetSeed(seed);
                var r = new HeightResults(variables.StartingX, variables.StartingZ);
                var b = r.ToBareResults();

                if(b.biome != EBiomeType.TemperateForest) {
                    ServerManager.WorldSettings.SeedA++;
                    Log.Write("Shifted seed + 1, biome was of type {0}", r.ToBareResults().biome);
                    ServerManager.WorldSettings.AutoSerialize();
                } else {
                    break;
                }
            }

            // Ore bands two blocks thick, each added at neighbouring depths. The last argument is
            // the percent chance per block at that exact depth.
            AddDepthLayer(15, BuiltinBlocks.InfiniteCopper, 24);
            AddDepthLayer(15, BuiltinBlocks.InfiniteTin, 8);
            AddDepthLayer(16, BuiltinBlocks.InfiniteCopper, 24);
            AddDepthLayer(16, BuiltinBlocks.InfiniteTin, 8);

            AddDepthLayer(22, BuiltinBlocks.InfiniteIron, 10);
            AddDepthLayer(22, BuiltinBlocks.InfiniteClay, 10);
            AddDepthLayer(22, BuiltinBlocks.InfiniteGypsum, 10);
            AddDepthLayer(23, BuiltinBlocks.InfiniteIron, 10);
            AddDepthLayer(23, BuiltinBlocks.InfiniteClay, 10);
            AddDepthLayer(23, BuiltinBlocks.InfiniteGypsum, 10);

            AddDepthLayer(29, BuiltinBlocks.InfiniteGold, 10);
            AddDepthLayer(29, BuiltinBlocks.InfiniteCoal, 10);
            AddDepthLayer(30, BuiltinBlocks.InfiniteGold, 10);
            AddDepthLayer(30, BuiltinBlocks.InfiniteCoal, 10);

            AddDepthLayer(36, BuiltinBlocks.InfiniteGalena, 10);
            AddDepthLayer(36, BuiltinBlocks.InfiniteSalpeter, 10);
            AddDepthLayer(37, BuiltinBlocks.InfiniteGalena, 10);
            AddDepthLayer(37, BuiltinBlocks.InfiniteSalpeter, 10);

            Log.Write("[Initializing] Initialized generator");
        }

        /// <summary>
        /// Mod-loader callback that creates the generator once item types are defined. The
        /// BuiltinBlocks ids used in AddDepthLayer are read at that point.
        /// </summary>
        [ModCallback(EModCallbackType.AfterItemTypesDefined, "welremex.server.terraingenerator.setdefault")]
        private static void Initialize() {
            TerrainGenerator.UsedGenerator = new TerrainGeneratorDefault();
        }

        /// <summary>
        /// Current Chunk-Data calculation queue size
        /// </summary>
        public int QueueSize { get { return Math.Max(chunkFillerBase.QueuedItems, chunkFillerTrees.QueuedItems); } }

        /// <summary>
        /// Requests a simple filled (non object) chunk generation for the given position
        /// </summary>
        /// <param name="position">Position to generate</param>
        public void QueueChunk(Vector3Int position) {
            // Only starts the pipeline: FillChunkData runs later on the base filler's thread and
            // may queue the chunk again for trees.
            chunkFillerBase.AddItem(position);
        }

        /// <summary>
        /// Vector3.zero marks the location as not yet computed.
        /// </summary>
        Vector3 spawnLocation = Vector3.zero;

        /// <summary>
        /// Computed once and cached. It uses the float surface height at the configured start
        /// column plus one. Trees.MoveUpToFreeSpace then lifts the point above any generated tree
        /// blocks.
        /// </summary>
        public Vector3 GetSpawnLocation(Player player) {
            if(spawnLocation == Vector3.zero) {
                Vector3Int start = new Vector3Int(new Vector3(variables.StartingX, GetHeight(variables.StartingX, variables.StartingZ) + 1, variables.StartingZ));
                start = Trees.MoveUpToFreeSpace(start);
                spawnLocation = start.Vector;
            }
            return spawnLocation;
        }

        /// <summary>
        /// Runs the full, unrounded height calculation. It is not cached.
        /// </summary>
        public float GetHeight(double x, double z) {
            return new HeightResults(x, z).Resolved;
        }

        public void StartSendingBiomeData(Player player) {
            StartSendingBiomeData(player, null);
        }

        /// <summary>
        /// Sends the biome blend at the player's current x, z as a buffered reliable message:
        /// message type, day flag, then GetBiomeData's count and pairs. It then reschedules itself
        /// on the main thread with a 1.0 delay argument. The chain stops at the first call that
        /// finds ShouldSendData false.
        /// </summary>
        private void StartSendingBiomeData(Player player, System.Action sendAction = null) {
            if(player.ShouldSendData) {
                Vector3 position = player.Position;
                HeightResults results = new HeightResults(position.x, position.z);
                using(ByteBuilder builder = ByteBuilder.Get()) {
                    builder.Write(ClientMessageType.BiomeData);
                    builder.Write(TimeCycle.IsDay);
                    results.GetBiomeData(builder);
                    NetworkWrapper.Send(builder.ToArray(), player, NetworkMessageReliability.ReliableWithBuffering);
                }
                if(sendAction == null) {
                    // The reschedule goes through the public overload, so each round builds a new
                    // closure for the same player.
                    sendAction = () => StartSendingBiomeData(player);
                }
                ThreadManager.InvokeOnMainThread(sendAction, 1.0);
            }
        }

        /// <summary>
        /// Returns the 256 bare results for the 16×16 block of columns starting at (x, z), from the
        /// cache if present. Otherwise it computes a full HeightResults for each column.
        /// </summary>
        private static GeneratorResultsBare[] GetResultsArray(int x, int z) {
            GeneratorResultsBare[] resultsArray;
            if(GeneratorCache.TryGet(new Vector2Int(x, z), out resultsArray)) {
                return resultsArray;
            }
            resultsArray = GeneratorResultsPool.Get();
            int xMax = x + 16;
            int zMax = z + 16;
            int arrayIndex = 0;
            // Fill order is x outer and z inner, so the entry for (xPos, zPos) sits at (xPos - x)
            // × 16 + (zPos - z). FillChunkData and NewTreeColumn both index this way.
            for(int xPos = x; xPos < xMax; xPos++) {
                for(int zPos = z; zPos < zMax; zPos++) {
                    resultsArray[arrayIndex++] = new HeightResults(xPos, zPos).ToBareResults();
                }
            }
            // The new array joins the cache, which may evict and return another array to the pool.
            GeneratorCache.Add(new Vector2Int(x, z), resultsArray);
            return resultsArray;
        }

        /// <summary>
        /// layers are automatically sorted by depth on insert.
        /// </summary>
        /// <param name="depth">Depth.</param>
        /// <param name="block">Block.</param>
        /// <param name="chance">Chance of spawning (in %)</param>
        public List<DepthLayer> layers = new List<DepthLayer>();

        /// <summary>
        /// One ore candidate at an exact depth below the surface. chance is compared against a
        /// 0..100 roll.
        /// </summary>
        public struct DepthLayer {
            public int depth;
            public ushort block;
            public byte chance;
        }

        /// <summary>
        /// Keeps layers sorted by descending depth: the new layer is inserted before the first
        /// shallower one. Equal depths keep insertion order, so at depth 22 the order is Iron,
        /// Clay, Gypsum. layersMaxDepth tracks the deepest layer added.
        /// </summary>
        public void AddDepthLayer(ushort depth, ushort block, byte chance) {
            DepthLayer depthLayer = new DepthLayer() { depth = depth, block = block, chance = chance };
            layersMaxDepth = Math.Max(depth, layersMaxDepth);
            for(int i = 0; i < layers.Count; i++) {
                if(layers[i].depth < depth) {
                    layers.Insert(i, depthLayer);
                    return;
                }
            }
            layers.Add(depthLayer);
        }

        /// <summary>
        /// For processing the actual chunk data, all the work is done here
        /// </summary>
        /// <param name="pos"></param>
        void FillChunkData(Vector3Int pos) {
            // Runs on the base filler thread. Chunks no longer present are skipped.
            Chunk chunk = World.GetChunk(pos);
            if(chunk != null) {
                bool unload = false;

                // The write lock covers the state check, data set and state change. The unload is
                // deferred until after the lock is released.
                chunk.LockWriteData();
                try {
                    // Only chunks still waiting for data are filled, so a chunk queued twice is
                    // only filled once.
                    if(chunk.DataState == Chunk.ChunkDataState.FillingData) {
                        ushort[] blockArr = threadedChunkArray.Get();
                        // The chunk centre sample decides whether the chunk can be air-filled
                        // without per-column work.
                        var results = new HeightResults(pos.x + 8, pos.z + 8).ToBareResults();

                        int maxHeight = int.MinValue, minHeight = int.MaxValue;

                        int arrayIndex = 0;

                        // A chunk whose bottom is more than 20 above the centre height is filled
                        // with Air. The height bounds are set to centre ±20 for the tree test,
                        // which treats every column as within 20 of the centre.
                        if(pos.y > results.heightResolved + MAX_HEIGHT_DIFF_FROM_MIDDLE) {
                            maxHeight = results.heightResolved + MAX_HEIGHT_DIFF_FROM_MIDDLE;
                            minHeight = results.heightResolved - MAX_HEIGHT_DIFF_FROM_MIDDLE;
                            arrayIndex = 0;
                            for(; arrayIndex < blockArr.Length; arrayIndex++) {
                                blockArr[arrayIndex] = BuiltinBlocks.Air;
                            }
                        } else {
                            var resultsArray = GetResultsArray(pos.x, pos.z);

                            for(int x = 0; x < 16; x++) {
                                for(int z = 0; z < 16; z++) {
                                    // Block layout is x × 256 + y × 16 + z. resultsArray is read
                                    // in the same x-then-z order it was filled.
                                    int xzIndex = (x * 256) + z;
                                    results = resultsArray[arrayIndex++];

                                    maxHeight = Math.Max(maxHeight, results.heightResolved);
                                    minHeight = Math.Min(minHeight, results.heightResolved);
                                    for(int y = 0; y < 16; y++) {
                                        // Chunk-local y is offset by pos.y to get the world height
                                        // that GetBlockType compares with the surface.
                                        blockArr[xzIndex + (y * 16)] = GetBlockType(results, y + pos.y);
                                    }
                                }
                            }
                        }

                        // blockArr returns to the pool right after SetData. Later fills reuse and
                        // clear it, so nothing may keep referring to it.
                        chunk.SetData(blockArr);
                        threadedChunkArray.Return(blockArr);

                        // If the chunk lies wholly below the lowest reach of any tree above the
                        // lowest column, or wholly above the highest reach, no tree block can land
                        // in it. It is finished here without the tree stage.
                        if(pos.y + 16 < minHeight + Trees.MaximumTreeSize.min.y || pos.y > maxHeight + Trees.MaximumTreeSize.max.y) {
                            chunk.DataState = Chunk.ChunkDataState.DataFull;
                            chunk.IsDirty = true;

                            chunk.SendToReceivingPlayersDataLocked();

                            // Finished chunks are either registered to stay loaded and passed to
                            // the AI manager, or marked for unloading.
                            if(ChunkUpdating.ShouldKeepChunkLoaded(chunk, out int keepType)) {
                                ChunkUpdating.Add(chunk.Position, keepType);
                                AIManager.QueueDataReady(chunk);
                            } else {
                                unload = true;
                            }
                        } else {
                            chunk.DataState = Chunk.ChunkDataState.DataMinusTrees;
                            chunkFillerTrees.AddItem(pos);
                        }
                    }
                } finally {
                    chunk.UnlockWriteData();
                }

                // Unloading happens after UnlockWriteData, outside the try/finally.
                if(unload) {
                    World.Unload(chunk);
                }
            }
        }

        /// <summary>
        /// Tree stage, run on the tree filler thread. It only acts on chunks still in
        /// DataMinusTrees, then follows the same finish, keep or unload steps as FillChunkData.
        /// </summary>
        static void AddTrees(Vector3Int pos) {
            Chunk chunk = World.GetChunk(pos);
            if(chunk != null) {
                bool unload = false;

                chunk.LockWriteData();
                try {
                    if(chunk.DataState == Chunk.ChunkDataState.DataMinusTrees) {
                        Trees.AddToChunk(chunk);

                        chunk.DataState = Chunk.ChunkDataState.DataFull;
                        chunk.IsDirty = true;

                        chunk.SendToReceivingPlayersDataLocked();

                        if(ChunkUpdating.ShouldKeepChunkLoaded(chunk, out int keepType)) {
                            ChunkUpdating.Add(chunk.Position, keepType);
                            AIManager.QueueDataReady(chunk);
                        } else {
                            unload = true;
                        }
                    }
                } finally {
                    chunk.UnlockWriteData();
                }
                if(unload) {
                    World.Unload(chunk);
                }
            }
        }

        /// <summary>
        /// Maps a bare column result and a world y to a block id. Depth is the number of blocks
        /// below the rounded surface: negative above it and 0 at the top block.
        /// </summary>
        private ushort GetBlockType(GeneratorResultsBare results, int height) {
            // The bottom layer at world y 0 is InfiniteStone in every biome.
            if(height == 0)
                return BuiltinBlocks.InfiniteStone;

            int depth = (results.heightResolved - height);
            var biome = results.biome;
            switch(biome) {
                case EBiomeType.Ocean:
                // Ocean columns are empty above sea level and water between the sea floor and sea
                // level. At and below the floor they fall through to the sand and stone rules.
                if(height > variables.HeightOcean)
                    return 0;
                if(depth < 0)
                    return BuiltinBlocks.Water;
                break;
                default:
                if(depth < 0)
                    return 0;
                // Land surface block by biome. Mediterranean, TemperateForest and any other
                // unlisted biome get GrassTemperate.
                if(depth == 0) {
                    switch(results.biome) {
                        case EBiomeType.Snow:
                        return BuiltinBlocks.Snow;
                        case EBiomeType.Desert:
                        case EBiomeType.Shore:
                        return BuiltinBlocks.Sand;
                        case EBiomeType.RainForest:
                        return BuiltinBlocks.GrassRainForest;
                        case EBiomeType.Savanna:
                        return BuiltinBlocks.GrassSavanna;
                        case EBiomeType.Taiga:
                        return BuiltinBlocks.GrassTaiga;
                        case EBiomeType.Tundra:
                        return BuiltinBlocks.GrassTundra;
                        default:
                        return BuiltinBlocks.GrassTemperate;
                    }
                }
                break;
            }


            // Depths 1..14 are top soil and then stone. From 15 down to layersMaxDepth ore layers
            // are rolled. Anything deeper, or any layer roll that misses, ends as DarkStone. Ocean
            // floors at depth 0 also land here and get sand.
            if(depth <= layersMaxDepth) {
                if(depth < 15) {
                    // Top soil thickness comes from TopLayerThickness: sand for desert, ocean and
                    // shore, stone for snow, dirt otherwise.
                    if(depth < variables.TopLayerThickness) {
                        switch(results.biome) {
                            case EBiomeType.Desert:
                            case EBiomeType.Ocean:
                            case EBiomeType.Shore:
                            return BuiltinBlocks.Sand;
                            case EBiomeType.Snow:
                            return BuiltinBlocks.StoneBlock;
                            default:
                            return BuiltinBlocks.Dirt;
                        }
                    }
                    return BuiltinBlocks.StoneBlock;
                } else {
                    // Layers are sorted deepest first. Deeper layers are skipped, equal ones each
                    // get an independent roll in list order, and the scan stops at the first
                    // shallower layer. Example: depth 22 rolls Iron, then Clay, then Gypsum at 10%
                    // each.
                    for(int i = 0; i < layers.Count; i++) {
                        var depthLayer = layers[i];
                        if(depthLayer.depth < depth) {
                            break;
                        }
                        if(depthLayer.depth == depth && Welremex.Random.Next(0, 100) < depthLayer.chance) {
                            return depthLayer.block;
                        }
                    }
                }
            }
            return BuiltinBlocks.DarkStone;

        }

        /// <summary>
        /// Per-column tree parameters from GetTreeResults. The constructor converts the raw roll
        /// and density values it receives.
        /// </summary>
        private struct TreeResults {
            public double treeRoll, treeChance, treeDensity;
            public ETreeType treeType;
            public int groundHeight;

            public TreeResults(ETreeType type, int groundHeight, double roll = 0, double chance = 0, double density = 1) {
                this.groundHeight = groundHeight;
                this.treeType = type;
                // Maps a noise roll of -1..1 to 1..0, so a higher noise value gives a lower roll
                // and more trees under the treeRoll > treeChance test.
                this.treeRoll = 0.5 * (1 - roll);
                this.treeChance = chance;
                // Stored as the inverse, so the default density 1 stays 1.
                this.treeDensity = 1 / density;
            }
        }

        /// <summary>
        /// Loads tree and forest definitions and decides which tree blocks belong to each 16×16
        /// chunk column. It serves both the tree stage and spawn placement.
        /// </summary>
        public static class Trees {
            /// <summary>
            /// A reciprocal pair (1 / 0.00013 = 7692.3…). NewTreeColumn uses them to turn the
            /// slowly varying tree roll into a fast-varying 0..1 value.
            /// </summary>
            private const double GeneratorDivisor = 0.00013;
            private const double OneOverDivisor = 7692.307692307693;
            private static Dictionary<string, TreeConfig> treeStorage;
            private static Dictionary<string, ForestConfig> forestStorage;

            /// <summary>
            /// Union of every tree's block bounds relative to its base. FillChunkData uses it to
            /// skip the tree stage and NewTreeColumn uses it to size its search area.
            /// </summary>
            public static BoundsInt MaximumTreeSize;
            /// <summary>
            /// Forest file names NewTreeColumn looks up in forestStorage; each must exist as a JSON
            /// file in gamedata/structures/trees/.
            /// </summary>
            private const string temperateForest = "temperate";
            private const string savannaForest = "savanna";
            private const string taigaForest = "taiga";
            private const string jungleForest = "jungle";

            /// <summary>
            /// Tree blocks clipped to one column, with their inclusive bounding box. BlocksToAdd
            /// stays null when no tree reaches the column.
            /// </summary>
            private class TreeColumn {
                public Structures.StructureBlock[] BlocksToAdd;
                public BoundsInt BlocksToAddBounds;
            }

            /// <summary>
            /// Individual trees load first because each forest file looks up trees by name in
            /// treeStorage. Keys are file names without extension, and duplicate names make
            /// Dictionary.Add throw.
            /// </summary>
            public static void Initialize() {
                IOHelper.CreateDirectoryFromFile("gamedata/structures/trees/individualTrees/");
                var files = Directory.GetFiles("gamedata/structures/trees/individualTrees/", "*.json");
                treeStorage = new Dictionary<string, TreeConfig>(files.Length);
                MaximumTreeSize = default(BoundsInt);
                for(int i = 0; i < files.Length; i++) {
                    string fileName = Path.GetFileNameWithoutExtension(files[i]);
                    var tc = new TreeConfig(files[i]);
                    treeStorage.Add(fileName, tc);
                    MaximumTreeSize = BoundsInt.Union(tc.blockLimits, MaximumTreeSize);
                }

                IOHelper.CreateDirectoryFromFile("gamedata/structures/trees/");
                // Directory.GetFiles without a SearchOption only lists the top folder, so the
                // individual tree files in the subfolder are not read as forests.
                files = Directory.GetFiles("gamedata/structures/trees/", "*.json");
                forestStorage = new Dictionary<string, ForestConfig>(files.Length);
                for(int i = 0; i < files.Length; i++) {
                    string fileName = Path.GetFileNameWithoutExtension(files[i]);
                    Log.Write("[Initializing] Loading forest from file: {0}", fileName);
                    forestStorage.Add(fileName, new ForestConfig(files[i]));
                }
            }

            /// <summary>
            /// Writes the column's tree blocks that fall inside this chunk. Only air or
            /// leaf-derived blocks are replaced, so terrain and trunks placed earlier survive a
            /// later leaf.
            /// </summary>
            public static void AddToChunk(Chunk c) {
                var column = GetTreeColumn(c.Position.xz);
                if(column.BlocksToAdd == null) return;
                BoundsInt overlap;
                // The intersection limits the per-block checks to blocks inside the chunk.
                if(BoundsInt.Intersection(c.Bounds, column.BlocksToAddBounds, out overlap)) {
                    var dataWriter = c.Data;
                    for(int i = 0; i < column.BlocksToAdd.Length; i++) {
                        var structureBlock = column.BlocksToAdd[i];
                        if(overlap.Contains(structureBlock.position)) {
                            var local = structureBlock.position.ToChunkLocal();
                            //to only override air or leaf (leaf placed >= tree placed)
                            ushort existing = dataWriter[local.Index];
                            if(existing == BuiltinBlocks.Air || ItemTypesServer.TypeHasParentOfType(existing, BuiltinBlocks.Leaves)) {
                                dataWriter = dataWriter.Set(local, structureBlock.type);
                            }
                        }
                    }
                    // Set returns the updated data, so the value kept from the loop is written
                    // back through c.Data once at the end.
                    c.Data = dataWriter;
                }
            }

            /// <summary>
            /// Moves a point up until it and the block above are clear of this column's tree
            /// blocks. Terrain is not checked. Example: a trunk at y=10 shifts to 11; if 12 is a
            /// leaf it shifts by 2 to 13.
            /// </summary>
            public static Vector3Int MoveUpToFreeSpace(Vector3Int position) {
                var column = GetTreeColumn(position.ToChunk().xz);
                if(column.BlocksToAdd == null) {
                    return position;
                }
                while(true) {
                    // Once the point and the block above are both outside the trees' bounding box,
                    // no tree block can be there.
                    if(!column.BlocksToAddBounds.Contains(position) && !column.BlocksToAddBounds.Contains(position.Add(0, 1, 0)))
                        return position;
                    int shift = 0;
                    for(int i = 0; i < column.BlocksToAdd.Length; i++) {
                        if(column.BlocksToAdd[i].position == position) {
                            shift = 1;
                            break;
                        }
                    }
                    if(shift == 0) {
                        var next = position.Add(0, 1, 0);
                        for(int i = 0; i < column.BlocksToAdd.Length; i++) {
                            if(column.BlocksToAdd[i].position == next) {
                                shift = 2;
                                break;
                            }
                        }
                    }
                    if(shift == 0) {
                        return position;
                    }
                    // Shift 1 when the point itself is a tree block, 2 when only the block above
                    // is.
                    position.y += shift;
                }
            }

            /// <summary>
            /// Holds up to 256 columns. Columns are rebuilt from cached terrain results when
            /// evicted.
            /// </summary>
            private static CacheLastUsed<Vector2Int, TreeColumn> columnCache = new CacheLastUsed<Vector2Int, TreeColumn>(256);
            /// <summary>
            /// Reused scratch list for NewTreeColumn: cleared at the start of each build and copied
            /// out with ToArray at the end.
            /// </summary>
            private static List<Structures.StructureBlock> columnTreesCache = new List<Structures.StructureBlock>();
            public static Variables variables = new Variables();

            /// <summary>
            /// Cached lookup by column origin; misses build the column and cache it.
            /// </summary>
            static TreeColumn GetTreeColumn(Vector2Int column) {
                TreeColumn treeColumn;
                if(columnCache.TryGet(column, out treeColumn)) {
                    return treeColumn;
                }
                treeColumn = NewTreeColumn(column);
                columnCache.Add(column, treeColumn);
                return treeColumn;
            }

            /// <summary>
            /// Finds every tree whose template could reach the given 16×16 column. It scans the
            /// columns within MaximumTreeSize around it, rolls a tree for each ground column from
            /// cached terrain results, and keeps the blocks that fall inside the column.
            /// </summary>
            static TreeColumn NewTreeColumn(Vector2Int column) {
                //find all relevant chunks
                Vector2Int min = column - MaximumTreeSize.Size.xz;
                // The search is widened by the largest tree size on each side, plus 16 on the far
                // side so that it covers the column itself.
                Vector2Int max = column + MaximumTreeSize.Size.xz + new Vector2Int(16, 16);

                Vector2Int chunkMin = min.ToChunk();
                Vector2Int chunkMax = max.ToChunk();

                //a bounds inside the column that's +- infinite in Y
                var columnBoxInfinite = new BoundsInt(new Vector3Int(column.x, -1000000000, column.y),
                    new Vector3Int(column.x + 15, 1000000000, column.y + 15));

                columnTreesCache.Clear();

                // Steps by 16, so chunkX and chunkZ are column origins that match
                // GetResultsArray's cache keys.
                for(int chunkX = chunkMin.x; chunkX <= chunkMax.x; chunkX += 16) {
                    for(int chunkZ = chunkMin.y; chunkZ <= chunkMax.y; chunkZ += 16) {
                        var resultsArray = GetResultsArray(chunkX, chunkZ);
                        for(int xPos = chunkX; xPos < chunkX + 16; xPos++) {
                            for(int zPos = chunkZ; zPos < chunkZ + 16; zPos++) {
                                // The cached bare result is rebuilt into a HeightResults, so tree
                                // choice sees only the dominant biome and the rounded height.
                                var hresults = new HeightResults(xPos, zPos, resultsArray[((xPos - chunkX) * 16) + (zPos - chunkZ)]);
                                TreeResults tresults = hresults.GetTreeResults();
                                // Columns without a tree type, or whose roll exceeds the biome's
                                // chance, get no tree.
                                if(tresults.treeType == ETreeType.None || tresults.treeRoll > tresults.treeChance) {
                                    continue;
                                }
                                // Keeps only the position of the roll within a 0.00013-wide step,
                                // scaled to 0..1. Example: 0.500065 leaves 0.000085, which scales
                                // to about 0.65.
                                double treeRoll = tresults.treeRoll % GeneratorDivisor * OneOverDivisor;
                                ForestConfig config;
                                switch(tresults.treeType) {
                                    case ETreeType.Savanna:
                                    config = forestStorage[savannaForest];
                                    break;
                                    case ETreeType.Taiga:
                                    config = forestStorage[taigaForest];
                                    break;
                                    case ETreeType.Jungle:
                                    config = forestStorage[jungleForest];
                                    break;
                                    case ETreeType.Temperate:
                                    default:
                                    config = forestStorage[temperateForest];
                                    break;
                                }
                                // The tree stands on the block above the rounded ground height.
                                if(config.IsTree(treeRoll, out TreeConfig treeToAdd)) {
                                    AddTree(treeToAdd, new Vector3Int(xPos, tresults.groundHeight + 1, zPos), columnTreesCache, columnBoxInfinite);
                                }
                            }
                        }
                    }
                }

                var treeColumn = new TreeColumn();

                // An empty column keeps BlocksToAdd null, which AddToChunk and MoveUpToFreeSpace
                // test first.
                if(columnTreesCache.Count == 0) {
                    return treeColumn; //empty
                }

                treeColumn.BlocksToAdd = columnTreesCache.ToArray();

                // Inclusive min and max over all kept blocks, starting from the extreme vectors so
                // the first block sets both.
                var minVector = Vector3Int.maximum;
                var maxVector = Vector3Int.minimum;
                for(int i = 0; i < treeColumn.BlocksToAdd.Length; i++) {
                    var structureBlock = treeColumn.BlocksToAdd[i];
                    minVector = Vector3Int.Min(minVector, structureBlock.position);
                    maxVector = Vector3Int.Max(maxVector, structureBlock.position);
                }

                treeColumn.BlocksToAddBounds = new BoundsInt(minVector, maxVector);

                return treeColumn;
            }

            /// <summary>
            /// One tree template: its blocks relative to the base, plus their inclusive min and
            /// max.
            /// </summary>
            private struct TreeConfig {
                public Structures.StructureBlock[] blocks;
                public BoundsInt blockLimits;

                public TreeConfig(string jsonPath) {
                    blocks = Structures.ReadStructure(jsonPath);
                    Vector3Int min = Vector3Int.maximum, max = Vector3Int.minimum;
                    for(int i = 0; i < blocks.Length; i++) {
                        min = Vector3Int.Min(min, blocks[i].position);
                        max = Vector3Int.Max(max, blocks[i].position);
                    }
                    //AddTree occurs when Union bounds intersects, but inner won't work, needs to be inclusive
                    blockLimits = new BoundsInt(min, max);
                }
            }

            /// <summary>
            /// Places template t at position and adds the blocks that fall inside columnBox.
            /// Templates whose translated bounds miss the box are skipped without a per-block
            /// check.
            /// </summary>
            private static void AddTree(TreeConfig t, Vector3Int position, List<Structures.StructureBlock> blocksToAdd, BoundsInt columnBox) {
                if(BoundsInt.Intersects(t.blockLimits.Translate(position), columnBox)) {
                    for(int i = 0; i < t.blocks.Length; i++) {
                        var blockTemplate = t.blocks[i];
                        blockTemplate.position += position;
                        if(columnBox.Contains(blockTemplate.position)) {
                            blocksToAdd.Add(blockTemplate);
                        }
                    }
                }
            }

            /// <summary>
            /// Weighted list of trees for one forest type, read from JSON with a density and a list
            /// of tree name and chance entries.
            /// </summary>
            private struct ForestConfig {
                private TreeConfigChance[] forestTrees;

                private struct TreeConfigChance {
                    public TreeConfig tree;
                    public double chance;

                    /// <summary>
                    /// Each chance is multiplied by the forest density and accumulated, so chance
                    /// holds a running upper bound. Example: density 0.1 and chances 0.5 and 0.3
                    /// give bounds 0.05 and 0.08.
                    /// </summary>
                    public TreeConfigChance(JSONNode node, ref double summedChance, double density) {
                        tree = treeStorage[node["tree"].GetAs<string>()];
                        var localChance = node["chance"].GetAs<double>() * density;
                        chance = localChance + summedChance;
                        summedChance += localChance;
                    }
                }

                /// <summary>
                /// A file that JSON.Deserialize cannot read leaves forestTrees null.
                /// </summary>
                public ForestConfig(string jsonPath) {
                    if(JSON.Deserialize(jsonPath, out JSONNode rootNode, true, true)) {
                        var density = rootNode["density"].GetAs<double>();
                        var treesNode = rootNode["trees"];
                        forestTrees = new TreeConfigChance[treesNode.ChildCount];
                        double chanceBase = 0;
                        for(int i = 0; i < forestTrees.Length; i++) {
                            forestTrees[i] = new TreeConfigChance(treesNode[i], ref chanceBase, density);
                        }
                    } else {
                        forestTrees = null;
                    }
                }

                /// <summary>
                /// Returns the first tree whose running bound exceeds the roll. With bounds 0.05
                /// and 0.08, a roll of 0.06 picks the second tree and 0.09 picks none.
                /// </summary>
                public bool IsTree(double roll, out TreeConfig rolledTree) {
                    for(int i = 0; i < forestTrees.Length; i++) {
                        TreeConfigChance tree = forestTrees[i];
                        if(roll < tree.chance) {
                            rolledTree = tree.tree;
                            return true;
                        }
                    }
                    rolledTree = default(TreeConfig);
                    return false;
                }
            }
        }

        /// <summary>
        /// Terrain settings read from the Terrain section of gamedata/settings/server.json. Heights
        /// are in blocks, and IslandHeightHalf and IslandWidthHalf are distances from 0 to the
        /// island edge.
        /// </summary>
        [AutoVariable]
        public class Variables : VariablesHelper {
            public Variables() : base("gamedata/settings/server.json", "Terrain") { }

            public int TopLayerThickness;

            public int HeightOcean;
            public int HeightOceanFloor;
            public int HeightTerrain;
            public float CoastWeight;
            public float ShoreHeight;

            public double IslandHeightHalf;
            public double IslandWidthHalf;

            public int StartingX;
            public int StartingZ;

            [NonAutoVariable]
            public double OneOverIslandWidthHalf;
            [NonAutoVariable]
            public double OneOverIslandHeightHalf;

            /// <summary>
            /// Derives the reciprocals from the loaded half-extents on each reload. A zero
            /// half-extent gives infinity under double division rather than an exception.
            /// </summary>
            public override void ReloadSettingsExtension() {
                OneOverIslandHeightHalf = 1.0 / IslandHeightHalf;
                OneOverIslandWidthHalf = 1.0 / IslandWidthHalf;
            }
        }
    }
}
