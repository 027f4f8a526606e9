using System;
using System.Collections.Generic;
using Welremex;
using Welremex.JSON;

/// <summary>
/// The game's version, and the updaters that run once when a save made by an older version is found.
/// </summary>
public static class VersionTracker
{
	/// <summary>
	/// major.minor.build.sub; a sub of -1 stands for any sub version.
	/// </summary>
	public struct Version
	{
		int major, minor, build, sub;

		public Version(int major, int minor, int build, int sub)
		{
			this.major = major;
			this.minor = minor;
			this.build = build;
			this.sub = sub;
		}

		public int this[int index]
		{
			get
			{
				switch (index)
				{
					case 0: return major;
					case 1: return minor;
					case 2: return build;
					case 3: return sub;
					default: throw new IndexOutOfRangeException();
				}
			}
			set
			{
				switch (index)
				{
					case 0: major = value; break;
					case 1: minor = value; break;
					case 2: build = value; break;
					case 3: sub = value; break;
					default: throw new IndexOutOfRangeException();
				}
			}
		}

		public bool IsSubVersionOf(int major, int minor, int build)
		{
			return this.major == major && this.minor == minor && this.build == build;
		}

		public bool IsSubVersionOf(Version other)
		{
			return IsSubVersionOf(other.major, other.minor, other.build);
		}

		public bool IsNewerThan(int major, int minor, int build)
		{
			if (this.major != major) return this.major > major;
			if (this.minor != minor) return this.minor > minor;
			return this.build > build;
		}

		public bool IsNewerThan(Version other)
		{
			return IsNewerThan(other.major, other.minor, other.build) || (IsSubVersionOf(other) && sub > other.sub);
		}

		/// <summary>
		/// Orders versions from old to new (the server list sorts by it).
		/// </summary>
		public int CompareTo(Version other)
		{
			return IsNewerThan(other) ? 1 : other.IsNewerThan(this) ? -1 : 0;
		}

		public override string ToString()
		{
			return sub < 0 ? string.Format("{0}.{1}.{2}", major, minor, build) : string.Format("{0}.{1}.{2}.{3}", major, minor, build, sub);
		}

		public static bool TryParse(string str, out Version version)
		{
			version = new Version(0, 0, 0, -1);
			string[] parts = str == null ? new string[0] : str.Split('.');
			if (parts.Length < 3 || parts.Length > 4) return false;
			for (int i = 0; i < parts.Length; i++)
			{
				int part;
				if (!int.TryParse(parts[i], out part)) return false;
				version[i] = part;
			}
			return true;
		}
	}

	static readonly List<KeyValuePair<Version, Action<JSONNode>>> updaters = new List<KeyValuePair<Version, Action<JSONNode>>>();

	/// <summary>
	/// The version this program runs as, once CheckVersion ran.
	/// </summary>
	public static Version Current { get; private set; }

	/// <summary>
	/// updater runs when the saved version is older than version; it adds what it did to the array it is given.
	/// </summary>
	public static void RegisterUpdater(Version version, Action<JSONNode> updater)
	{
		updaters.Add(new KeyValuePair<Version, Action<JSONNode>>(version, updater));
	}

	/// <summary>
	/// Reads the version saved at path, runs the updaters newer than it, and saves current there.
	/// Without a saved version there is nothing to update.
	/// </summary>
	public static void CheckVersion(string path, Version current)
	{
		Current = current;
		JSONNode saved;
		Version savedVersion;
		JSONNode changes = new JSONNode(NodeType.Array);
		if (JSON.Deserialize(path, out saved, false) && Version.TryParse(saved.GetAsOrDefault("version", ""), out savedVersion))
		{
			for (int i = 0; i < updaters.Count; i++)
			{
				if (updaters[i].Key.IsNewerThan(savedVersion))
				{
					Log.Write("Updating from version {0} to {1}", savedVersion, updaters[i].Key);
					updaters[i].Value(changes);
				}
			}
		}
		updaters.Clear();
		JSON.Serialize(path, new JSONNode(NodeType.Object).SetAs("version", current.ToString()).SetAs("changes", changes), 2);
	}
}
