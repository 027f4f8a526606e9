/*
 * Keeps the client's table of server-provided files, keyed both by content hash and by path, and
 * loads each one either from a local disk cache or from packets sent by the server. ReInitialize
 * registers the list the server announces, starts cache loads for hashes already on disk and
 * replies with the hashes it lacks. ReceiveFilePart then fills those missing files in piece by
 * piece. Disk reads and cache writes run as ThreadManager work items, while Unity object creation
 * is queued into loadingActions and drained by Update under a per-frame time budget. A session
 * counter, bumped by ClearTable when the main menu loads, keeps loads started earlier from
 * counting toward Completed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using General.Networking;

using static ModLoader;

using Welremex;
using Welremex.Collections.Threadsafe;
using Welremex.Threading;

using Scenes.ConnectionScreen;

using Shared;

using UnityEngine;

namespace Client.FileTable
{
	[ModLoader.ModManager]
	public static class FileTable
	{
		/// <summary>
		/// Both dictionaries hold the same CachedFile objects, and ReInitialize and DiscardByPath
		/// add and remove entries in both together.
		/// </summary>
		static ThreadedDictionary<string, CachedFile> storedDataByHash = new ThreadedDictionary<string, CachedFile>(16);
		static ThreadedDictionary<string, CachedFile> storedDataByPath = new ThreadedDictionary<string, CachedFile>(16);
		/// <summary>
		/// Work queued from loader threads, coroutines and network handling that Update runs later,
		/// so texture and clip creation happen from the OnUpdate callback.
		/// </summary>
		static ThreadedQueue<Action> loadingActions = new ThreadedQueue<Action>(16);
		/// <summary>
		/// Counts the files whose load finished in the current session; IsDone compares it against
		/// the size of the hash table.
		/// </summary>
		static int completed = 0;
		/// <summary>
		/// Each CachedFile copies this into loadSession when it is created. ClearTable increments
		/// it, so callbacks from an older table neither bump completed nor start audio loads.
		/// </summary>
		static int session = 0;

		public static int Completed
		{
			get
			{
				return completed;
			}
		}

		public static int TotalToLoad
		{
			get
			{
				return storedDataByHash.Count;
			}
		}

		/// <summary>
		/// Also true before any list has arrived, because both counts are zero then.
		/// </summary>
		public static bool IsDone
		{
			get
			{
				return completed == storedDataByHash.Count;
			}
		}

		/// <summary>
		/// Reads a compressed list in which each entry is a type byte, a hash string and a path
		/// string, then answers with a ReceiveUnknownHashes message. The reply always carries the
		/// count, so a reply with count 0 still tells the server that nothing needs sending.
		/// </summary>
		public static void ReInitialize(ByteReader rawReader)
		{
			List<string> unknownFiles = new List<string>();

			using (ByteReader reader = rawReader.ReadCompressed())
			{
                int count = reader.ReadS32();
                Log.Write("Received {0} hashes...", count);
                for (int i = 0; i < count; i++)
                {
                    ECachedFileType type = (ECachedFileType)reader.ReadU8();
                    string hash = reader.ReadString();
                    string path = reader.ReadString();
                    // Hashes become directory and file names in CachePath, so any hash with
                    // path-invalid characters or '..' is dropped and never reaches either table.
                    if (!IsSafeHash(hash))
                    {
                        Log.Write("Skipping file with invalid hash {0}", path);
                        continue;
                    }
                    CachedFile file = new CachedFile(hash, path, type);

                    // Load from cache if available
                    if (!file.StartLoading())
                        unknownFiles.Add(file.hash);

                    storedDataByHash.Add(file.hash, file);
                    storedDataByPath.Add(file.path, file);
                }
            }

            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ServerMessageType.ReceiveUnknownHashes);
                builder.Write(unknownFiles.Count);

                if (unknownFiles.Count > 0)
                {
                    Log.Write("Sending {0} hashes back", unknownFiles.Count);

                    for (int i = 0; i < unknownFiles.Count; i++)
                        builder.Write(unknownFiles[i]);
                }

                ClientWrapper.Send(builder.ToArray(), NetworkMessageReliability.Reliable);
            }
        }

        /// <summary>
        /// Returns true as soon as the path is listed, even if its load has not finished. In that
        /// case data is whatever the entry holds at that moment, such as null bytes or a null
        /// object.
        /// </summary>
        public static bool TryGetByPath<T>(string path, out T data)
        {
            CachedFile file;
            if (storedDataByPath.TryGetValue(path, out file))
            {
                data = file.GetAs<T>();
                return true;
            }

            data = default(T);
            return false;
        }

        /// <summary>
        /// Removes the entry from both tables without destroying its Unity object, which lowers
        /// TotalToLoad; unknown paths are ignored.
        /// </summary>
        public static void DiscardByPath(string path)
        {
            CachedFile file;
            if (storedDataByPath.TryGetValue(path, out file))
            {
                storedDataByPath.Remove(path);
                storedDataByHash.Remove(file.hash);
            }
        }

        /// <summary>
        /// Each part refreshes the connection screen's timeout and packet counters before its
        /// payload is routed by hash. Parts for hashes that are not in the table are still counted,
        /// but their data is not read.
        /// </summary>
        public static void ReceiveFilePart(ByteReader reader)
        {
            ConnectionScreenManager.RestartTimeout();

            int partsTotal = (int)reader.ReadVariableUInt();
            ConnectionScreenManager.TotalPackets = partsTotal;
            ConnectionScreenManager.ReceivedPackets++;

            string hash = reader.ReadString();
            CachedFile file;
            if (storedDataByHash.TryGetValue(hash, out file))
            {
                file.SetDataFromNetworkPartial(reader);
            }
        }

        /// <summary>
        /// Rejects every character that Path.GetInvalidFileNameChars lists, which includes the
        /// directory separators, plus any '..' sequence.
        /// </summary>
        static bool IsSafeHash(string hash)
        {
            return hash.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !hash.Contains("..");
        }

        /// <summary>
        /// Order matters here. session is bumped first so that work items still in flight for the
        /// old entries see a mismatch, and every entry's Unity object is destroyed before the
        /// tables are replaced.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnMainMenuLoaded, "welremex.client.clearfiletable")]
        static void ClearTable()
        {
            session++;
            completed = 0;
            storedDataByHash.ForeachValue(file => file.OnDestroy());
            storedDataByHash = new ThreadedDictionary<string, CachedFile>(16);
            storedDataByPath = new ThreadedDictionary<string, CachedFile>(16);
            loadingActions.Clear();
        }

        /// <summary>
        /// Runs queued actions until the queue is empty or 30 ms have passed. The time is checked
        /// before each action, so one slow action can push a frame past the budget, and the
        /// remaining actions wait for the next frame.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdate, "welremex.client.updatefiletable")]
        static void Update()
        {
            if (loadingActions != null)
            {
                if (loadingActions.Count > 0)
                {
                    Stopwatch s = Stopwatch.StartNew();
                    Action callback;
                    while (s.Elapsed.TotalMilliseconds < 30.0 && loadingActions.TryDequeue(out callback))
                        callback();
                }
            }
        }

        /// <summary>
        /// Represents one announced file. Its raw bytes sit in data until they are converted, and
        /// the resulting Unity object then sits in obj; equality compares only the hash.
        /// </summary>
        class CachedFile : IEquatable<CachedFile>
        {
            public string hash, path;
            public byte[] data;
            public ECachedFileType type;
            public object obj;
            /// <summary>
            /// Captures the session current at construction, so later callbacks can tell whether
            /// they still belong to the live table.
            /// </summary>
            int loadSession = session;

            /// <summary>
            /// Every network part carries at most this many bytes, and a part's index times this
            /// value gives its offset into data.
            /// </summary>
            const int MaxPacketSize = 32768;

            public CachedFile(string hash, string path, ECachedFileType type)
            {
                this.hash = hash;
                this.type = type;
                this.path = path;
                data = null;
            }

            /// <summary>
            /// Splits the hash into a two-character subdirectory and a file name made of the next
            /// 30 characters, giving gamedata/cache/&lt;chars 0-1&gt;/&lt;chars 2-31&gt;. The hash
            /// must be at least 32 characters long, or Substring throws.
            /// </summary>
            public string CachePath
            {
                get
                {
                    return string.Format("gamedata{0}cache{0}{1}{0}{2}", Path.DirectorySeparatorChar, hash.Substring(0, 2), hash.Substring(2, 30));
                }
            }

            /// <summary>
            /// A byte[] request returns the buffer directly, which is null after a texture
            /// conversion has cleared it. Any other type casts obj and throws if obj holds a
            /// different type.
            /// </summary>
            public T GetAs<T>()
            {
                if (typeof(T) == typeof(byte[]))
                    return (T)(object)data;

                switch (type)
                {
                    case ECachedFileType.BlockTextureLinear:
                    case ECachedFileType.BlockTextureGamma:
                    case ECachedFileType.Icon:
                    case ECachedFileType.NPCTextureLinear:
                    case ECachedFileType.NPCTextureGamma:
                    case ECachedFileType.WaterTexture:
                    case ECachedFileType.MonsterTextureLinear:
                    case ECachedFileType.MonsterTextureGamma:
                    case ECachedFileType.Audio:
                        break;
                }

                return (T)obj;
            }

            /// <summary>
            /// Destroys the Unity object for the texture, mesh and audio kinds and then nulls the
            /// fields. A null path later tells a pending audio action to skip making a clip.
            /// </summary>
            public void OnDestroy()
            {
                switch (type)
                {
                    case ECachedFileType.BlockTextureLinear:
                    case ECachedFileType.BlockTextureGamma:
                    case ECachedFileType.Icon:
                    case ECachedFileType.NPCTextureLinear:
                    case ECachedFileType.NPCTextureGamma:
                    case ECachedFileType.WaterTexture:
                    case ECachedFileType.Mesh:
                    case ECachedFileType.Audio:
                    case ECachedFileType.MonsterTextureGamma:
                    case ECachedFileType.MonsterTextureLinear:
                        UnityEngine.Object.Destroy((UnityEngine.Object)obj);
                        break;
                }

                hash = null;
                path = null;
                obj = null;
                data = null;
                type = ECachedFileType.Invalid;
            }

            public bool Equals(CachedFile other)
            {
                return hash == other.hash;
            }

            /// <summary>
            /// Returns whether the file is already in the disk cache. Audio goes through a Unity
            /// coroutine that reads the file itself, while every other kind reads its bytes on a
            /// ThreadManager work item.
            /// </summary>
            public bool StartLoading()
            {
                if (File.Exists(CachePath))
                {
                    if (type == ECachedFileType.Audio)
                        GameManager.Instance.StartCoroutine(LoadAudio(true));
                    else
                        ThreadManager.QueueUserWorkItem(LoadAsyncDisk);

                    return true;
                }
                return false;
            }

            /// <summary>
            /// Part 0 must arrive first because it also carries the total length and allocates
            /// data. For a 70000-byte file, part 2 starts at offset 65536 and copies min(32768,
            /// 4464) = 4464 bytes; since 65536 + 32768 &gt;= 70000, it counts as the last part and
            /// the cache write is queued.
            /// </summary>
            public void SetDataFromNetworkPartial(ByteReader reader)
            {
                int packet = (int)reader.ReadVariableUInt();
                if (packet == 0)
                    data = new byte[reader.ReadVariableUInt()];

                int offset = packet * MaxPacketSize;
                int available = Welremex.Math.Min(MaxPacketSize, data.Length - offset);
                reader.ReadBytes(data, offset, available);

                if (offset + MaxPacketSize >= data.Length) // Last packet
                {
                    ThreadManager.QueueUserWorkItem(LoadAsyncNetwork);
                }
            }

            IEnumerator LoadAudio(bool fromDisk)
            {
                data = null;
                WWW www = new WWW(string.Format("file://{0}", new Uri(Path.Combine(Environment.CurrentDirectory, CachePath)).AbsolutePath));
                yield return www;

                loadingActions.Enqueue(() =>
                {
                    try
                    {
                        if (path != null)
                        {
                            AudioClip clip = www.GetAudioClipCompressed(true, AudioType.OGGVORBIS);
                            clip.name = path;
                            obj = clip;
                        }
                    }
                    finally
                    {
                        if (loadSession == session)
                            completed++;
                        www.Dispose();
                    }
                });
            }

            /// <summary>
            /// Runs on a work item. An exception is swallowed only when the table has been cleared
            /// since the load began. Otherwise it propagates after the finally block has queued
            /// OnCompletedData, which then works with whatever data holds.
            /// </summary>
            void LoadAsyncDisk()
            {
                try
                {
                    data = File.ReadAllBytes(CachePath);
                    ConnectionScreenManager.RestartTimeout();
                }
                catch (Exception) when (loadSession != session)
                {
                }
                finally
                {
                    loadingActions.Enqueue(OnCompletedData);
                }
            }

            /// <summary>
            /// Writes the assembled bytes into the cache folder so that a later ReInitialize finds
            /// them through StartLoading. Audio is then reloaded from that file, but only if the
            /// session is unchanged when Update runs the action; other kinds convert from the bytes
            /// already in memory.
            /// </summary>
            void LoadAsyncNetwork()
            {
                try
                {
                    Directory.CreateDirectory(string.Format("gamedata{0}cache{0}{1}", Path.DirectorySeparatorChar, hash.Substring(0, 2)));
                    File.WriteAllBytes(CachePath, data);
                    ConnectionScreenManager.RestartTimeout();
                }
                catch (Exception) when (loadSession != session)
                {
                }
                finally
                {
                    if (type == ECachedFileType.Audio)
                    {
                        loadingActions.Enqueue(() =>
                        {
                            if (loadSession == session)
                                GameManager.Instance.StartCoroutine(LoadAudio(false));
                        });
                    }
                    else
                        loadingActions.Enqueue(OnCompletedData);
                }
            }

            /// <summary>
            /// Turns the texture and icon kinds into Texture2D objects, while mesh, audio and any
            /// other kind keep their raw bytes unchanged. completed is bumped for the live session
            /// even when the conversion throws.
            /// </summary>
            void OnCompletedData()
            {
                try
                {
                    switch (type)
                    {
                        case ECachedFileType.BlockTextureLinear:
                            LoadAsBlockTexture(true);
                            break;
                        case ECachedFileType.BlockTextureGamma:
                            LoadAsBlockTexture(false);
                            break;
                        case ECachedFileType.Icon:
                            LoadAsIcon();
                            break;
                        case ECachedFileType.NPCTextureLinear:
                            LoadAsNPCTexture(true, false);
                            break;
                        case ECachedFileType.NPCTextureGamma:
                            LoadAsNPCTexture(false, false);
                            break;
                        case ECachedFileType.MonsterTextureLinear:
                            LoadAsNPCTexture(true, true);
                            break;
                        case ECachedFileType.MonsterTextureGamma:
                            LoadAsNPCTexture(false, true);
                            break;
                    }
                }
                finally
                {
                    if (loadSession == session)
                        completed++;
                }
            }

            /// <summary>
            /// LoadImage replaces the 256x256 starting size with the decoded image's size, and
            /// passing false keeps the texture readable. Clearing data afterwards drops the encoded
            /// bytes once obj holds the texture.
            /// </summary>
            void LoadAsBlockTexture(bool linear)
            {
                Texture2D tex = new Texture2D(256, 256, TextureFormat.ARGB32, true, linear);
                tex.name = path;
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 16;
                tex.LoadImage(data, false);
                obj = tex;
                data = null;
            }

            /// <summary>
            /// Passing true to LoadImage makes the texture non-readable, which releases its
            /// CPU-side copy.
            /// </summary>
            void LoadAsIcon()
            {
                Texture2D tex = new Texture2D(1, 1, TextureFormat.RGB24, false, false);
                tex.LoadImage(data, true);
                tex.name = "icon " + path;
                tex.wrapMode = TextureWrapMode.Clamp;
                obj = tex;
                data = null;
            }

            /// <summary>
            /// The compressed path first loads a readable image, because Compress works on the CPU
            /// copy. Apply with true then releases that copy.
            /// </summary>
            void LoadAsNPCTexture(bool linear, bool compressed)
            {
                Texture2D tex = new Texture2D(1, 1, TextureFormat.RGB24, true, linear);
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 16;
                if (compressed)
                {
                    tex.LoadImage(data);
                    tex.Compress(true);
                    tex.Apply(false, true);
                }
                else
                {
                    tex.LoadImage(data, true);
                }
                obj = tex;
                data = null;
            }
        }
	}
}
