/*
 * Shows a debug panel of named numeric statistics and timing graphs, fed through static methods
 * that any code can call. Values land in static arrays indexed by the enum values, with a dirty
 * flag per slot, and Update copies changed entries into the Text labels and Graph components once
 * per frame. Start must run first, because it builds those labels and graphs and allows the
 * stopwatches to run. Toggle shows or hides the panel, and IsRunning follows that state: while it
 * is false, calls to SetStat and IncrementStat are dropped.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;

public class DebugStats : MonoBehaviour
{
    public enum GraphType
    {
        FrameTime,
        UnityThread,
        Scripts,
        ChunkManager,
        LightUpdater,
        ChunkRequests,
        ChunkQueue,
        FileSaver,
        TerrainGeneratorBase,
        TerrainGeneratorTrees,
        AIGeneration,
    }

    public enum NumberType
    {
        ReceivedBytes,
        SendBytes,
        PositionX,
        PositionY,
        PositionZ,
        QueuedChunks,
        ChunksInTransfer,
        ChunkUpdatesQueued,
        ChunkTransferWindow,
        QueuedLightUpdates,
        DayTime,
        MonoMemoryUsedMB,
        TimeSinceHeartBeat,
        RTTLastMS,
        RTTMinMS,
        ActiveChunks,
        AIJobs,
        MonsterCount,
        NPCCount,
        PlayerCount,
    }

    /// <summary>
    /// Holds the ticks of the last whole frame as read in Update, and is the divisor for
    /// stopwatch-based graphs.
    /// </summary>
    public static long frameTicks = TimeSpan.TicksPerMillisecond;
    static readonly Stopwatch frameTimer = new Stopwatch();

    static bool IsRunning = false;
    static bool IsInitialized = false;

    /// <summary>
    /// One slot per enum member in each parallel array, so an enum cast to int is the array index.
    /// </summary>
    static readonly int graphCount = Enum.GetValues(typeof(GraphType)).Length;
    static readonly Graph[] graphItems = new Graph[graphCount];
    static readonly bool[] graphUpdatable = new bool[graphCount];
    static readonly double[] graphValue = new double[graphCount];
    /// <summary>
    /// These are locked in StartGraph, StopGraph and Update, so the read-and-reset in Update does
    /// not interleave with a concurrent Start or Stop call on the same watch.
    /// </summary>
    static readonly Stopwatch[] graphWatches = new Stopwatch[graphCount];

    static readonly int numberCount = Enum.GetValues(typeof(NumberType)).Length;
    static readonly Text[] numberItems = new Text[numberCount];
    static readonly bool[] numberValueChanged = new bool[numberCount];
    static readonly double[] numberValue = new double[numberCount];

    static Font textFont;
    static DebugStats instance;
    static int desiredHeight;

    public GameObject graphPrototype;

    public static void Toggle()
    {
        // Finds the component under the "InGameMenu" object even while it is inactive (the true
        // argument), so Toggle can work before Start has ever run.
        if (instance == null)
        {
            GameObject canvasgo = GameObject.Find("InGameMenu");
            if (canvasgo != null)
            {
                instance = canvasgo.GetComponentInChildren<DebugStats>(true);
            }
        }

        if (instance != null)
        {
            instance.gameObject.SetActive(!instance.gameObject.activeSelf);
            IsRunning = instance.gameObject.activeSelf;
        }
    }

    void Start()
    {
        instance = this;
        textFont = Font.CreateDynamicFontFromOSFont("Arial", 14);

        desiredHeight = 0;
        // Reserves 13 units per number line and 63 per graph; with 20 numbers and 11 graphs that
        // is 260 + 693 = 953.
        desiredHeight += numberCount * 13;
        for (int i = 0; i < numberCount; i++)
        {
            GameObject labelObject = new GameObject();
            labelObject.transform.SetParent(transform);

            Text textItem = labelObject.AddComponent<Text>();
            textItem.supportRichText = false;
            textItem.text = string.Format("{0} = {1}", (NumberType)i, 0);
            textItem.font = textFont;


            numberItems[i] = textItem;
        }

        desiredHeight += graphCount * 63;
        for (int i = 0; i < graphCount; i++)
        {
            // StartGraph or StopGraph may already have filled the watches before Start, so only
            // empty slots are created here.
            if (graphWatches[i] == null)
            {
                graphWatches[i] = new Stopwatch();
            }

            GameObject labelObject = new GameObject();
            labelObject.transform.SetParent(transform);

            Text textItem = labelObject.AddComponent<Text>();
            textItem.text = string.Format("Graph: {0}", (GraphType)i);
            textItem.font = textFont;

            GameObject graphObject = Instantiate(graphPrototype, transform);
            graphObject.SetActive(true);
            graphItems[i] = graphObject.GetComponent<Graph>();
        }
        // The template is removed once it has been cloned for every graph, so it is not shown as
        // an extra graph.
        Destroy(graphPrototype);

        IsInitialized = true;
        IsRunning = gameObject.activeSelf;
    }

    void Update()
    {
        // Any frame in which this object updates turns recording back on.
        IsRunning = true;

        frameTimer.Stop();
        frameTicks = frameTimer.ElapsedTicks;

        SetStat(NumberType.ReceivedBytes, General.Networking.Statistics.NetworkStatistics.BytesReceived);
        SetStat(NumberType.SendBytes, General.Networking.Statistics.NetworkStatistics.BytesSent);
        SetStat(NumberType.MonoMemoryUsedMB, GC.GetTotalMemory(false) / (1024.0 * 1024.0));

        // Divides by TimeSpan.TicksPerMillisecond and then by 100, so a frame of 25 in those units
        // plots at 0.25; 100 or more fills the bar, because Graph clamps at 1.
        SetStat(GraphType.FrameTime, frameTicks/(double)TimeSpan.TicksPerMillisecond/100);


        for (int i = 0; i < numberCount; i++)
        {
            if (numberValueChanged[i])
            {
                numberItems[i].text = string.Format("{0} = {1}", (NumberType)i, numberValue[i]);
                numberValueChanged[i] = false;
            }
        }

        for (int i = 0; i < graphCount; i++)
        {
            // An explicit value from SetStat takes priority. Otherwise the watch's accumulated
            // ticks are plotted as a share of the frame: 4,000 ticks in a 16,000-tick frame plots
            // 0.25.
            if (graphUpdatable[i])
            {
                graphItems[i].AddValue(graphValue[i]);
                graphUpdatable[i] = false;
            }
            else if (frameTicks > 0)
            {
                Stopwatch watch = graphWatches[i];
                long elapsedTicks;
                lock (watch)
                {
                    bool wasRunning = watch.IsRunning;
                    watch.Stop();
                    elapsedTicks = watch.ElapsedTicks;
                    watch.Reset();
                    // A watch still running across the frame boundary is restarted after the
                    // reset, so the open section keeps counting toward the next frame.
                    if (wasRunning)
                    {
                        watch.Start();
                    }
                }
                graphItems[i].AddValue(elapsedTicks / (double)frameTicks);
            }
        }

        frameTimer.Reset();
        frameTimer.Start();
    }

    public static void SetStat(GraphType t, double value)
    {
        if (!IsRunning) { return; }
        int i = (int)t;
        // An unchanged value leaves the flag clear, so in that frame Update plots the graph's
        // stopwatch share instead.
        if (graphValue[i] != value)
        {
            graphUpdatable[i] = true;
            graphValue[i] = value;
        }
    }

    public static void StartGraph(GraphType t)
    {
        int i = (int)t;
        // If this slot is empty, the whole array is filled, which allows calls before Start. The
        // watch only starts once IsInitialized is true.
        if (graphWatches[i] == null)
        {
            for (int j = 0; j < graphWatches.Length; j++)
            {
                graphWatches[j] = new Stopwatch();
            }
        }

        if (IsInitialized)
        {
            lock (graphWatches[i])
            {
                graphWatches[i].Start();
            }
        }
    }

    public static void StopGraph(GraphType t)
    {
        int i = (int)t;
        if (graphWatches[i] == null)
        {
            for (int j = 0; j < graphWatches.Length; j++)
            {
                graphWatches[j] = new Stopwatch();
            }
        }

        if (IsInitialized)
        {
            lock (graphWatches[i])
            {
                graphWatches[i].Stop();
            }
        }
    }

    public static void IncrementStat(NumberType t, int amount = 1)
    {
        if (!IsRunning) { return; }

        int i = (int)t;
        // Accumulates without rounding and marks the slot dirty even when amount is 0.
        numberValue[i] += amount;
        numberValueChanged[i] = true;
    }

    public static void SetStat(NumberType t, double value)
    {
        if (!IsRunning) { return; }

        int i = (int)t;
        // Rounds to two decimals before comparing, so 12.3456 is stored as 12.35, and changes
        // below that precision do not trigger a redraw.
        value = Math.Round(value, 2, MidpointRounding.AwayFromZero);
        if (numberValue[i] != value)
        {
            numberValueChanged[i] = true;
            numberValue[i] = value;
        }
    }
}
