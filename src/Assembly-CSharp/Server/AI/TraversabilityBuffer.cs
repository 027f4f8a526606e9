using System;
using BlockTypes;
using Welremex;

namespace Server.AI
{
    /// <summary>
    /// A struct of 16*16*16 plus six 16*16 side slices containing all the traversability info for the given chunk.
    /// </summary>
    public struct TraversabilityBuffer
    {
        /// <summary>
        /// Flags what types of behavior we are allowed to do on this node.
        /// </summary>
        [Flags]
        public enum EFlags : byte
        {
            None = 0,
            /// <summary>
            /// If this node interferes with normal pathing. For example, water is flagged as blocks pathing, but fence is not.
            /// </summary>
            BlocksPathing = 1 << 0,
            /// <summary>
            /// If this node is traversable, which is equivalent to blocks pathing + no block is blocking it (no rail section) or above it (2 high blocks)
            /// </summary>
            IsTraversable = 1 << 1,
            /// <summary>
            /// If this node has been cached already
            /// </summary>
            IsProcessed = 1 << 2,
            /// <summary>
            /// If the player can even fit - may make this use a TraversabilityType or something like that so the pathfinder also doesn't walk blocks...?
            /// </summary>
            FitsPlayer = 1 << 3
        }

        /// <summary>
        /// 16x16x16 internal buffer of 1 byte per position.
        /// </summary>
        public EFlags[] bufferMain;
        /// <summary>
        /// a 1 byte 16x16 buffer of side slices
        /// </summary>
        public EFlags[] sliceYUp, sliceYDown, sliceXUp, sliceXDown, sliceZUp, sliceZDown;
        /// <summary>
        /// The chunk associated with this buffer
        /// </summary>
        public Chunk mainChunk;

        /// <summary>
        /// A default struct has null arrays, so buffers must come from here. The main buffer holds
        /// 16*16*16 = 4096 positions, and each side slice holds 16*16 = 256.
        /// </summary>
        public static TraversabilityBuffer New()
        {
            TraversabilityBuffer buffer = new TraversabilityBuffer();

            buffer.bufferMain = new EFlags[4096];
            buffer.sliceYUp = new EFlags[256];
            buffer.sliceYDown = new EFlags[256];
            buffer.sliceXUp = new EFlags[256];
            buffer.sliceXDown = new EFlags[256];
            buffer.sliceZUp = new EFlags[256];
            buffer.sliceZDown = new EFlags[256];

            return buffer;
        }

        /// <summary>
        /// Only y = -1 and y = 16 are mapped to side slices here, so x and z must stay within
        /// 0..15. The main layout is x*256 + y*16 + z; for example (1,2,3) maps to 256 + 32 + 3 =
        /// 291.
        /// </summary>
        public EFlags this[int x, int y, int z]
        {
            get
            {
                // The Y slices are indexed x*16 + z, the same order Set and TryGetCached use.
                if (y == -1)
                    return this.sliceYDown[x * 16 + z];
                else if (y == 16)
                    return this.sliceYUp[x * 16 + z];

                return bufferMain[x * 256 + y * 16 + z];
            }
            set
            {
                if (y == -1)
                    this.sliceYDown[x * 16 + z] = value;
                else if (y == 16)
                    this.sliceYUp[x * 16 + z] = value;
                else
                    bufferMain[x * 256 + y * 16 + z] = value;
            }
        }

        /// <summary>
        /// The branches test y first, then x, then z. A position outside the chunk on two axes,
        /// such as (16,16,0), enters the y branch and fails its x bound. Anything two or more
        /// outside, like -2 or 17, falls through to the last branch and returns false.
        /// </summary>
        public bool TryGetCached(int x, int y, int z, out EFlags setting)
        {
            // On a false return the caller gets None.
            setting = EFlags.None;
            if (y == -1)
            {
                if (x < 0 || x >= 16 || z < 0 || z >= 16) return false;
                setting = this.sliceYDown[x * 16 + z];
                return true;
            }
            else if (y == 16)
            {
                if (x < 0 || x >= 16 || z < 0 || z >= 16) return false;
                setting = this.sliceYUp[x * 16 + z];
                return true;
            }
            else if (x == -1)
            {
                if (y < 0 || y >= 16 || z < 0 || z >= 16) return false;
                // The X slices are indexed y*16 + z and the Z slices x*16 + y, so each slice index
                // uses the two axes that stay inside the chunk.
                setting = this.sliceXDown[y * 16 + z];
                return true;
            }
            else if (x == 16)
            {
                if (y < 0 || y >= 16 || z < 0 || z >= 16) return false;
                setting = this.sliceXUp[y * 16 + z];
                return true;
            }
            else if (z == -1)
            {
                if (x < 0 || x >= 16 || y < 0 || y >= 16) return false;
                setting = this.sliceZDown[x * 16 + y];
                return true;
            }
            else if (z == 16)
            {
                if (x < 0 || x >= 16 || y < 0 || y >= 16) return false;
                setting = this.sliceZUp[x * 16 + y];
                return true;
            }
            else
            {
                if (x >= 0 && y >= 0 && z >= 0 && x < 16 && y < 16 && z < 16)
                {
                    setting = bufferMain[x * 256 + y * 16 + z];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Nothing is bounds-checked here. The caller must keep every axis within -1..16, with at
        /// most one axis on -1 or 16. The branch order matches TryGetCached, so a write and a later
        /// read reach the same slot.
        /// </summary>
        public void Set(int x, int y, int z, EFlags setting)
        {
            if (y == -1)
                this.sliceYDown[x * 16 + z] = setting;
            else if (y == 16)
                this.sliceYUp[x * 16 + z] = setting;
            else if (x == -1)
                this.sliceXDown[y * 16 + z] = setting;
            else if (x == 16)
                this.sliceXUp[y * 16 + z] = setting;
            else if (z == -1)
                this.sliceZDown[x * 16 + y] = setting;
            else if (z == 16)
                this.sliceZUp[x * 16 + y] = setting;
            else
                bufferMain[x * 256 + y * 16 + z] = setting;
        }

        /// <summary>
        /// If the value is not cached (neighbouring chunk, chunks outside world), falls back to a direct world query
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <param name="blocksPathing"></param>
        /// <returns></returns>
        public bool TryBlocksPathing(int x, int y, int z, out bool blocksPathing)
        {
            EFlags setting;
            if (TryGetCached(x, y, z, out setting))
            {
                blocksPathing = (setting & EFlags.BlocksPathing) != 0;
                return true;
            }
            else
            {
                ushort typeID;
                // Coordinates outside 0..15 are placed relative to mainChunk's position, so
                // neighbouring chunks are reached through the world query.
                if (World.TryGetTypeAt(new Vector3Byte(x, y, z).ToWorld(mainChunk.Position), out typeID))
                {
                    blocksPathing = ItemTypes.GetType(typeID).BlocksPathing;
                    return true;
                }
                // False means the block type could not be read; the out value false then says
                // nothing about the world.
                blocksPathing = false;
                return false;
            }
        }

        /// <summary>
        /// Here y is the standing cell, y+1 and y+2 are the body space above it, and y-1 and y-2
        /// are the floor candidates. Moves are a step up by one, a straight walk, or a drop by one;
        /// anything else is None.
        /// </summary>
        public Traversability GetTraversability(Vector3Byte node)
        {
            bool c, d, e;
            // Short-circuit order matters: y+2 is only queried when y+1 is known and clear. An
            // unreadable y+2 turns the node into None even when y+2 is not used.
            if (!TryBlocksPathing(node.x, node.y, node.z, out c)   //if false, invalid, place doesn't exist, return none
                || !TryBlocksPathing(node.x, node.y + 1, node.z, out d)
                || d
                || !TryBlocksPathing(node.x, node.y + 2, node.z, out e) )
            {
                return Traversability.None; //this node doesn't exist...?
            }

            // A blocking cell is stepped onto, so its height plus two clear cells (y+1 and y+2)
            // are needed for a two-high mover.
            if (c) //one step up, or none
            {
                return !e ? Traversability.Up : Traversability.None;
            }

            // In the lowest chunk layer, y = 0 has nothing below it to stand on.
            if (mainChunk.Position.y == 0 && node.y == 0)
            {
                return Traversability.None;
            }

            bool b;
            if (!TryBlocksPathing(node.x, node.y - 1, node.z, out b))   //if false, but the above existed, invalid
            {
                return Traversability.None;
            }
            else if (b) //it pathed straight
            {
                return Traversability.Straight;
            }
            else //also no blocks - test drop
            {
                // In the lowest chunk layer, y-2 would be below the world for y <= 1, so no drop
                // is possible.
                if (mainChunk.Position.y == 0 && node.y <= 1)
                {
                    return Traversability.None;
                }
                bool a;
                if (!TryBlocksPathing(node.x, node.y - 2, node.z, out a))   //if false, but the above existed, invalid
                {
                    return Traversability.None;
                }
                else
                    return a ? Traversability.Down : Traversability.None;
            }
        }
    }
}
