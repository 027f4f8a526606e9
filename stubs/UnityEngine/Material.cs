// Stand-in for UnityEngine.Shader, Material and MaterialPropertyBlock (the Unity renderer is not available here):
// shaders are known by name only (the game's shaders are not part of this repo, so Find gives a shader of that name),
// and keywords change nothing that is drawn; a material and a property block keep the values set on them by name or by
// property id, and give them back.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Shader : Object
	{
		static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

		Shader()
		{
		}

		/// <summary>The shader of that name.</summary>
		public static Shader Find(string name)
		{
			return new Shader { name = name };
		}

		public static void EnableKeyword(string keyword)
		{
		}

		public static void DisableKeyword(string keyword)
		{
		}

		/// <summary>The id of a property name: the same for the same name, different for different names.</summary>
		public static int PropertyToID(string name)
		{
			lock (ids)
			{
				int id;
				if (!ids.TryGetValue(name, out id))
				{
					id = ids.Count + 1;
					ids[name] = id;
				}
				return id;
			}
		}
	}

	/// <summary>Values by property id, as materials and property blocks keep them.</summary>
	class MaterialProperties
	{
		readonly Dictionary<int, object> values = new Dictionary<int, object>();

		internal void Set(int id, object value)
		{
			values[id] = value;
		}

		internal T Get<T>(int id)
		{
			object value;
			return values.TryGetValue(id, out value) && value is T ? (T)value : default(T);
		}

		internal void Clear()
		{
			values.Clear();
		}

		internal void CopyFrom(MaterialProperties other)
		{
			values.Clear();
			foreach (KeyValuePair<int, object> pair in other.values)
			{
				values[pair.Key] = pair.Value is System.Array ? ((System.Array)pair.Value).Clone() : pair.Value;
			}
		}
	}

	public class Material : Object
	{
		readonly MaterialProperties properties = new MaterialProperties();

		public Shader shader;
		public bool enableInstancing;

		/// <summary>A blank material (a scene's material that is not part of this repo).</summary>
		Material()
		{
		}

		public Material(Shader shader)
		{
			this.shader = shader;
		}

		/// <summary>A copy (Instantiate) has its own values.</summary>
		internal override Object CloneObject()
		{
			Material copy = new Material(shader) { enableInstancing = enableInstancing };
			copy.properties.CopyFrom(properties);
			return copy;
		}

		public void SetTexture(string name, Texture value)
		{
			properties.Set(Shader.PropertyToID(name), value);
		}

		public void EnableKeyword(string keyword)
		{
		}
	}

	public class MaterialPropertyBlock
	{
		internal readonly MaterialProperties properties = new MaterialProperties();

		/// <summary>Forgets every value.</summary>
		public void Clear()
		{
			properties.Clear();
		}

		public void SetFloat(int nameID, float value)
		{
			properties.Set(nameID, value);
		}

		public void SetFloat(string name, float value)
		{
			SetFloat(Shader.PropertyToID(name), value);
		}

		public void SetColor(string name, Color value)
		{
			properties.Set(Shader.PropertyToID(name), value);
		}

		public void SetTexture(int nameID, Texture value)
		{
			properties.Set(nameID, value);
		}

		public void SetVectorArray(int nameID, Vector4[] values)
		{
			properties.Set(nameID, values.Clone());
		}

		public void SetFloatArray(int nameID, float[] values)
		{
			properties.Set(nameID, values.Clone());
		}
	}
}
