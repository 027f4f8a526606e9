/*
 * Finds a walking path between two world positions in two passes. An A* search over DataList
 * regions, costed by their average positions, produces a chain of regions. A block-level A* then
 * runs inside each region, from its entry cell to a connection into the next region, and in the
 * last region to the goal cell. Pooled search states keep open heaps, visited markers and recycled
 * nodes between calls, and each segment's cells are appended in world coordinates to a pooled
 * Path.
 */
using System;
using System.Collections.Generic;
using Welremex;
using Welremex.Collections;

namespace Server.AI
{

    /// <summary>
    /// A simple A* pathfinder for many moving units
    /// </summary>
    public class DefaultPathFinder : IPathFinder
    {
        /// <summary>
        /// Multiplier for how far away the heuristic target chunk gets searched ahead of time
        /// Formula: (dist*dist*fudgefactor=realdist)
        /// </summary>
        private float RoughFudgeFactor = 1.1f;

        /// <summary>
        /// Multiplier for how far away the heuristic target position gets searched ahead of time
        /// Formula: (dist*dist*fudgefactor=realdist)
        /// </summary>
        private float PreciseFudgeFactor = 1.1f;

        /// <summary>
        /// Reset delegates handed to the pools below; each empties a pooled search state or list so
        /// it keeps nothing from an earlier search.
        /// </summary>
        private static Action<RoughPathingData> roughStateReset = obj => obj.Reset();
        private static Action<PrecisePathingData> preciseStateReset = obj => obj.Reset();
        private static Action<Stack<DataList>> pathListReset = obj => obj.Clear();
        private static Action<List<DataListConnectionLocal>> listConnectionReset = arr => arr.Clear();

        private ThreadedObjectPool<RoughPathingData> roughPathingDataPool = new ThreadedObjectPool<RoughPathingData>(null, 3, roughStateReset);
        private ThreadedObjectPool<PrecisePathingData> precisePathingDataPool = new ThreadedObjectPool<PrecisePathingData>(null, 3, preciseStateReset);
        private ThreadedObjectPool<Stack<DataList>> RoughPathListPool = new ThreadedObjectPool<Stack<DataList>>(null, 5, pathListReset);
        private ThreadedObjectPool<List<DataListConnectionLocal>> DataListConnectionsPool = new ThreadedObjectPool<List<DataListConnectionLocal>>(null, 5, listConnectionReset);

        /// <summary>
        /// Returns Success with a pooled Path whose Positions run from start to goal; on every
        /// other result, path is left null. maxRange bounds the summed absolute axis distance
        /// between the endpoints.
        /// </summary>
        public EPathFindingResult TryFindPath(Vector3Int start, Vector3Int goal, out Path path, int maxRange)
        {
            path = null;

            // Vector3Int.zero and invalidPos are both rejected as endpoints before any lookup.
            if (start == Vector3Int.zero || start == Vector3Int.invalidPos)
                return EPathFindingResult.Fail;
            if (goal == Vector3Int.zero || goal == Vector3Int.invalidPos)
                return EPathFindingResult.Fail;

            //trivial at this point
            if (start == goal)
            {
                // A start equal to the goal yields a one-position path without touching any
                // DataList.
                path = Path.Pool.Get();
                path.Initialize(start, goal);
                path.Positions.Add(start);
                return EPathFindingResult.Success;
            }

            // Example: from (10,5,10) to (40,5,30), SumAbs is 30+0+20 = 50, so with maxRange 40
            // this returns OutOfRange before any search.
            if ((start - goal).SumAbs > maxRange)
                return EPathFindingResult.OutOfRange;

            // The rough search compares node estimates against a looser bound: maxRange 100
            // becomes about 100*1.1*1.2 = 132. Ranges of a billion or more are left as they are,
            // which keeps the float product from being cast back past int range.
            if (maxRange < 1000000000)
                maxRange = (int)(maxRange * RoughFudgeFactor * 1.2f);

            // Both endpoints must lie in a loaded DataList; otherwise NotLoaded is returned before
            // any pooled state is taken.
            DataList goalList = AIManager.GetAssociatedList(goal);
            DataList startList = AIManager.GetAssociatedList(start);
            PathFinderNode currentNode = null;
            int i = 0;
            
            if (startList == null)
                return EPathFindingResult.NotLoaded;
            if (goalList == null)
                return EPathFindingResult.NotLoaded;

            RoughPathingData roughState = roughPathingDataPool.Get();
            // The start node has no previous node, so NewNode gives it zero steps and a
            // float.MaxValue estimate; the goal argument is not used on that branch.
            roughState.SetOpen(roughState.NewNode(startList, null, Vector3Int.zero, RoughFudgeFactor));
            bool resultFound = false;

            // At most 2500 regions are expanded per call.
            while (i < 2500 && roughState.Count > 0)
            {
                currentNode = roughState.PopMinOpen();

                if (currentNode.dataList == goalList) //it has to go through the priority queue to guarantee shortest path
                {
                    resultFound = true;
                    break;
                }

                // The MaxValue test skips the start node. Any other node whose estimate exceeds
                // the scaled range ends the search as OutOfRange.
                if (currentNode.heuristic != float.MaxValue && currentNode.heuristic > maxRange)
                {
                    roughPathingDataPool.Return(roughState);
                    return EPathFindingResult.OutOfRange;
                }

                if (!currentNode.dataList.TryGetNeighbours(roughState.neighbourList)) //get new neighbours, if not possible (needs reload), return.
                {
                    roughPathingDataPool.Return(roughState);
                    return EPathFindingResult.DirtyChunks;
                }

                for (int j = 0; j < roughState.neighbourList.Count; j++)
                {
                    DataList connectedDatalist = roughState.neighbourList[j];
                    // A single neighbour with unresolved connections aborts the whole search as
                    // Fail. The neighbour list is emptied before the state goes back to the pool.
                    if(!connectedDatalist.HasResolvedConnections)
                    {
                        roughState.neighbourList.Clear();
                        roughPathingDataPool.Return(roughState);
                        return EPathFindingResult.Fail;
                    }
                    // Regions are marked visited when opened, not when expanded. Each DataList
                    // therefore enters the heap at most once and keeps the cost of the first route
                    // that reached it.
                    if (!roughState.Contains(connectedDatalist))
                    {
                        roughState.SetOpen(roughState.NewNode(connectedDatalist, currentNode, goal, RoughFudgeFactor));
                    }
                }
                // The neighbour list is refilled by TryGetNeighbours on every expansion, so it is
                // cleared here so that one node's neighbours do not carry over to the next.
                roughState.neighbourList.Clear();
                i++;
            }
            //Now we have the first, rough approximation of the path
            if (!resultFound || currentNode == null)
            {
                // Running out of open regions, or hitting the 2500 cap without popping goalList,
                // ends here as Fail.
                roughPathingDataPool.Return(roughState);
                return EPathFindingResult.Fail;
            }
            //Convert the first, rough approximation of the path into a list of datalists
            path = Path.Pool.Get();
            path.Initialize(start, goal);

            Stack<DataList> pathRough = RoughPathListPool.Get();
            // Walking the previous links from the goal node and pushing each region onto a stack
            // leaves the start region on top, so FindPrecise pops regions in travel order.
            for (; currentNode != null; currentNode = currentNode.previous)
            {
                pathRough.Push(currentNode.dataList);
            }
            //run over the rough path to get the precise path
            EPathFindingResult result = FindPrecise(pathRough, path);
            // On failure the partly filled Path goes back to its pool and the out parameter is
            // reset to null.
            if (result != EPathFindingResult.Success)
            {
                Path.Pool.Return(path);
                path = null;
                roughPathingDataPool.Return(roughState);
                return result;
            }
            RoughPathListPool.Return(pathRough);

            //pathstate has all the open nodes and the closed (path) nodes
            roughPathingDataPool.Return(roughState); //returns the pathstate to the pool, returning all nodes to the nodestatepool along with any remaining opennodes
            return result;
        }

        /// <summary>
        /// Takes in a data list representing a path that needs to go from a to b.
        /// This function will continuously expect a start pos, and a dataList (start), where it is in, and a goal place, subdivided in the datalist. (as set in Path)
        /// Attempts to reach the goal.
        /// If one node is impossible to reach, the function fails, and returns to allow another, parent, path to handle this
        /// </summary>
        /// <param name="pathRough"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        private EPathFindingResult FindPrecise(Stack<DataList> pathRough, Path path)
        {
            // An empty region chain is rejected as Fail.
            if (pathRough.Count == 0)
                return EPathFindingResult.Fail;

            // data is a struct passed by ref to FindPathToAnyConnection, so the start cell it
            // updates carries over from one region to the next.
            FindPathDataListData data = new FindPathDataListData();
            data.connections = DataListConnectionsPool.Get();
            data.path = path.Positions;
            // The first segment starts at the path start in chunk-local coordinates; later
            // segments start where the previous connection enters the next chunk.
            data.start = path.Start.ToChunkLocal();
            data.datalist = pathRough.Pop();

            PrecisePathingData nodeState = precisePathingDataPool.Get();
            data.nodes = nodeState;
            try
            {
                while (pathRough.Count > 0)
                {
                    DataList nextDataList = pathRough.Pop();
                    //Get next list, Add current chunk list, Path to connection
                    data.datalist.GetNeighbourConnections(nextDataList, data.connections);

                    //rounds the endpoint to an edge case to account for semi-open systems. Value of + 16 or -1 are identified using axis.
                    data.axis_end = data.connections[0].end; //Copy by value. This way, we don't accidentally mess with the constant list
                    // axis_end marks the chunk face the connection leaves through: a coordinate
                    // below 0 becomes -1, one above 15 becomes 16, and anything inside becomes 0.
                    // For example, a connection ending at (16,5,3) gives (16,0,0), the +x face.
                    // Only the first connection's end decides the face.
                    data.axis_end.x = (sbyte)(data.axis_end.x < 0 ? -1 : (data.axis_end.x > 15 ? 16 : 0)); // -1 < (can be -1, 0, +16) < 16 data.axis_end
                    data.axis_end.y = (sbyte)(data.axis_end.y < 0 ? -1 : (data.axis_end.y > 15 ? 16 : 0));
                    data.axis_end.z = (sbyte)(data.axis_end.z < 0 ? -1 : (data.axis_end.z > 15 ? 16 : 0));

                    // The segment search stops at a cell on that face that is also the start of
                    // one of the connections.
                    EPathFindingResult result = FindPathToAnyConnection(ref data, EPrecisePathingType.Middle);
                    if (result != EPathFindingResult.Success)
                    {
                        return result;
                    }

                    // Clearing the node state between regions also empties the cell bitmap, which
                    // is indexed by chunk-local position and would otherwise mark the next chunk's
                    // cells as already opened.
                    nodeState.Reset();
                    data.datalist = nextDataList;
                    data.connections.Clear();
                }

                // In the last region the target is the goal's exact chunk-local cell rather than a
                // face.
                data.axis_end = path.Goal.ToChunkLocal();
                return FindPathToAnyConnection(ref data, EPrecisePathingType.End);
            }
            finally
            {
                // The connection list and node state go back to their pools on every exit,
                // including early failures.
                DataListConnectionsPool.Return(data.connections);
                precisePathingDataPool.Return(nodeState);
            }
        }

        //assumes that the nodestate is empty.
        private EPathFindingResult FindPathToAnyConnection(ref FindPathDataListData data, EPrecisePathingType type)
        {
            // Runs one block-level A* inside data.datalist from data.start. For Middle it ends on
            // a face cell that matches a connection start; for End it ends on data.axis_end. On
            // success it appends the cells to data.path and, for Middle, moves data.start into the
            // next chunk.
            if (data.path == null || data.datalist == null)
                return EPathFindingResult.Fail;

            //initialize the open list
            data.nodes.SetOpen(data.nodes.NewNode(EPrecisePathingType.Middle, data.start, null, default(Vector3Byte), default(Vector3Byte), PreciseFudgeFactor));
            // The end field is stored on the node state because TryAddNodeSimple passes it on to
            // NewNode for the End estimate.
            data.nodes.end = data.axis_end;

            DataListConnectionLocal con = new DataListConnectionLocal();
            bool found = false;
            while (data.nodes.Count > 0)
            {
                data.nodes.nodeCurrent = data.nodes.PopMinOpen();

                //Add chunk connections to open list
                switch (type)
                {
                    case EPrecisePathingType.Middle:
                        // Each axis is tested against the face: a value of 0 accepts any
                        // coordinate, -1 requires 0, and 16 requires 15. With axis_end (16,0,0),
                        // only cells with x == 15 pass, whatever their y and z.
                        bool x3 = (data.axis_end.x == 0) ? true : data.nodes.nodeCurrent.position.x == (data.axis_end.x == -1 ? 0 : 15);
                        bool y3 = (data.axis_end.y == 0) ? true : data.nodes.nodeCurrent.position.y == (data.axis_end.y == -1 ? 0 : 15);
                        bool z3 = (data.axis_end.z == 0) ? true : data.nodes.nodeCurrent.position.z == (data.axis_end.z == -1 ? 0 : 15);

                        if (x3 && y3 && z3)
                        {
                            // The first connection whose start equals the current cell is kept in
                            // con, because its end is needed after the loop.
                            for (int i = 0; i < data.connections.Count; i++)
                            {
                                if (data.connections[i].start == data.nodes.nodeCurrent.position)
                                {
                                    con = data.connections[i];
                                    found = true;
                                    break;
                                }
                            }
                        }
                        break;
                    case EPrecisePathingType.End:
                        if (data.nodes.nodeCurrent.position == data.axis_end)
                            found = true;
                        break;
                }

                if (found)
                    break;

                // The cell's connection flags give, for each horizontal direction, whether the
                // neighbour is reached level, one block up or one block down. Left and right move
                // along x; forward and back move along z.
                EDataListNodeConnection located = data.datalist.GetNodeConnections(data.nodes.nodeCurrent.position);

                EDataListNodeConnection check;
                // The left and right checks run only when some bit of LeftRightDirectMask is set;
                // forward and back use ForBacDirectMask the same way.
                if ((located & EDataListNodeConnection.LeftRightDirectMask) != 0)
                {
                    check = located & EDataListNodeConnection.LeftConnectionMask;
                    if (check != EDataListNodeConnection.LeftNone)
                    {
                        if (check == EDataListNodeConnection.LeftForward)
                        {
                            TryAddNodeSimple(data.nodes, new Vector3Byte(-1, 0, 0), type);
                        }
                        else if (check == EDataListNodeConnection.LeftUp)
                        {
                            TryAddNodeSimple(data.nodes, new Vector3Byte(-1, 1, 0), type);
                        }
                        else
                        {
                            // Any left value other than None, Forward or Up is treated as a step
                            // down; the other three directions follow the same rule.
                            TryAddNodeSimple(data.nodes, new Vector3Byte(-1, -1, 0), type);
                        }
                    }

                    check = located & EDataListNodeConnection.RightConnectionMask;
                    if (check != EDataListNodeConnection.RightNone)
                    {
                        if (check == EDataListNodeConnection.RightForward)
                        {
                            TryAddNodeSimple(data.nodes, new Vector3Byte(1, 0, 0), type);
                        }
                        else if (check == EDataListNodeConnection.RightUp)
                        {
                            TryAddNodeSimple(data.nodes, new Vector3Byte(1, 1, 0), type);
                        }
                        else
                        {
                            TryAddNodeSimple(data.nodes, new Vector3Byte(1, -1, 0), type);
                        }
                    }
                }

                if ((located & EDataListNodeConnection.ForBacDirectMask) != 0)
                {
                    check = located & EDataListNodeConnection.ForwardConnectionMask;
                    if (check != EDataListNodeConnection.ForwardNone)
                    {
                        if (check == EDataListNodeConnection.ForwardForward)
                        {
                            TryAddNodeSimple(data.nodes, new Vector3Byte(0, 0, 1), type);
                        }
                        else if (check == EDataListNodeConnection.ForwardUp)
                        {
                            TryAddNodeSimple(data.nodes, new Vector3Byte(0, 1, 1), type);
                        }
                        else
                        {
                            TryAddNodeSimple(data.nodes, new Vector3Byte(0, -1, 1), type);
                        }
                    }

                    check = located & EDataListNodeConnection.BackConnectionMask;
                    if (check != EDataListNodeConnection.BackNone)
                    {
                        if (check == EDataListNodeConnection.BackForward)
                        {
                            TryAddNodeSimple(data.nodes, new Vector3Byte(0, 0, -1), type);
                        }
                        else if (check == EDataListNodeConnection.BackUp)
                        {
                            TryAddNodeSimple(data.nodes, new Vector3Byte(0, 1, -1), type);
                        }
                        else
                        {
                            TryAddNodeSimple(data.nodes, new Vector3Byte(0, -1, -1), type);
                        }
                    }
                }
            }

            // Fail here means the open set emptied before a target cell was popped.
            if (!found)
                return EPathFindingResult.Fail;

            if (type == EPrecisePathingType.Middle)
            {
                // con.end is in this chunk's local frame and may lie outside 0..15. Taking it to
                // world space and back to chunk-local gives the entry cell for the next region.
                data.start = con.end.ToWorld(data.datalist.ChunkPosition).ToChunkLocal(); //It can reliably figure out where this node was.
            }

            //the node position is placed in local coordinates, as the path is also in local coordinates
            int thisCount = data.path.Count;
            // Each earlier node is inserted at the same index, which pushes the later ones right,
            // so the segment is appended start-first after the existing positions. For example,
            // with 4 existing positions and the chain C to B to A, inserting C, then B, then A at
            // index 4 gives ..., A, B, C.
            while (data.nodes.nodeCurrent != null)
            {
                data.path.Insert(thisCount, data.nodes.nodeCurrent.position.ToWorld(data.datalist.ChunkPosition));
                data.nodes.nodeCurrent = data.nodes.nodeCurrent.lastNode;
            }
            return EPathFindingResult.Success;
        }

        private void TryAddNodeSimple(PrecisePathingData data, Vector3Byte offset, EPrecisePathingType pathingType)
        {
            // A cell already opened in this segment is skipped, so each cell is opened at most
            // once per segment.
            Vector3Byte newpos = offset + data.nodeCurrent.position;
            if (!data.Contains(newpos))
            {
                data.SetOpen(data.NewNode(pathingType, newpos, data.nodeCurrent, offset, data.end, PreciseFudgeFactor));
            }
        }

        /// <summary>
        /// Looks at the point 'a' to determine how far off point 'b' lies
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        private static float EstimatedWalkDistance(Vector3Int a, Vector3Int b)
        {
            /*
             * This estimates a more complicated version of (|x-x2| + |y-y2| + |z-z2|).
             * Since we need terrain based costs etc, we need a theoretical minimum. Like this...
             * 
             * SQRT(|x-x2|^2 + |y-y2|^2) + |z-z2| /// Can be off by 41% in theory, great in real cases
             * Cost(|x-x2|, |y-y2|) + |z-z2| /// Off by at most only 8%, when |z-z2| is 1 or less, but not reliable if it's higher (can only be as smart as what it likely is, but bad AI data if it's random
             * 1 - (1/2^0.5) / (2^0.5)
             * 
             * 
             * Edge:
             * A-----------------------B
             * |(0,0,0)                |(15,0,0)
             * |                       |
             * |                       |
             * |                       |
             * |(0,0,15)               |(15,0,15)
             * C-----------------------D
             * For diagonals this is only equal at E:
             * A-----------------------B
             * |(0,0,0)                |(15,0,0)
             * |                     /-E
             * |                   /---|
             * |                 /-----|
             * |(0,0,15)       /-------|
             * C---------------D/-------B(15,15,0)
             * should be |x1-x2|+|y1-y2 +|z1-z2| * 1
             * A-----------------------B
             * |(0,0,0)                |\
             * |                       |  \
             * |                       |   \
             * |                       |    \
             * |(0,0,15)               |(15,15,?)\f
             * C-----------------------D-----------B
             */


            float dx = a.x >= b.x ? a.x - b.x : b.x - a.x;
            float dy = a.y >= b.y ? a.y - b.y : b.y - a.y;
            float dz = a.z >= b.z ? a.z - b.z : b.z - a.z;
            // maxVal ends up as min(max(dx, dz), dy), so the discount applies to dy or to the
            // larger horizontal difference, whichever is smaller.
            float maxVal = dx >= dz ? dx : dz;
            // For example, a (0,0,0) and b (4,3,2) give dx 4, dy 3, dz 2; then maxVal is min(4, 3)
            // = 3, and the result is 9 - 0.58578646*3, about 7.24.
            maxVal = maxVal <= dy ? maxVal : dy;
            //the 0.58578646f multiplier (1 - (1 / 2 ^ 0.5)) / (2 ^ 0.5)
            return dx + dy + dz - 0.58578646f * maxVal; //the sum of the shortest two; |x-x2|+|y-y2|+|z-z2| - |postive difference to that|
        }

        /// <summary>
        /// Middle ends a segment on a chunk face and End ends it on an exact cell; the type also
        /// chooses the cost rule in PrecisePathingData.NewNode.
        /// </summary>
        private enum EPrecisePathingType
        {
            Middle,
            End
        }

        /// <summary>
        /// Per-call state shared across the segments of FindPrecise; start and axis_end are
        /// chunk-local, while path holds world positions.
        /// </summary>
        private struct FindPathDataListData
        {
            public Vector3Byte start;
            public Vector3Byte axis_end;

            public List<DataListConnectionLocal> connections;
            public List<Vector3Int> path; //the current, precise path

            public DataList datalist;
            public PrecisePathingData nodes;
        }

        /// <summary>
        /// A* state for one segment inside a single 16x16x16 chunk. The heap holds open nodes and
        /// positionBits marks opened cells. Popped nodes wait in nodesToReturn until Reset recycles
        /// them, and returnedNodes is the free list that NewNode draws from.
        /// </summary>
        private class PrecisePathingData
        {
            public NodePosition nodeCurrent;
            public Vector3Byte end;

            private byte[] positionBits = new byte[4096];
            private BinaryHeap<float, NodePosition> nodes = new BinaryHeap<float, NodePosition>();
            private Stack<NodePosition> nodesToReturn = new Stack<NodePosition>(300);
            private Stack<NodePosition> returnedNodes = new Stack<NodePosition>(300);

            public int Count { get { return nodes.Count; } }

            public void SetOpen(NodePosition node)
            {
                // Cells are marked when opened, so Contains is true both for open cells and for
                // cells already expanded.
                positionBits[node.position.Index] = 1;
                nodes.Add(node.heuristic, node);
            }

            public NodePosition PopMinOpen()
            {
                NodePosition state = nodes.ExtractValueMin();
                nodesToReturn.Push(state);
                return state;
            }

            public bool Contains(Vector3Byte a)
            {
                return positionBits[a.Index] != 0;
            }

            public NodePosition NewNode(EPrecisePathingType type, Vector3Byte position, NodePosition nodePrevious, Vector3Byte offset, Vector3Byte axis_end, float fudgefactor)
            {
                NodePosition node;
                if (returnedNodes.Count > 0)
                {
                    node = returnedNodes.Pop();
                }
                else
                {
                    node = new NodePosition();
                }

                // A node without a predecessor is the segment start, given zero steps and a
                // MaxValue estimate; it is the only entry in the heap when it is popped.
                if (nodePrevious != null)
                {
                    float heuristic, steps = 0;
                    switch (type)
                    {
                        case EPrecisePathingType.Middle:
                        default:
                            var dist = 0f;
                            // The Middle estimate sums the distance to the target face on each
                            // axis that has one, with the y distance counted twice. A level step
                            // costs 1 and a height-changing step costs 3. For example, with
                            // axis_end (16,0,0), x 10, previous steps 4 and a level move: dist is
                            // 5, steps is 5, and the heuristic is 5 + 5*1.1 = 10.5.
                            if (axis_end.x != 0)
                            {
                                dist += axis_end.x == -1 ? position.x : 15 - (float)position.x;
                            }
                            if (axis_end.y != 0)
                            {
                                dist += (axis_end.y == -1 ? position.y : 15 - (float)position.y) * 2;
                            }
                            if (axis_end.z != 0)
                            {
                                dist += axis_end.z == -1 ? position.z : 15 - (float)position.z;
                            }
                            steps = nodePrevious.steps + (offset.y == 0 ? 1f : 3);

                            heuristic = steps + (dist) * fudgefactor;
                            break;
                        case EPrecisePathingType.End:
                            // The End estimate uses the same formula as EstimatedWalkDistance,
                            // measured against the end field. A height-changing step costs about
                            // 1.414 instead of 1.
                            float dx = position.x >= end.x ? position.x - end.x : end.x - position.x;
                            float dy = position.y >= end.y ? position.y - end.y : end.y - position.y;
                            float dz = position.z >= end.z ? position.z - end.z : end.z - position.z;
                            float maxVal = dx >= dz ? dx : dz;
                            maxVal = maxVal <= dy ? maxVal : dy;
                            dist = dx + dy + dz - 0.58578646f * maxVal; //see the estimated walk distance for an explanation

                            steps = nodePrevious.steps + (offset.y == 0 ? 1f : 1.4142135f); //just roughly sqrt(2)
                            heuristic = steps + dist * fudgefactor;
                            break;
                    }

                    node.Initialize(position, nodePrevious, steps, heuristic);
                }
                else node.Initialize(position, null, 0, float.MaxValue);

                return node;
            }

            /// <summary>
            /// Moves every open and popped node into the free list, clearing each lastNode link,
            /// and clears the cell bitmap. The next segment starts empty but reuses the node
            /// objects.
            /// </summary>
            public void Reset()
            {
                nodeCurrent = null;

                while (nodes.Count > 0)
                {
                    NodePosition node = nodes.ExtractValueMin();
                    node.lastNode = null;
                    returnedNodes.Push(node);
                }

                while (nodesToReturn.Count > 0)
                {
                    NodePosition state = nodesToReturn.Pop();
                    state.lastNode = null;
                    returnedNodes.Push(state);
                }

                System.Array.Clear(positionBits, 0, positionBits.Length);
            }
        }

        /// <summary>
        /// Region-level A* state. visitedSet marks the DataLists opened during this search. Nodes
        /// move from the heap to nodesToReturn when popped, and into returnedNodes on Reset for
        /// reuse.
        /// </summary>
        private class RoughPathingData
        {
            public List<DataList> neighbourList = new List<DataList>();
            private HashSet<DataList> visitedSet = new HashSet<DataList>();
            private BinaryHeap<float, PathFinderNode> nodes = new BinaryHeap<float, PathFinderNode>();

            private Stack<PathFinderNode> nodesToReturn = new Stack<PathFinderNode>(300);
            private Stack<PathFinderNode> returnedNodes = new Stack<PathFinderNode>(300);

            public int Count { get { return nodes.Count; } }

            public void SetOpen(PathFinderNode node)
            {
                visitedSet.Add(node.dataList);
                nodes.Add(node.heuristic, node);
            }

            public PathFinderNode PopMinOpen()
            {
                PathFinderNode state = nodes.ExtractValueMin();
                nodesToReturn.Push(state);
                return state;
            }

            public bool Contains(DataList a)
            {
                return visitedSet.Contains(a);
            }

            /// <summary>
            /// Creates a new node, either by pooling, or this is needed
            /// </summary>
            /// <param name="list">The datalist of the node to create</param>
            /// <param name="nodePrevious">The node previous to produce steps/heuristic</param>
            /// <param name="goal">The goal, to produce the heuristic</param>
            /// <param name="fudgefactor">A value</param>
            /// <returns></returns>
            public PathFinderNode NewNode(DataList list, PathFinderNode nodePrevious, Vector3Int goal, float fudgefactor)
            {
                PathFinderNode node;
                if (returnedNodes.Count > 0)
                {
                    node = returnedNodes.Pop();
                }
                else
                {
                    node = new PathFinderNode();
                }

                // Costs come from region average positions. Steps add the estimated walk between
                // the previous and current averages, and the heuristic adds the estimate from this
                // average to the goal, scaled by fudgefactor.
                if (nodePrevious != null)
                {
                    Vector3Int average = list.GetAvg();
                    float steps = nodePrevious.steps + DefaultPathFinder.EstimatedWalkDistance(nodePrevious.dataList.GetAvg(), average);
                    float heuristic = steps + DefaultPathFinder.EstimatedWalkDistance(average, goal) * fudgefactor;

                    node.Initialize(list, nodePrevious, steps, heuristic);
                }
                else node.Initialize(list, null, 0, float.MaxValue);

                return node;
            }

            public void Reset()
            {
                neighbourList.Clear();

                // Nodes still in the heap are read by index before Clear, so they are recycled
                // along with the popped ones.
                for (int i = 0; i < nodes.Count; i++)
                {
                    float f;
                    PathFinderNode value;
                    nodes.PeekAtIndex(i, out f, out value);
                    returnedNodes.Push(value);
                }

                nodes.Clear();
                visitedSet.Clear();

                while (nodesToReturn.Count > 0)
                {
                    returnedNodes.Push(nodesToReturn.Pop());
                }
            }
        }
    }
}
