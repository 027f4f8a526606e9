/*
 * Turns .obj or ASCII .ply file bytes into an uploaded Unity Mesh. ImportFile picks a parser by
 * path suffix. Each parser fills an ObjImporterResult in which every triangle corner is its own
 * vertex and the triangle indices simply count up. ImportFile then computes normals and tangents,
 * using the UV-aware overload when texture coordinates exist, rejects meshes over 65000 vertices,
 * writes all channels and fills UV channel 1 with one constant. PLY vertex colors can also be
 * remapped through a JSON list of replacement pairs.
 */
using Welremex;
using Welremex.JSON;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <remarks>
/// Allows you to import meshes from .obj files or .ply files
/// </remarks>
public static class MeshImporter
{
    /// <summary>
    /// Single space; the PLY parser pairs it with RemoveEmptyEntries, so runs of spaces between
    /// values are skipped.
    /// </summary>
    private static char[] SPLIT_CHARS = new char[] { ' ' };

    /// <summary>
    /// Imports a mesh
    /// </summary>
    public static Mesh ImportFile(string path, byte[] data, Vector2 uv2, JSONNode colorReplacements = null)
    {
        MeshImporter.ObjImporterResult importedObject;
        // The suffix must match exactly, so ".OBJ" or any other ending returns null without
        // logging.
        if (path.EndsWith(".obj"))
        {
            importedObject = ImportObj(data);
        }
        else if (path.EndsWith(".ply"))
        {
            importedObject = ImportPly(data, colorReplacements);
        }
        else
        {
            return null;
        }
        // A null vertex list is how a parser reports a failure caught before any vertices were
        // collected.
        if (importedObject.verts == null)
        {
            return null;
        }
        Mesh objMesh = new Mesh();
        List<Vector3> normals = null;
        List<Vector4> tangents = null;
        // Normals and tangents are built into fresh lists passed by ref. The UV overload yields
        // texture-aligned tangents with handedness; the other yields tangents from normals alone.
        if (importedObject.uv != null)
        {
            CalculateNormalsAndTangents(importedObject.verts, importedObject.triangles, importedObject.uv, ref normals, ref tangents);
        }
        else
        {
            CalculateNormalsAndTangents(importedObject.verts, importedObject.triangles, ref normals, ref tangents);
        }
        // PLY input cannot pass 65000 because its face count is capped earlier, so this check
        // mainly stops large OBJ files.
        if (importedObject.verts.Count > 65000)
        {
            Log.WriteError("Mesh {0} contains {1} vertices (max 65000 allowed)", path, importedObject.verts.Count);
            return null;
        }
        objMesh.SetVertices(importedObject.verts);
        // The third argument recalculates the bounds from the new vertices.
        objMesh.SetTriangles(importedObject.triangles, 0, true);
        if (importedObject.uv != null)
        {
            objMesh.SetUVs(0, importedObject.uv);
        }
        if (importedObject.colors != null)
        {
            objMesh.SetColors(importedObject.colors);
        }
        objMesh.SetNormals(normals);
        objMesh.SetTangents(tangents);
        // Every vertex receives the same uv2, so UV channel 1 carries one value for the whole
        // mesh.
        List<Vector2> uv2s = new List<Vector2>(importedObject.verts.Count);
        for (int i = 0; i < importedObject.verts.Count; i++)
        {
            uv2s.Add(uv2);
        }
        objMesh.SetUVs(1, uv2s);
        // After this the mesh data can no longer be read back from script.
        objMesh.UploadMeshData(true);
        return objMesh;
    }

    /// <summary>
    /// Parses an ASCII PLY whose vertex lines hold x y z, then s t when a "float s" property is
    /// declared, then red green blue when a "uchar red" property is declared. The values are read
    /// in that order whatever the header order, and extra trailing values are ignored. Faces must
    /// be triangles.
    /// </summary>
    private static ObjImporterResult ImportPly(byte[] data, JSONNode colorReplacements = null)
    {
        ObjImporterResult result = new ObjImporterResult();
        using (MemoryStream ms = new MemoryStream(data))
        {
            using (StreamReader reader = new StreamReader(ms))
            {
                string line = reader.ReadLine();
                // The first line must be exactly "ply" and the second must begin with "format
                // ascii"; binary PLY is refused.
                if (line != "ply")
                {
                    Log.WriteError("Ply file format incorrect");
                    return result;
                }
                line = reader.ReadLine();
                if (!line.StartsWith("format ascii"))
                {
                    Log.WriteError("Currently only supports ascii ply");
                    return result;
                }
                Vector3[] verts = null;
                Color32[] colors = null;
                Vector2[] uvs = null;
                int numFaces = 0;
                int numVerts = 0;
                bool coordinates = false;
                bool colors32 = false;
                while (true)
                {
                    line = reader.ReadLine();
                    // Header lines are read up to end_header. The counts come from the element
                    // lines, and the two flags from substring matches anywhere in any other line,
                    // e.g. "property float s" turns on texture coordinates.
                    if (line.StartsWith("element vertex "))
                    {
                        numVerts = int.Parse(line.Remove(0, "element vertex ".Length));
                    }
                    else if (line.StartsWith("element face "))
                    {
                        numFaces = int.Parse(line.Remove(0, "element face ".Length));
                    }
                    else if (line == "end_header")
                    {
                        break;
                    }
                    else
                    {
                        if (line.Contains("float s"))
                        {
                            coordinates = true;
                        }
                        else if (line.Contains("uchar red"))
                        {
                            colors32 = true;
                        }
                    }
                }
                // Both counts must be positive, so a vertex-only point cloud is refused.
                if (numVerts == 0 || numFaces == 0)
                {
                    Log.WriteError("Unsupported ply format (no verts or tris)");
                    return result;
                }
                //every vertex needs at least one byte of data, and each face becomes three mesh vertices (max 65000)
                if (numVerts < 0 || numVerts > data.Length || numFaces < 0 || numFaces > 65000 / 3)
                {
                    // 65000 / 3 is 21666 in integer division, which allows at most 64998 output
                    // vertices, inside the limit ImportFile enforces.
                    Log.WriteError("Unsupported ply format (invalid number of verts or tris)");
                    return result;
                }
                // Per-file tables indexed by the face lines; the UV and color tables exist only
                // when their flags were set.
                verts = new Vector3[numVerts];
                if (coordinates)
                {
                    uvs = new Vector2[numVerts];
                }
                if (colors32)
                {
                    colors = new Color32[numVerts];
                }

                for (int i = 0; i < verts.Length; i++)
                {
                    var read = reader.ReadLine();
                    // j consumes fields left to right, so positions always take the first three
                    // values.
                    var parts = read.Split(SPLIT_CHARS, System.StringSplitOptions.RemoveEmptyEntries);
                    int j = 0;
                    verts[i] = new Vector3(parts[j++].ChangeType<float>(), parts[j++].ChangeType<float>(), parts[j++].ChangeType<float>());
                    if (coordinates)
                    {
                        uvs[i] = new Vector2(parts[j++].ChangeType<float>(), parts[j++].ChangeType<float>());
                    }
                    if (colors32)
                    {
                        // Alpha is fixed at 255, and each color is passed through Linear(), the
                        // same call later applied to the color being searched for.
                        colors[i] = new Color32(parts[j++].ChangeType<byte>(), parts[j++].ChangeType<byte>(), parts[j++].ChangeType<byte>(), 255).Linear();
                    }
                }

                // Replacements edit the per-vertex table before faces copy colors out, so one edit
                // reaches every corner that uses that vertex.
                if(colors32 && colorReplacements != null && colorReplacements.ChildCount > 0)
                {
                    foreach(var replacement in colorReplacements.LoopArray())
                    {
                        // Each entry holds two HTML colors at characters 0–6 and 9–15, with the
                        // two characters between them skipped: "#112233->#445566" maps #112233 to
                        // #445566. A string shorter than 16 characters makes Substring throw.
                        var str = replacement.GetAs<string>();
                        ColorUtility.TryParseHtmlString(str.Substring(0, 7), out Color a);
                        ColorUtility.TryParseHtmlString(str.Substring(9, 7), out Color b);
                        // The match color goes through the same Color32 then Linear() path as the
                        // file colors, so equal inputs compare equal byte for byte; alpha is not
                        // compared.
                        var toReplace = ((Color32)a).Linear();
                        var replaceWith = ((Color32)b.linear);
                        // Entries apply in array order to the whole table, so a color written by
                        // one entry can be matched again by a later one.
                        for(int i = 0; i < colors.Length; i++)
                        {
                            var color = colors[i];
                            if(color.r == toReplace.r && color.g == toReplace.g && color.b == toReplace.b)
                            {
                                colors[i] = replaceWith;
                            }
                        }
                    }
                }

                // Capacity is numFaces * 3 because each face adds three vertices and three
                // indices.
                result.triangles = new List<int>(numFaces * 3);
                result.verts = new List<Vector3>(numFaces * 3);
                if (colors32)
                {
                    result.colors = new List<Color32>(numFaces * 3);
                }
                if (coordinates)
                {
                    result.uv = new List<Vector2>(numFaces * 3);
                }

                for (int i = 0; i < numFaces; i++)
                {
                    var parts = reader.ReadLine().Split(SPLIT_CHARS, System.StringSplitOptions.RemoveEmptyEntries);
                    // The first number is the corner count; only 3 is accepted, so quads must be
                    // split before import.
                    int expecting = parts[0].ChangeType<int>();
                    if (expecting != 3)
                    {
                        Log.WriteError("Unsupported ply format, triangulate your faces first");
                        return result;
                    }
                    int v0 = parts[1].ChangeType<int>();
                    int v1 = parts[2].ChangeType<int>();
                    int v2 = parts[3].ChangeType<int>();
                    // PLY indices are 0-based and are checked against the declared vertex count
                    // before use.
                    if (v0 < 0 || v0 >= numVerts || v1 < 0 || v1 >= numVerts || v2 < 0 || v2 >= numVerts)
                    {
                        Log.WriteError("Ply face references a vertex that does not exist");
                        return result;
                    }
                    //every face gets its own vertices, none are shared
                    int v = v0;
                    // The index equals the current list length, so triangles reads 0, 1, 2, 3 and
                    // each corner points at the vertex appended right after it. With no shared
                    // vertices, the normal pass later gives each corner only its own face's
                    // normal, which means flat shading.
                    result.triangles.Add(result.triangles.Count);
                    result.verts.Add(verts[v]);
                    if (coordinates)
                    {
                        result.uv.Add(uvs[v]);
                    }
                    if (colors32)
                    {
                        result.colors.Add(colors[v]);
                    }

                    v = v1;
                    result.triangles.Add(result.triangles.Count);
                    result.verts.Add(verts[v]);
                    if (coordinates)
                    {
                        result.uv.Add(uvs[v]);
                    }
                    if (colors32)
                    {
                        result.colors.Add(colors[v]);
                    }

                    v = v2;
                    result.triangles.Add(result.triangles.Count);
                    result.verts.Add(verts[v]);
                    if (coordinates)
                    {
                        result.uv.Add(uvs[v]);
                    }
                    if (colors32)
                    {
                        result.colors.Add(colors[v]);
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Reads positions (v), texture coordinates (vt) and faces (f) from OBJ text. Every face corner
    /// must carry a position index and a UV index, as in "f 1/1 2/2 3/3". Corners are resolved
    /// against the lists only after the whole file is read, so faces may reference data declared
    /// later in the file.
    /// </summary>
    private static ObjImporterResult ImportObj(byte[] data)
    {
        List<Vector3> points = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        List<Welremex.Vector2Int> faces = new List<Welremex.Vector2Int>();
        using (MemoryStream ms = new MemoryStream(data))
        {
            using (StreamReader reader = new StreamReader(ms))
            {
                string line = reader.ReadLine();
                char[] characters = new char[] { ' ' };
                while (line != null)
                {
                    // The prefixes include the trailing space, so "vn" and "vp" lines, comments
                    // and all other lines are skipped.
                    if (!line.StartsWith("f ") && !line.StartsWith("v ") && !line.StartsWith("vt "))
                    {
                        line = reader.ReadLine();
                        continue;
                    }
                    line = line.Trim();
                    // At most four tokens keep a face as "f" plus three corner tokens; any further
                    // corner stays inside the third token, and only that token's first indices are
                    // read.
                    string[] tokens = line.Split(characters, 4);
                    switch (tokens[0])
                    {
                        default:
                            break;
                        case "v":
                            points.Add(new Vector3(tokens[1].ChangeType<float>(), tokens[2].ChangeType<float>(), tokens[3].ChangeType<float>()));
                            break;
                        case "vt":
                            uvs.Add(new Vector2(tokens[1].ChangeType<float>(), tokens[2].ChangeType<float>()));
                            break;
                        case "f":
                            {
                                var tokens2 = tokens[1].Split(new char[] { '/' });
                                // x holds the position index and y the UV index; a third normal
                                // index, if present, is dropped.
                                faces.Add(new Welremex.Vector2Int(tokens2[0].ChangeType<int>(), tokens2[1].ChangeType<int>()));

                                tokens2 = tokens[2].Split(new char[] { '/' });
                                faces.Add(new Welremex.Vector2Int(tokens2[0].ChangeType<int>(), tokens2[1].ChangeType<int>()));

                                tokens2 = tokens[3].Split(new char[] { '/' });
                                faces.Add(new Welremex.Vector2Int(tokens2[0].ChangeType<int>(), tokens2[1].ChangeType<int>()));
                            }
                            break;
                    }
                    line = reader.ReadLine();
                }
            }
        }
        ObjImporterResult result = new ObjImporterResult();
        result.verts = new List<Vector3>(faces.Count);
        // uv is always created here, so OBJ meshes always take the UV tangent path in ImportFile.
        result.uv = new List<Vector2>(faces.Count);
        result.triangles = new List<int>(faces.Count);
        int id = 0;
        foreach (var face in faces)
        {
            // OBJ indices are 1-based, so valid values run from 1 to the list length. Negative
            // relative indices fail this check and abort the whole import with a null vertex list.
            if (face.x < 1 || face.x > points.Count || face.y < 1 || face.y > uvs.Count)
            {
                Log.WriteError("Obj face references a vertex that does not exist");
                return new ObjImporterResult();
            }
            // Each corner becomes a fresh vertex and id counts up from 0, so triangles is just the
            // corner order.
            result.verts.Add(points[face.x - 1]);
            result.uv.Add(uvs[face.y - 1]);
            result.triangles.Add(id);
            id++;
        }

        return result;
    }

    /// <summary>
    /// Area-weighted vertex normals for meshes without UVs: each triangle's unnormalised cross
    /// product is added to its three vertices, and each sum is then normalised. With no UV
    /// direction to follow, each tangent starts at zero and gets only what OrthoNormalize gives it.
    /// </summary>
    public static void CalculateNormalsAndTangents(List<Vector3> verts, List<int> triangles, ref List<Vector3> normals, ref List<Vector4> tangents)
    {

        // resize normal and tangent arrays
        normals = new List<Vector3>(verts.Count);
        // The accumulation indexes normals[v] directly, so the list must already hold verts.Count
        // entries; tangents is only appended to later.
        normals.FillWithDefault(verts.Count);
        tangents = new List<Vector4>(verts.Count);

        // polygon cross product normal
        // iterate faces and add normal cross product to all face vertices
        for (int t = 0; t < triangles.Count; t += 3)
        {

            // get triangle vertex indexes
            int v0 = triangles[t + 0];
            int v1 = triangles[t + 1];
            int v2 = triangles[t + 2];

            // get vertices
            Vector3 p0 = verts[v0];
            // The expanded expression below equals (p1 - p0) × (p2 - p0). Its length is twice the
            // triangle area, so larger triangles weigh more in the sums. Example: p0 (0,0,0), p1
            // (1,0,0) and p2 (0,1,0) give (0,0,1).
            Vector3 p1 = verts[v1];
            Vector3 p2 = verts[v2];

            // calculate normal
            Vector3 normal = new Vector3
            {
                x = p0.y * (p1.z - p2.z) - p1.y * (p0.z - p2.z) + p2.y * (p0.z - p1.z),
                y = p0.x * (p2.z - p1.z) + p1.x * (p0.z - p2.z) + p2.x * (p1.z - p0.z),
                z = p0.x * (p1.y - p2.y) - p1.x * (p0.y - p2.y) + p2.x * (p0.y - p1.y)
            };

            // set normal
            Vector3 objectNormal = normals[v0];
            normals[v0] = new Vector3
            {
                x = objectNormal.x + normal.x,
                y = objectNormal.y + normal.y,
                z = objectNormal.z + normal.z
            };
            objectNormal = normals[v1];
            normals[v1] = new Vector3
            {
                x = objectNormal.x + normal.x,
                y = objectNormal.y + normal.y,
                z = objectNormal.z + normal.z
            };
            objectNormal = normals[v2];
            normals[v2] = new Vector3
            {
                x = objectNormal.x + normal.x,
                y = objectNormal.y + normal.y,
                z = objectNormal.z + normal.z
            };
        }

        // populate tangents array, needs normals first
        for (int v = 0, vC = normals.Count; v < vC; v++)
        {

            // normalize normal
            Vector3 normal = normals[v];
            Vector3 tangent = Vector3.zero;
            Vector3.OrthoNormalize(ref normal, ref tangent);

            // save normals and tangents
            normals[v] = normal;
            // The implicit Vector3-to-Vector4 conversion sets w to 0.
            tangents.Add(tangent);
        }
    }

    /// <summary>
    /// Computes the same area-weighted normals, plus per-vertex sums of each triangle's U and V
    /// surface directions taken from its texture coordinates. After all triangles, each tangent is
    /// the U sum made perpendicular to the normal and normalised. Its w records whether the V sum
    /// agrees with normal × tangent. uv needs an entry for every index in triangles.
    /// </summary>
    public static void CalculateNormalsAndTangents(List<Vector3> verts, List<int> triangles, List<Vector2> uv, ref List<Vector3> normals, ref List<Vector4> tangents)
    {

        // resize normal and tangent arrays
        normals = new List<Vector3>(verts.Count);
        normals.FillWithDefault(verts.Count);
        tangents = new List<Vector4>(verts.Count);

        // texture mapped tri tangent and bitangent U/V directions (per vertex)
        // therefore, len(uDirs) = len(vDirs) = len(verts)
        var uDirs = new Vector3[verts.Count];
        // Running per-vertex sums, zero-initialised by the array allocation.
        var vDirs = new Vector3[verts.Count];

        // polygon cross product normal
        // iterate faces and add normal cross product to all face vertices
        for (int t = 0, tC = triangles.Count; t < tC; t += 3)
        {

            // get triangle vertex indexes
            int v0 = triangles[t + 0];
            int v1 = triangles[t + 1];
            int v2 = triangles[t + 2];

            // get vertices
            Vector3 p0 = verts[v0];
            Vector3 p1 = verts[v1];
            Vector3 p2 = verts[v2];

            // get texture coords
            Vector2 p0uv = uv[v0];
            Vector2 p1uv = uv[v1];
            Vector2 p2uv = uv[v2];

            // calculate normal
            Vector3 normal = new Vector3
            {
                x = p0.y * (p1.z - p2.z) - p1.y * (p0.z - p2.z) + p2.y * (p0.z - p1.z),
                y = p0.x * (p2.z - p1.z) + p1.x * (p0.z - p2.z) + p2.x * (p1.z - p0.z),
                z = p0.x * (p1.y - p2.y) - p1.x * (p0.y - p2.y) + p2.x * (p0.y - p1.y)
            };

            // set normal
            Vector3 objectNormal = normals[v0];
            normals[v0] = new Vector3
            {
                x = objectNormal.x + normal.x,
                y = objectNormal.y + normal.y,
                z = objectNormal.z + normal.z
            };
            objectNormal = normals[v1];
            normals[v1] = new Vector3
            {
                x = objectNormal.x + normal.x,
                y = objectNormal.y + normal.y,
                z = objectNormal.z + normal.z
            };
            objectNormal = normals[v2];
            normals[v2] = new Vector3
            {
                x = objectNormal.x + normal.x,
                y = objectNormal.y + normal.y,
                z = objectNormal.z + normal.z
            };

            // calculate U tangent
            float u1 = p1uv.x - p0uv.x;
            float v1_ = p1uv.y - p0uv.y;
            float u2 = p2uv.x - p0uv.x;
            float v2_ = p2uv.y - p0uv.y;
            // du is the determinant of the triangle's UV edges. When it is 0, e.g. all three
            // corners share one UV, r becomes 1e10 instead of dividing by zero.
            float du = u1 * v2_ - u2 * v1_;
            float r = du == 0.0f ? 1e10f : 1f / du;

            // get triangle edges and multiply by inverse of determinant
            // then add to object tangent for each vertex
            p1 -= p0;
            p2 -= p0;
            // Example: UV edges (1,0) and (0,1) give du 1 and r 1, so uDir is exactly the first
            // position edge and vDir the second.
            var uDir = new Vector3(v2_ * p1.x - v1_ * p2.x, v2_ * p1.y - v1_ * p2.y, v2_ * p1.z - v1_ * p2.z);
            uDir *= r;
            var objectTangent = uDirs[v0];
            uDirs[v0] = new Vector3
            {
                x = objectTangent.x + uDir.x,
                y = objectTangent.y + uDir.y,
                z = objectTangent.z + uDir.z
            };
            objectTangent = uDirs[v1];
            uDirs[v1] = new Vector3
            {
                x = objectTangent.x + uDir.x,
                y = objectTangent.y + uDir.y,
                z = objectTangent.z + uDir.z
            };
            objectTangent = uDirs[v2];
            uDirs[v2] = new Vector3
            {
                x = objectTangent.x + uDir.x,
                y = objectTangent.y + uDir.y,
                z = objectTangent.z + uDir.z
            };

            // get triangle edges and multiply by inverse of determinant
            // then add to 'bi-tangent' (V direction) for each vertex
            var vDir = new Vector3(u1 * p2.x - u2 * p1.x, u1 * p2.y - u2 * p1.y, u1 * p2.z - u2 * p1.z);
            vDir *= r;
            var objectBitangent = vDirs[v0];
            vDirs[v0] = new Vector3
            {
                x = objectBitangent.x + vDir.x,
                y = objectBitangent.y + vDir.y,
                z = objectBitangent.z + vDir.z
            };
            objectBitangent = vDirs[v1];
            vDirs[v1] = new Vector3
            {
                x = objectBitangent.x + vDir.x,
                y = objectBitangent.y + vDir.y,
                z = objectBitangent.z + vDir.z
            };
            objectBitangent = vDirs[v2];
            vDirs[v2] = new Vector3
            {
                x = objectBitangent.x + vDir.x,
                y = objectBitangent.y + vDir.y,
                z = objectBitangent.z + vDir.z
            };
        }

        // populate tangents array, needs normals first
        // Gram-Schmidt orthogonalization process for 'tangent'
        // http://www.terathon.com/code/tangent.html
        for (int v = 0, vC = normals.Count; v < vC; v++)
        {

            // normalize normal
            Vector3 normal = normals[v];

            // mesh tangent is U tangent from texture coords
            Vector3 tangent = uDirs[v];
            // OrthoNormalize normalises the summed normal, then removes that normal's component
            // from the U sum and normalises it, giving a unit tangent perpendicular to the normal.
            Vector3.OrthoNormalize(ref normal, ref tangent);
            normals[v] = normal;

            // tangent w (handedness)
            Vector3 biTangent = vDirs[v];
            // w is -1 when the V sum points against normal × tangent, as with mirrored UVs, and 1
            // otherwise.
            float w = Vector3.Dot(biTangent, Vector3.Cross(normal, tangent)) < 0.0f ? -1.0f : 1.0f;
            tangents.Add(new Vector4(tangent.x, tangent.y, tangent.z, w));
        }
    }

    /// <summary>
    /// Output of both parsers: parallel per-vertex lists plus a triangle index list. A default
    /// value has every list null, with a null verts meaning failure, and uv and colors stay null
    /// when the source has none.
    /// </summary>
    private struct ObjImporterResult
    {
        public List<Vector3> verts;
        public List<int> triangles;
        public List<Vector2> uv;
        public List<Color32> colors;
    }
}
