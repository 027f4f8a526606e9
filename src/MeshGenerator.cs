/*
 * Builds outline meshes around an axis-aligned region given as Unity Bounds. Frame2D makes a
 * closed rectangular ring, width tall and width thick, whose base lies half a block below max.y.
 * Frame3D makes a frame around the whole box. Both follow the same path: derive plane coordinates
 * from the bounds, write them into a static vertex buffer that every call reuses, pair it with a
 * fixed triangle index table, recalculate normals and upload the mesh. The ±0.5 terms move each
 * plane half a block beyond the bound values.
 */
using System;
using UnityEngine;

namespace Welremex.Meshing
{
    /// <summary>
    /// Utility functions for generating meshes dynamically
    /// </summary>
    public static class MeshGenerator
    {
        /// <summary>
        /// Generates a ridiculously simple border on all sides of a service area
        /// </summary>
        public static class Frame2D
        {
            //UL UR BL BR (for each side, out -> in)
            private static readonly int[] triangles = new int[] { 0, 1, 2, 3, 2, 1, 2, 4, 0, 4, 2, 6, 6, 5, 4, 5, 6, 7, 1, 5, 3, 7, 3, 5, 10, 9, 8, 9, 10, 11, 8, 12, 10, 14, 10, 12, 12, 13, 14, 15, 14, 13, 11, 13, 9, 13, 11, 15, 3, 10, 2, 10, 3, 11, 2, 10, 6, 14, 6, 10, 6, 15, 7, 15, 6, 14, 7, 15, 3, 11, 3, 15, 0, 8, 1, 9, 1, 8, 4, 8, 0, 8, 4, 12, 5, 13, 4, 12, 4, 13, 9, 13, 1, 5, 1, 13 };

            /// <summary>
            /// Scratch buffer refilled on each Make call. A vertex index adds 4 for max X, 2 for
            /// max Y and 1 for max Z, plus 8 for the inner ring: 6 is the outer (maxX, maxY, minZ)
            /// corner and 14 the same inner corner. The triangle table, read three indices per
            /// triangle, joins these into outer walls, inner walls and top and bottom rings.
            /// </summary>
            private static readonly Vector3[] ver = new Vector3[16];

            /// <summary>
            /// Generates a ridiculously simple border on all sides of a service area
            /// </summary>
            /// <param name="box">The bounds of the service area</param>
            /// <param name="width">The width of the border area (in blocks)</param>
            /// <param name="margin">The void space from the bounds to the border in blocks (negative values are possible if the bounds are not exact)</param>
            public static Mesh Make(Bounds box, float width, float margin)
            {
                var min = box.min;
                var max = box.max;

                // X and Z start half a block outside the bounds and move inward by margin.
                // Example: min.x 0, max.x 9 and margin 1 give minX 0.5 and maxX 8.5; max.y 4 and
                // width 2 give Y from 3.5 to 5.5.
                float minX = min.x - 0.5f + margin;
                float maxX = max.x + 0.5f - margin;
                float minY = max.y - 0.5f;
                float maxY = max.y - 0.5f + width;
                float minZ = min.z - 0.5f + margin;
                float maxZ = max.z + 0.5f - margin;

                //outer bounds
                maxY -= 0.001f; //little offset for lower z-fighting
                ver[0] = new Vector3(minX, minY, minZ);
                ver[1] = new Vector3(minX, minY, maxZ);
                ver[2] = new Vector3(minX, maxY, minZ);
                ver[3] = new Vector3(minX, maxY, maxZ);
                ver[4] = new Vector3(maxX, minY, minZ);
                ver[5] = new Vector3(maxX, minY, maxZ);
                ver[6] = new Vector3(maxX, maxY, minZ);
                ver[7] = new Vector3(maxX, maxY, maxZ);

                //inner bounds
                minX += width;
                // The inner ring is the outer one shrunk by width on X and Z only; a width above
                // half the X or Z span makes the inner min exceed the inner max.
                maxX -= width;
                minZ += width;
                maxZ -= width;
                // Adding the 0.001 back puts the inner top at the full maxY, so inner and outer
                // tops differ by 0.001.
                maxY += 0.001f; //little offset for lower z-fighting
                ver[8] = new Vector3(minX, minY, minZ);
                ver[9] = new Vector3(minX, minY, maxZ);
                ver[10] = new Vector3(minX, maxY, minZ);
                ver[11] = new Vector3(minX, maxY, maxZ);
                ver[12] = new Vector3(maxX, minY, minZ);
                ver[13] = new Vector3(maxX, minY, maxZ);
                ver[14] = new Vector3(maxX, maxY, minZ);
                ver[15] = new Vector3(maxX, maxY, maxZ);

                var mesh = new Mesh();
                // Vertices are assigned before triangles because Unity checks the indices against
                // the current vertex count. The setter copies the array, so refilling ver on the
                // next call leaves this mesh unchanged.
                mesh.vertices = ver;
                mesh.triangles = triangles;
                // Corners share vertices between faces, so the recalculated normals there are
                // averaged across the meeting faces instead of being flat.
                mesh.RecalculateNormals();
                // Passing true releases the CPU-side copy, so the returned mesh's data can no
                // longer be read or edited from script.
                mesh.UploadMeshData(true);
                return mesh;
            }
        }

        /// <summary>
        /// Generates a simple box
        /// </summary>
        public static class Frame3D
        {
            /// <summary>
            /// Written 1-based in the literal and shifted to 0-based once by the static constructor
            /// before any Make call; its largest value, 48, becomes 47, the last slot of ver.
            /// </summary>
            private static readonly int[] triangles;

            static Frame3D()
            {
                triangles = new int[] { 3, 2, 1, 7, 6, 5, 4, 8, 2, 1, 5, 3, 23, 11, 24, 14, 20, 13, 12, 18, 14, 11, 22, 21, 1, 21, 7, 19, 16, 8, 17, 10, 2, 24, 9, 1, 14, 5, 6, 13, 3, 5, 11, 4, 3, 4, 14, 6, 27, 26, 25, 31, 30, 29, 28, 32, 26, 25, 29, 27, 47, 35, 48, 38, 44, 37, 36, 42, 38, 35, 46, 45, 25, 45, 46, 43, 40, 32, 41, 34, 26, 48, 33, 25, 38, 29, 30, 37, 27, 29, 35, 28, 27, 28, 38, 30, 39, 21, 9, 24, 39, 9, 10, 43, 23, 17, 40, 10, 16, 41, 18, 19, 34, 16, 15, 48, 20, 45, 15, 22, 43, 12, 23, 12, 42, 17, 46, 11, 21, 11, 44, 24, 13, 45, 22, 48, 13, 20, 41, 14, 18, 14, 47, 19, 3, 4, 2, 7, 8, 6, 4, 6, 8, 1, 7, 5, 23, 12, 11, 14, 19, 20, 12, 17, 18, 11, 13, 22, 15, 7, 22, 1, 9, 21, 21, 22, 7, 8, 7, 20, 20, 19, 8, 7, 15, 20, 2, 8, 18, 18, 17, 2, 8, 16, 18, 1, 2, 23, 23, 24, 1, 2, 10, 23, 14, 13, 5, 13, 11, 3, 11, 12, 4, 4, 12, 14, 27, 28, 26, 31, 32, 30, 28, 30, 32, 25, 31, 29, 47, 36, 35, 38, 43, 44, 36, 41, 42, 35, 37, 46, 39, 31, 46, 25, 33, 45, 46, 31, 25, 32, 31, 44, 44, 43, 32, 31, 39, 44, 26, 32, 42, 42, 41, 26, 32, 40, 42, 25, 26, 47, 47, 48, 25, 26, 34, 47, 38, 37, 29, 37, 35, 27, 35, 36, 28, 28, 36, 38, 39, 46, 21, 24, 44, 39, 10, 40, 43, 17, 42, 40, 16, 34, 41, 19, 47, 34, 15, 33, 48, 45, 33, 15, 43, 38, 12, 12, 38, 42, 46, 37, 11, 11, 37, 44, 13, 35, 45, 48, 35, 13, 41, 36, 14, 14, 36, 47 };
                for(int i = 0; i < triangles.Length; i++)
                {
                    triangles[i]--;
                }
            }

            /// <summary>
            /// 48 vertices in four Y layers: 0–7 on minY1, 8–23 on minY2, 24–31 on maxY1 and 32–47
            /// on maxY2.
            /// </summary>
            private static readonly Vector3[] ver = new Vector3[48];

            /// <summary>
            /// Generates a simple box
            /// </summary>
            /// <param name="box">The bounds of the service area</param>
            /// <param name="margin">The void space from the bounds to the border in blocks (negative values are possible if the bounds are not exact)</param>
            public static Mesh Make(Bounds box, float margin = -0.01f)
            {
                var min = box.min;
                var max = box.max;

                // The half-block shift puts the outer planes margin beyond the block faces; with
                // the default -0.01 they sit 0.49 from the bound values, just inside the faces.
                margin += 0.5f;
                float minX1 = min.x - margin;
                // Inner planes sit a clamped 1% of the span inside the block faces and ignore
                // margin. A span of 10 gives 0.1, a span of 2 clamps up to 0.05 and a span of 50
                // clamps down to 0.2. With the default margin and a span of 10, minX1 is min.x -
                // 0.49 and minX2 is min.x - 0.4, so the frame is 0.09 thick.
                float minX2 = min.x - 0.5f + Math.Clamp(0.01f * (max.x - min.x), 0.05f, 0.2f);
                float maxX2 = max.x + 0.5f - Math.Clamp(0.01f * (max.x - min.x), 0.05f, 0.2f);
                float maxX1 = max.x + margin;

                float minY1 = min.y - margin;
                float minY2 = min.y - 0.5f + Math.Clamp(0.01f * (max.y - min.y), 0.05f, 0.2f);
                float maxY2 = max.y + 0.5f - Math.Clamp(0.01f * (max.y - min.y), 0.05f, 0.2f);
                float maxY1 = max.y + margin;

                float minZ1 = min.z - margin;
                float minZ2 = min.z - 0.5f + Math.Clamp(0.01f * (max.z - min.z), 0.05f, 0.2f);
                float maxZ2 = max.z + 0.5f - Math.Clamp(0.01f * (max.z - min.z), 0.05f, 0.2f);
                float maxZ1 = max.z + margin;

                // Slot order is bound to the triangle table: outer corners are 0, 1, 6 and 7,
                // inner corners 2–5, and moving any entry changes which faces it joins.
                ver[0] = new Vector3(minX1, minY1, maxZ1);
                ver[1] = new Vector3(maxX1, minY1, maxZ1);
                ver[2] = new Vector3(minX2, minY1, maxZ2);
                ver[3] = new Vector3(maxX2, minY1, maxZ2);
                ver[4] = new Vector3(minX2, minY1, minZ2);
                ver[5] = new Vector3(maxX2, minY1, minZ2);
                ver[6] = new Vector3(minX1, minY1, minZ1);
                ver[7] = new Vector3(maxX1, minY1, minZ1);

                ver[8] = new Vector3(minX1, minY2, maxZ1);
                ver[9] = new Vector3(maxX1, minY2, maxZ1);
                ver[10] = new Vector3(minX2, minY2, maxZ2);
                ver[11] = new Vector3(maxX2, minY2, maxZ2);
                ver[12] = new Vector3(minX2, minY2, minZ2);
                ver[13] = new Vector3(maxX2, minY2, minZ2);
                ver[14] = new Vector3(minX1, minY2, minZ1);
                ver[15] = new Vector3(maxX1, minY2, minZ1);
                // Slots 16–23 mix one outer and one inner coordinate, so faces can stop where the
                // frame's thickness ends.
                ver[16] = new Vector3(maxX1, minY2, maxZ2);
                ver[17] = new Vector3(maxX1, minY2, minZ2);
                ver[18] = new Vector3(maxX2, minY2, minZ1);
                ver[19] = new Vector3(minX2, minY2, minZ1);
                ver[20] = new Vector3(minX1, minY2, maxZ2);
                ver[21] = new Vector3(minX1, minY2, minZ2);
                ver[22] = new Vector3(maxX2, minY2, maxZ1);
                ver[23] = new Vector3(minX2, minY2, maxZ1);

                ver[24] = new Vector3(minX1, maxY1, minZ1);
                ver[25] = new Vector3(maxX1, maxY1, minZ1);
                ver[26] = new Vector3(minX2, maxY1, minZ2);
                ver[27] = new Vector3(maxX2, maxY1, minZ2);
                ver[28] = new Vector3(minX2, maxY1, maxZ2);
                ver[29] = new Vector3(maxX2, maxY1, maxZ2);
                ver[30] = new Vector3(minX1, maxY1, maxZ1);
                ver[31] = new Vector3(maxX1, maxY1, maxZ1);

                ver[32] = new Vector3(minX1, maxY2, minZ1);
                ver[33] = new Vector3(maxX1, maxY2, minZ1);
                ver[34] = new Vector3(minX2, maxY2, minZ2);
                ver[35] = new Vector3(maxX2, maxY2, minZ2);
                ver[36] = new Vector3(minX2, maxY2, maxZ2);
                ver[37] = new Vector3(maxX2, maxY2, maxZ2);
                ver[38] = new Vector3(minX1, maxY2, maxZ1);
                ver[39] = new Vector3(maxX1, maxY2, maxZ1);
                ver[40] = new Vector3(maxX1, maxY2, minZ2);
                ver[41] = new Vector3(maxX1, maxY2, maxZ2);
                ver[42] = new Vector3(maxX2, maxY2, maxZ1);
                ver[43] = new Vector3(minX2, maxY2, maxZ1);
                ver[44] = new Vector3(minX1, maxY2, minZ2);
                ver[45] = new Vector3(minX1, maxY2, maxZ2);
                ver[46] = new Vector3(maxX2, maxY2, minZ1);
                ver[47] = new Vector3(minX2, maxY2, minZ1);


                var mesh = new Mesh();
                mesh.vertices = ver;
                mesh.triangles = triangles;
                mesh.RecalculateNormals();
                mesh.UploadMeshData(true);
                return mesh;
            }
        }
    }
}
