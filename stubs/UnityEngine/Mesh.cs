// Stand-in for UnityEngine.Mesh (the Unity renderer is not available here): a mesh keeps the vertices, triangles (per
// submesh), normals, tangents, uvs, colors and bounds given it; RecalculateBounds and RecalculateNormals compute them
// from the vertices for real. Nothing is uploaded or drawn, so the data stays readable.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Mesh : Object
	{
		Vector3[] vertexList = new Vector3[0];
		Vector3[] normalList = new Vector3[0];
		Vector4[] tangentList = new Vector4[0];
		Color32[] colorList = new Color32[0];
		readonly List<Vector3[]> uvChannels = new List<Vector3[]>();
		readonly List<int[]> submeshes = new List<int[]> { new int[0] };

		public Bounds bounds;

		public Vector3[] vertices
		{
			get { return (Vector3[])vertexList.Clone(); }
			set { vertexList = (Vector3[])value.Clone(); }
		}

		/// <summary>The triangles of all submeshes; setting them makes one submesh and recalculates the bounds.</summary>
		public int[] triangles
		{
			get
			{
				List<int> all = new List<int>();
				foreach (int[] submesh in submeshes)
				{
					all.AddRange(submesh);
				}
				return all.ToArray();
			}
			set
			{
				submeshes.Clear();
				submeshes.Add((int[])value.Clone());
				RecalculateBounds();
			}
		}

		public void SetVertices(List<Vector3> inVertices)
		{
			vertexList = inVertices.ToArray();
		}

		/// <summary>The triangles of one submesh (the submeshes grow to hold it); the bounds follow when asked.</summary>
		public void SetTriangles(List<int> inTriangles, int submesh, bool calculateBounds)
		{
			while (submeshes.Count <= submesh)
			{
				submeshes.Add(new int[0]);
			}
			submeshes[submesh] = inTriangles.ToArray();
			if (calculateBounds)
			{
				RecalculateBounds();
			}
		}

		public void SetTriangles(List<int> inTriangles, int submesh)
		{
			SetTriangles(inTriangles, submesh, true);
		}

		public void SetNormals(List<Vector3> inNormals)
		{
			normalList = inNormals.ToArray();
		}

		public void SetTangents(List<Vector4> inTangents)
		{
			tangentList = inTangents.ToArray();
		}

		public void SetColors(List<Color32> inColors)
		{
			colorList = inColors.ToArray();
		}

		/// <summary>The uvs of a channel (0 is the first, uv).</summary>
		public void SetUVs(int channel, List<Vector2> uvs)
		{
			SetUVs(channel, uvs.ConvertAll(uv => (Vector3)uv));
		}

		/// <summary>The uvs of a channel with a third coordinate (the game's texture array layer).</summary>
		public void SetUVs(int channel, List<Vector3> uvs)
		{
			while (uvChannels.Count <= channel)
			{
				uvChannels.Add(new Vector3[0]);
			}
			uvChannels[channel] = uvs.ToArray();
		}

		/// <summary>The box around the vertices (empty at the origin when there are none).</summary>
		public void RecalculateBounds()
		{
			if (vertexList.Length == 0)
			{
				bounds = new Bounds(Vector3.zero, Vector3.zero);
				return;
			}
			Vector3 min = vertexList[0], max = vertexList[0];
			foreach (Vector3 v in vertexList)
			{
				min = new Vector3(System.Math.Min(min.x, v.x), System.Math.Min(min.y, v.y), System.Math.Min(min.z, v.z));
				max = new Vector3(System.Math.Max(max.x, v.x), System.Math.Max(max.y, v.y), System.Math.Max(max.z, v.z));
			}
			bounds = new Bounds((min + max) * 0.5f, max - min);
		}

		/// <summary>Each vertex's normal: the normalized sum of the normals of its triangles, weighted by their areas.</summary>
		public void RecalculateNormals()
		{
			Vector3[] sums = new Vector3[vertexList.Length];
			foreach (int[] submesh in submeshes)
			{
				for (int i = 0; i + 2 < submesh.Length; i += 3)
				{
					int a = submesh[i], b = submesh[i + 1], c = submesh[i + 2];
					Vector3 face = Vector3.Cross(vertexList[b] - vertexList[a], vertexList[c] - vertexList[a]);
					sums[a] += face;
					sums[b] += face;
					sums[c] += face;
				}
			}
			for (int i = 0; i < sums.Length; i++)
			{
				sums[i] = sums[i].normalized;
			}
			normalList = sums;
		}

		/// <summary>Nothing is uploaded: the data stays as it is.</summary>
		public void UploadMeshData(bool markNoLongerReadable)
		{
		}
	}
}
