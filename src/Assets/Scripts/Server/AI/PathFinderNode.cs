namespace Server.AI
{
    /// <summary>
    /// Internally used by the pathfinder as a container within a BinaryHeap.
    /// </summary>
    public class PathFinderNode
    {
        /// <summary>
        /// The score of this node in this path plus the score of the target
        /// </summary>
        public float heuristic;
        /// <summary>
        /// The previous node
        /// </summary>
        public PathFinderNode previous;
        /// <summary>
        /// The actual datalist represented by the node.
        /// </summary>
        public DataList dataList;
        /// <summary>
        /// The steps taken to produce the next path
        /// </summary>
        public float steps;
        
        /// <summary>
        /// An empty constructor, because nodes are pooled and filled through Initialize.
        /// </summary>
        public PathFinderNode()
        {
        }

        /// <summary>
        /// Every field is overwritten, so a recycled node keeps nothing from its earlier use. Start
        /// nodes get a null previous, 0 steps and a float.MaxValue heuristic.
        /// </summary>
        public void Initialize(DataList dataList, PathFinderNode previous, float steps, float heuristic)
        {
            this.dataList = dataList;
            this.previous = previous;
            this.heuristic = heuristic;
            this.steps = steps;
        }
    }
}
