/*
 * Tracks growing blocks in the world and schedules their updates by game time.
 * RegisterGrowableBlockType hooks add, remove and change callbacks for a definition's stage block
 * types. Placing a first-stage block asks the definition for a tracked instance, which goes into a
 * position table and into a min-heap keyed by next update time. On each update, every instance
 * whose key is below the current game time is popped and passed to its definition's UpdateBlock,
 * then requeued at the returned time or dropped from the table. Saving and loading go through all
 * definitions in separate phases, so each phase finishes for everything before the next begins.
 */
using System;
using System.Collections.Generic;
using Welremex;
using Welremex.Collections;
using static ModLoader;

namespace Server.GrowableBlocks
{
    [ModLoader.ModManager]
    public static class GrowableBlockManager
    {
        /// <summary>
        /// Min-heap keyed by the game time of a block's next update. Entries leave it only when
        /// Update extracts them; replacing a block marks the old entry invalid so Update discards
        /// it.
        /// </summary>
        static readonly BinaryHeap<double, IGrowableBlock> blockQueue = new BinaryHeap<double, IGrowableBlock>(64);

        /// <summary>
        /// One tracked block per position; used by TryGetGrowableBlock and StopTrackingBlock.
        /// </summary>
        static readonly Dictionary<Vector3Int, IGrowableBlock> blockTable = new Dictionary<Vector3Int, IGrowableBlock>(64);

        /// <summary>
        /// Maps each non-zero stage block index to its definition so StartTrackingBlock can find it
        /// from a placed type; a later definition with the same stage type overwrites the earlier
        /// one.
        /// </summary>
        static readonly Dictionary<ushort, IGrowableBlockDefinition> typeToBlockDefinition = new Dictionary<ushort, IGrowableBlockDefinition>();

        /// <summary>
        /// Kept in registration order, which is the order Save and Load call the definitions.
        /// </summary>
        static readonly List<IGrowableBlockDefinition> blockDefinitions = new List<IGrowableBlockDefinition>();

        /// <summary>
        /// Returns the live list, so changes by callers affect Save and Load.
        /// </summary>
        public static List<IGrowableBlockDefinition> RegisteredDefinitions
        {
            get
            {
                return blockDefinitions;
            }
        }

        /// <summary>
        /// For stages A, B and C: placing A starts tracking; A and B get remove and change handlers
        /// plus allowed changes A to B and B to C; C only gets a remove handler. Stages with a null
        /// BlockType are skipped, and a definition with no stages is logged and not registered.
        /// </summary>
        public static void RegisterGrowableBlockType(IGrowableBlockDefinition definition)
        {
            IList<IGrowableStage> growableStages = definition.GrowableStages;
            if (growableStages.Count == 0)
            {
                Log.WriteError("Ran into growable block definition with 0 stages");
                return;
            }

            // Only placing the first stage starts tracking; later stages are reached by changing
            // type.
            if (growableStages[0].BlockType != null)
            {
                ItemTypesServer.RegisterOnAdd(growableStages[0].BlockType, StartTrackingBlock);
            }
            if (growableStages.Count > 1)
            {
                for (int i = 0; i < growableStages.Count - 1; i++)
                {
                    IGrowableStage currentStage = growableStages[i];
                    IGrowableStage nextStage = growableStages[i + 1];

                    if (currentStage.BlockType != null)
                    {
                        ItemTypesServer.RegisterOnRemove(currentStage.BlockType, StopTrackingBlock);
                        ItemTypesServer.RegisterOnChange(currentStage.BlockType, OnStageGrew);
                        if (nextStage.BlockType != null)
                        {
                            ItemTypesServer.RegisterChangeTypes(currentStage.BlockType, new List<string> { nextStage.BlockType });
                        }
                    }
                }
            }
            // The final stage has no change handler but still stops tracking when removed.
            if (growableStages[growableStages.Count - 1].BlockType != null)
            {
                ItemTypesServer.RegisterOnRemove(growableStages[growableStages.Count - 1].BlockType, StopTrackingBlock);
            }
            for (int i = 0; i < growableStages.Count; i++)
            {
                // Index 0 is skipped and never maps to a definition.
                if (growableStages[i].BlockTypeIndex != 0)
                {
                    typeToBlockDefinition[growableStages[i].BlockTypeIndex] = definition;
                }
            }
            blockDefinitions.Add(definition);
        }

        /// <summary>
        /// A null block is ignored. The block is queued with key 0, which is below any positive
        /// game time, so the next Update processes it at once.
        /// </summary>
        public static void RegisterGrowableBlock(IGrowableBlock block)
        {
            if (block != null)
            {
                block.LastUpdateHours = TimeCycle.TotalTime;
                IGrowableBlock previousBlock;
                // A block already at this position is marked invalid so its heap entry is skipped
                // when extracted.
                if (blockTable.TryGetValue(block.Position, out previousBlock))
                {
                    previousBlock.SetInvalid();
                }
                blockTable[block.Position] = block;
                blockQueue.Add(0d, block);
            }
        }

        public static void StartTrackingBlock(Vector3Int position, ushort type, Players.Player player)
        {
            // Clears the position first, so a type with no definition leaves the position
            // untracked.
            blockTable.Remove(position);
            IGrowableBlockDefinition growableBlockDefinition;
            if (typeToBlockDefinition.TryGetValue(type, out growableBlockDefinition))
            {
                RegisterGrowableBlock(growableBlockDefinition.MakeGrowableBlock(position, type, player));
            }
        }

        public static void StopTrackingBlock(Vector3Int position, ushort type, Players.Player player)
        {
            IGrowableBlock growableBlock;
            if (blockTable.TryGetValue(position, out growableBlock))
            {
                // The block's heap entry stays until Update extracts it.
                growableBlock.OnStopTracking();
                blockTable.Remove(position);
            }
        }

        /// <summary>
        /// Empty; a stage change needs no bookkeeping here.
        /// </summary>
        public static void OnStageGrew(Vector3Int position, ushort typeOld, ushort typeNew, Players.Player player)
        {
        }

        /// <summary>
        /// The result is cast to T without a type check, so a block of another type throws
        /// InvalidCastException; when nothing is found, the null result is cast.
        /// </summary>
        public static bool TryGetGrowableBlock<T>(Vector3Int location, out T block) where T : IGrowableBlock
        {
            IGrowableBlock result;
            bool found = blockTable.TryGetValue(location, out result);
            block = (T)result;
            return found;
        }
        /// <summary>
        /// Matches the exact runtime type, not subclasses, and returns the first match in
        /// registration order.
        /// </summary>
        public static bool TryGetGrowableBlockDefinitionInstance<T>(out T instance) where T : IGrowableBlockDefinition
        {
            Type targetType = typeof(T);
            foreach (IGrowableBlockDefinition current in blockDefinitions)
            {
                if (current.GetType() == targetType)
                {
                    instance = (T)current;
                    return true;
                }
            }
            instance = default(T);
            return false;
        }

        [ModCallback(EModCallbackType.OnUpdate, "welremex.server.growables.update")]
        private static void Update()
        {
            double totalTime = TimeCycle.TotalTime;
            // Only keys strictly below the current time are due; a key equal to the time waits for
            // a later update.
            while (blockQueue.Count > 0 && blockQueue.PeekMinKey() < totalTime)
            {
                IGrowableBlock growableBlock = blockQueue.ExtractValueMin();
                // Null or invalid entries are dropped here without touching the table.
                if (growableBlock != null && growableBlock.IsValid)
                {
                    IGrowableBlockDefinition definition = growableBlock.Definition;
                    try
                    {
                        double nextUpdateHours;
                        // True reschedules the block at nextUpdateHours. False, or a null
                        // definition, removes its position from the table, and the block is not
                        // requeued.
                        if (definition != null && definition.UpdateBlock(growableBlock, totalTime, out nextUpdateHours))
                        {
                            blockQueue.Add(nextUpdateHours, growableBlock);
                        }
                        else
                        {
                            blockTable.Remove(growableBlock.Position);
                        }
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Welremex.Log.WriteException(ex);
                        continue;
                    }
                }
            }
        }

        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnQuit, "welremex.server.growableblocks.save")]
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnAutoSaveWorld, "welremex.server.growableblocks.save")]
        private static void Save()
        {
            // With no world loaded there is nothing to save.
            if (ServerManager.WorldName == null)
            {
                return;
            }
            try
            {
                // Walks the heap's storage order, not time order. Every PrepareSaving runs before
                // any SaveBlock, and FinishSaving runs per definition after both passes. A failing
                // block is logged and skipped.
                for (int i = 0; i < blockQueue.Count; i++)
                {
                    IGrowableBlock value = blockQueue.PeekValueAtIndex(i);
                    if (value != null)
                    {
                        try
                        {
                            value.Definition.PrepareSaving(value);
                        }
                        catch (Exception exception)
                        {
                            Log.WriteException(exception);
                        }
                    }
                }

                for (int i = 0; i < blockQueue.Count; i++)
                {
                    IGrowableBlock value = blockQueue.PeekValueAtIndex(i);
                    if (value != null)
                    {
                        try
                        {
                            value.Definition.SaveBlock(value);
                        }
                        catch (Exception exception)
                        {
                            Log.WriteException(exception);
                        }
                    }
                }

                for (int i = 0; i < blockDefinitions.Count; i++)
                {
                    try
                    {
                        blockDefinitions[i].FinishSaving();
                    }
                    catch (Exception exception)
                    {
                        Log.WriteException(exception);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.WriteException("Exception in saving all growable blocks:", exception);
            }
        }

        [ModCallback(EModCallbackType.AfterItemTypesDefined, "welremex.server.growableblocks.loadblocks")]
        private static void Load()
        {
            // Two passes, so every definition has started loading before any finishes.
            foreach (IGrowableBlockDefinition definition in blockDefinitions)
            {
                try
                {
                    definition.StartLoading();
                }
                catch (Exception exception)
                {
                    Log.WriteException(exception);
                }
            }
            foreach (IGrowableBlockDefinition definition in blockDefinitions)
            {
                try
                {
                    definition.FinishLoading();
                }
                catch (Exception exception)
                {
                    Log.WriteException(exception);
                }
            }
        }
    }
}
