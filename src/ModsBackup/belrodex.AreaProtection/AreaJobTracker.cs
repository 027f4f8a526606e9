/*
 * Tracks player-made areas in two dictionaries: one list per owner, and one list per region. A job
 * whose bounds span several regions appears in each region's list. RegisterAreaJob rejects any job
 * that intersects an existing one, found through the region index, and otherwise adds it to both
 * indexes. RemoveJob undoes both, returns emptied lists to AreaJobListPool, resends the owner's
 * areas and calls OnRemove. Registered definitions create jobs by identifier, and the Load and
 * Save callbacks drive their loading and saving.
 */
using static ModLoader;
using Welremex;
using Welremex.Chatting;
using Welremex.JSON;
using Welremex.Threading;
using static Players;
using System;
using System.Collections.Generic;

//This manages all the areas created by players, what blocks are inside of which areas, etc.
[ModManager]
public static class AreaJobTracker
{
    /// <summary>
    /// Returns the same list instance, not a copy.
    /// </summary>
    public static List<IAreaJobDefinition> RegisteredAreaJobDefinitions { get => registeredAreaJobDefinitions; }
    /// <summary>
    /// The delegate clears a list, so reused pooled lists do not carry old jobs.
    /// </summary>
    public static ThreadedObjectPool<List<IAreaJob>> AreaJobListPool = new ThreadedObjectPool<List<IAreaJob>>(null, 10, delegate (List<IAreaJob> list) {
        list.Clear();
    }, null); 
    /// <summary>
    /// Kept in registration order. CreateNewAreaJob searches it linearly, and Load and Save iterate
    /// all of it.
    /// </summary>
    private static List<IAreaJobDefinition> registeredAreaJobDefinitions = new List<IAreaJobDefinition>(); //Contains the registered area job definitions

    //Gets the areas of each owner
    private static Dictionary<Player, List<IAreaJob>> playerTrackedJobs = new Dictionary<Player, List<IAreaJob>>();

    //Gets the areas of each region
    private static Dictionary<Vector3Int, List<IAreaJob>> globalTrackedJobs = new Dictionary<Vector3Int, List<IAreaJob>>();
    //When you have a position, you get which region = position.ToRegion()
    //then, get the positions of all the different areas there

    public static void RegisterAreaJobDefinition(IAreaJobDefinition definition)
    {
        // No duplicate check is made, so the first definition registered with an identifier is the
        // one CreateNewAreaJob uses.
        AreaJobTracker.registeredAreaJobDefinitions.Add(definition);
    }

    //For areas with no sub arguments (no mesh for instance)
    public static void CreateNewAreaJob(string identifier, Player player, Vector3Int min, Vector3Int max)
    {
        // Stops at the first definition whose identifier matches.
        for (int i = 0; i < AreaJobTracker.registeredAreaJobDefinitions.Count; i++)
        {
            if (AreaJobTracker.registeredAreaJobDefinitions[i].Identifier == identifier)
            {
                IAreaJob areaJob = AreaJobTracker.registeredAreaJobDefinitions[i].CreateAreaJob(player, min, max, 0);
                // A job that RegisterAreaJob rejects gets OnRemove and is not tracked.
                if (!AreaJobTracker.RegisterAreaJob(areaJob))
                {
                    areaJob.OnRemove();
                }
                return;
            }
        }
        // Reached only when no definition matches, and nothing is created.
        Log.WriteError("Unregistered area job definition: {0}", identifier);
    }

    //For areas with sub arguments (mesh for instance)
    public static void CreateNewAreaJob(string identifier, JSONNode args, Player player, Vector3Int min, Vector3Int max)
    {
        for (int i = 0; i < AreaJobTracker.registeredAreaJobDefinitions.Count; i++)
        {
            if (AreaJobTracker.registeredAreaJobDefinitions[i].Identifier == identifier)
            {
                IAreaJob areaJob = AreaJobTracker.registeredAreaJobDefinitions[i].CreateAreaJob(player, min, max, 0);

                // Only jobs that implement IAreaJobSubArguments receive args, and they receive
                // them before registration. Other jobs ignore args.
                if (areaJob is IAreaJobSubArguments areaJobSubArguments)
                {
                    areaJobSubArguments.SetArgument(args);
                }

                if (!AreaJobTracker.RegisterAreaJob(areaJob))
                {
                    areaJob.OnRemove();
                }
                return;
            }
        }
        Log.WriteError("Unregistered area job definition: {0}", identifier);
    }

    public static bool RegisterAreaJob(IAreaJob job)
    {
        if (job == null)
            return false;

        Vector3Int lowerMin = job.Minimum;
        Vector3Int lowerMax = job.Maximum;

        IAreaJob foundJob;
        // Any intersection with a tracked job rejects the new one, and the owner is told who owns
        // the overlapping area and its bounds.
        if (AreaJobTracker.ExistingAreaAt(lowerMin, lowerMax, out foundJob))
        {
            Chat.Send(job.Owner, string.Format("Area not made; overlaps with area owned by {0} from {1} to {2}", foundJob.Owner.Name, foundJob.Minimum, foundJob.Maximum), ChatSenderType.Server);
            return false;
        }

        Player key = job.Owner;
        List<IAreaJob> list;
        // The owner's list is created from the pool on that owner's first job.
        if (!AreaJobTracker.playerTrackedJobs.TryGetValue(key, out list))
        {
            list = AreaJobListPool.Get();
            AreaJobTracker.playerTrackedJobs[key] = list;
        }
        list.Add(job);
        // Adds the job to every region list it spans, which is what the overlap checks depend on.
        AreaJobTracker.AddJobToGlobalRegionHelper(job);

        return true;
    }

    public static bool ExistingAreaAt(Vector3Int min, Vector3Int max)
    {
        IAreaJob foundJob;
        return ExistingAreaAt(min, max, out foundJob);
    }

    /// <summary>
    /// A point query is a box where min and max are both pos.
    /// </summary>
    public static bool ExistingAreaAt(Vector3Int pos)
    {
        IAreaJob foundJob;
        return ExistingAreaAt(pos, pos, out foundJob);
    }

    public static bool ExistingAreaAt(Vector3Int pos, out IAreaJob foundJob)
    {
        return ExistingAreaAt(pos, pos, out foundJob);
    }

    public static bool ExistingAreaAt(Vector3Int min, Vector3Int max, out IAreaJob foundJob)
    {
        // The overlap test is BoundsInt.Intersects on the boxes made from each job's Minimum and
        // Maximum.
        BoundsInt boundingBox = new BoundsInt(min, max);
        // Scans every region between min and max inclusive. Jobs are listed under every region of
        // their own range, so any job sharing one of these regions is checked.
        Vector3Int position = min.ToRegion();
        Vector3Int position2 = max.ToRegion();

        //Check all the regions the area is inside of, for itnersections with other areas
        for (int i = position.x; i <= position2.x; i++)
        {
            for (int j = position.y; j <= position2.y; j++)
            {
                for (int k = position.z; k <= position2.z; k++)
                {
                    Vector3Int key = new Vector3Int(i, j, k);
                    List<IAreaJob> list;
                    if (globalTrackedJobs.TryGetValue(key, out list))
                    {
                        for (int l = 0; l < list.Count; l++)
                        {
                            BoundsInt boundingBox2 = new BoundsInt(list[l].Minimum, list[l].Maximum);
                            if (BoundsInt.Intersects(boundingBox, boundingBox2))
                            {
                                // Returns the first intersecting job in loop order, and any others
                                // are not reported.
                                foundJob = list[l];
                                return true;
                            }
                        }
                    }
                }
            }
        }

        foundJob = null;
        return false;
    }

    //Gets all the areas the min-max overlaps with
    public static bool ExistingAreaAt(Vector3Int min, Vector3Int max, out List<IAreaJob> foundJobs)
    {

        BoundsInt boundingBox = new BoundsInt(min, max);
        // Stays null when nothing intersects, so the caller only receives a pooled list if there
        // was a match.
        foundJobs = null;
        Vector3Int position = min.ToRegion();
        Vector3Int position2 = max.ToRegion();
        
        //Check all the regions the area is inside of, for itnersections with other areas
        for (int i = position.x; i <= position2.x; i++)
        {
            for (int j = position.y; j <= position2.y; j++)
            {
                for (int k = position.z; k <= position2.z; k++)
                {
                    Vector3Int key = new Vector3Int(i, j, k);
                    List<IAreaJob> list;
                    if (globalTrackedJobs.TryGetValue(key, out list))
                    {
                        for (int l = 0; l < list.Count; l++)
                        {
                            BoundsInt boundingBox2 = new BoundsInt(list[l].Minimum, list[l].Maximum);
                            if (BoundsInt.Intersects(boundingBox, boundingBox2))
                            {
                                if (foundJobs == null)
                                {
                                    foundJobs = AreaJobTracker.AreaJobListPool.Get();
                                }
                                // A job spanning several scanned regions appears in each of their
                                // lists, so this check stops it being added twice.
                                if (!foundJobs.Contains(list[l]))
                                {
                                    foundJobs.Add(list[l]);
                                }
                            }
                        }
                    }
                }
            }
        }
        return foundJobs != null;
    }

    public static void RemoveJob(IAreaJob job)
    {
        // Walks the same region range as AddJobToGlobalRegionHelper. This only matches if the
        // job's Minimum and Maximum have not changed since registration.
        Vector3Int position = job.Minimum.ToRegion();
        Vector3Int position2 = job.Maximum.ToRegion();

        List<IAreaJob> list;

        for (int x = position.x; x <= position2.x; x++)
        {
            for (int y = position.y; y <= position2.y; y++)
            {
                for (int z = position.z; z <= position2.z; z++)
                {
                    Vector3Int key = new Vector3Int(x, y, z);

                    //Get all the regions containing the area
                    if (globalTrackedJobs.TryGetValue(key, out list))
                    {
                        //Remove from the Area list
                        if (!list.Remove(job))
                        {
                            Log.WriteError("Unexpected removal of job that was untracked ({0} -> {1})", job.Minimum, job.Maximum);
                        }

                        //Remove the regions if no more areas there
                        if (list.Count == 0)
                        {
                            globalTrackedJobs.Remove(key);
                            AreaJobListPool.Return(list);
                        }
                    }
                    else
                    {
                        Log.WriteError("Unexpected removal of job that was untracked ({0} -> {1})", job.Minimum, job.Maximum);
                    }
                }
            }
        }

        if (playerTrackedJobs.TryGetValue(job.Owner, out list))
        {
            if (!list.Remove(job))
            {
                Log.WriteError("Unexpected removal of job that was untracked ({0} -> {1})", job.Minimum, job.Maximum);
            }
            // The same cleanup applies to the owner: an empty list is removed and pooled.
            if (list.Count == 0)
            {
                playerTrackedJobs.Remove(job.Owner);
                AreaJobTracker.AreaJobListPool.Return(list);
            }
        }
        else
        {
            Log.WriteError("Unexpected removal of job that was untracked ({0} -> {1})", job.Minimum, job.Maximum);
        }

        // The updated area list is sent before OnRemove, and only to connected owners.
        if (job.Owner.IsConnected)
        {
            SendData(job.Owner);
        }

        job.OnRemove();
    }

    public static void RemoveJobAt(Vector3Int min, Vector3Int max)
    {
        // Only min is used, so the job containing min is removed whatever max is.
        RemoveJobAt(min);
    }

    public static void RemoveJobAt(Vector3Int position)
    {
        IAreaJob job;
        // Removes at most one job, the first one found at the position.
        if (ExistingAreaAt(position, out job))
        {
            RemoveJob(job);
        }
        else
        {
            Log.Write("Tried to remove areajob at {0} but no tracked job there", position);
        }
    }

    private static void AddJobToGlobalRegionHelper(IAreaJob job)
    {
        Vector3Int position = job.Minimum.ToRegion();
        Vector3Int position2 = job.Maximum.ToRegion();

        //Add in all the regions the areas occupy
        for (int i = position.x; i <= position2.x; i++)
        {
            for (int j = position.y; j <= position2.y; j++)
            {
                for (int k = position.z; k <= position2.z; k++)
                {
                    Vector3Int key = new Vector3Int(i, j, k);
                    List<IAreaJob> list;
                    // For example, a job whose min is in region (0,0,0) and max in region (1,0,1)
                    // is added to 2×1×2 = 4 region lists.
                    if (!globalTrackedJobs.TryGetValue(key, out list))
                    {
                        list = AreaJobListPool.Get();
                        globalTrackedJobs[key] = list;
                    }
                    list.Add(job);
                }
            }
        }
    }

    //Called when the game sets up the different areas
    [ModCallback(EModCallbackType.AfterItemTypesDefined, "welremex.server.loadareajobs")]
    [ModCallbackDependsOn("welremex.server.loadnpcs")] //after NPCs are loaded
    private static void Load()
    {
        //Get the different area definitions, and run the start loading for all of them
        foreach (IAreaJobDefinition definition in registeredAreaJobDefinitions)
        {
            // Every definition's StartLoading runs before any FinishLoading, and an exception is
            // logged for that definition without stopping the others.
            try
            {
                definition.StartLoading();
            }
            catch (Exception e)
            {
                Log.WriteException(e);
            }
        }

        //Same but running finish loading after all definitions have run their start loading
        foreach (IAreaJobDefinition definition in registeredAreaJobDefinitions)
        {
            try
            {
                definition.FinishLoading();
            }
            catch (Exception e)
            {
                Log.WriteException(e);
            }
        }
    }

    //Called when the server closes or autosave a game
    [ModCallback(EModCallbackType.OnQuit, "welremex.server.saveareajobs")]
    [ModCallback(EModCallbackType.OnAutoSaveWorld, "welremex.server.autosaveareajobs")]
    private static void Save()
    {
        // With no world name, nothing is saved.
        if (ServerManager.WorldName == null)
            return;
        try
        {
            //For all players, run the save area job function for their areas
            foreach (KeyValuePair<Player, List<IAreaJob>> keyValuePair in playerTrackedJobs)
            {
                List<IAreaJob> list = keyValuePair.Value;
                for (int i = 0; i < list.Count; i++)
                {
                    try
                    {
                        // Each job saves in its own try, so one failure does not skip the rest of
                        // the jobs.
                        list[i].SaveAreaJob();
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e);
                    }
                }
            }

            //Finish saveing all area job definitions
            for (int k = 0; k < registeredAreaJobDefinitions.Count; k++)
            {
                try
                {
                    // FinishSaving runs only after every tracked job has had SaveAreaJob called.
                    registeredAreaJobDefinitions[k].FinishSaving();
                }
                catch (Exception e)
                {
                    Log.WriteException(e);
                }
            }
        }
        catch (Exception e)
        {
            Log.WriteException("Exception in saving all growable blocks:", e);
        }
    }

    public static void SendData(Player goal)
    {
        // Packet 15 layout: ushort id, variable-length uint count, then per job the
        // variable-length Minimum and Maximum, the mesh type byte and the area type byte.
        if (playerTrackedJobs.TryGetValue(goal, out var list))
        {
            using (ByteBuilder val = ByteBuilder.Get())
            {
                //We're sending area jobs (15) to the client
                val.Write((ushort)15);
                val.WriteVariable((uint)list.Count);

                //For each area, we send all the area info
                for (int j = 0; j < list.Count; j++)
                {
                    IAreaJob areaJob = list[j];
                    val.WriteVariable(areaJob.Minimum);
                    val.WriteVariable(areaJob.Maximum);
                    val.Write((byte)areaJob.AreaTypeMesh);
                    val.Write((byte)areaJob.AreaType);
                }

                //Send all the info to the player
                NetworkWrapper.Send(val.ToArray(), goal, NetworkMessageReliability.ReliableWithBuffering);
            }
        }
        else
        {
            // An owner with no tracked jobs still gets packet 15, with a count of 0.
            using (ByteBuilder val2 = ByteBuilder.Get())
            {
                val2.Write((ushort)15);
                val2.WriteVariable(0u);
                NetworkWrapper.Send(val2.ToArray(), goal, NetworkMessageReliability.ReliableWithBuffering);
            }
        }
    }
}
