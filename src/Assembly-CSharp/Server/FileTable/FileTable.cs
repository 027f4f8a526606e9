using System.IO;
using System.Threading;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text;
using Welremex.Threading;
using System;
using Welremex;
using Welremex.Collections.Threadsafe;
using BlockTypes;
using Log = Welremex.Log;

namespace Server.FileTable
{
    /// <summary>
    /// Is a pinger for when the filetable is sent off to the client
    /// </summary>
    [ModLoader.ModManager]
    public static class FileTable
    {
        /// <summary>
        /// The actual dictionary, used to look up the file when the client informs the server that it's being missing a file
        /// </summary>
        public static ThreadedDictionary<string, HashedFile> StoredFilesByHash = new ThreadedDictionary<string, HashedFile>(16);
        /// <summary>
        /// Stores the registered paths being effected to.. Used to make sure the same files are not used multiple times
        /// </summary>
        public static ThreadedHashSet<string> RegisteredPaths = new ThreadedHashSet<string>(16);
        /// <summary>
        /// Not exposed, used to be able to check-return false if you register the same thing with different capitals
        /// </summary>
        private static ThreadedHashSet<string> RegisteredPathsLowered = new ThreadedHashSet<string>(16);
        /// <summary>
        /// This is built once on the first SendTable call and then reused for every player.
        /// Registrations made after that do not change it until Clear.
        /// </summary>
        static byte[] package;

        /// <summary>
        /// The amount of items still being processed.
        /// </summary>
        static int inProgressHashing = 0;

        /// <summary>
        /// Checks if the filetable is done loading, returning true if that is the case
        /// </summary>
        public static bool IsDoneLoading
        {
            get
            {
                // This reaches zero only after every queued LoadHashed has finished, including
                // missing files and ones that threw.
                return inProgressHashing == 0;
            }
        }

        /// <summary>
        /// Registers a new hash and makes this available for .. later on.
        /// </summary>
        /// <param name="relativeFilePath">The path to the file</param>
        /// <param name="type">The type of the file</param>
        public static void Register(string relativeFilePath, Shared.ECachedFileType type)
        {
            // An exact duplicate path returns here, so it is neither hashed nor queued twice.
            if (!RegisteredPaths.Add(relativeFilePath))
                return;

            // A path differing only in case still gets hashed and stored; it only produces a
            // warning.
            if (!RegisteredPathsLowered.Add(relativeFilePath.ToLowerInvariant()))
            {
                Log.WriteWarning("Registering the same path twice with different capitals; you probably don't want that: {0}", relativeFilePath);
            }

            // The counter is incremented before queueing so WaitForLoading cannot see zero before
            // the work item has started.
            Interlocked.Increment(ref inProgressHashing);
            ThreadManager.QueueUserWorkItem(() => LoadHashed(relativeFilePath, type));
        }

        public static void WaitForLoading()
        {
            // CompareExchange with equal values acts as an atomic read. The loop polls every 25 ms
            // and logs on each pass.
            while (Interlocked.CompareExchange(ref inProgressHashing, 0, 0) > 0)
            {
                Log.Write("Waiting for FileTable loading {0} files...", inProgressHashing);
                Thread.Sleep(25);
            }
        }

        /// <summary>
        /// Sends filetable to player
        /// </summary>
        /// <param name="player"></param>
        public static void SendTable(Players.Player player)
        {
            // The table must list every file, so all hashing has to finish before the one-time
            // build.
            WaitForLoading();
            if (package == null)
            {
                using (var builder = ByteBuilder.Get())
                {
                    builder.Write((ushort)General.Networking.ClientMessageType.FileTable);
                    using (var compressed = ByteBuilder.Get())
                    {
                        // The wire layout is the entry count, then for each entry: a type byte,
                        // the hash string, and the path. Loading has finished at this point, so
                        // the count matches the entries written.
                        compressed.Write(StoredFilesByHash.Count);
                        StoredFilesByHash.ForeachValue(file =>
                        {
                            compressed.Write((byte)file.fileType);
                            compressed.Write(file.hashString);
                            compressed.Write(file.path);
                        });
                        builder.WriteCompressed(compressed);
                    }
                    package = builder.ToArray();
                }
            }

            // Every player receives the same cached byte array.
            NetworkWrapper.Send(package, player, NetworkMessageReliability.ReliableWithBuffering);
        }

        /// <summary>
        /// This is requested when the client doesn't have data somewhere
        /// </summary>
        /// <param name="player"></param>
        public static void SendFile(Players.Player player, string hash, int totalPackets = 0)
        {
            WaitForLoading();
            HashedFile cachedFile;
            if (StoredFilesByHash.TryGetValue(hash, out cachedFile))
            {
                cachedFile.SendTo(player, totalPackets);
            }
            else
            {
                Log.WriteError("Got request for hash {0}, did not have it loaded.", hash);
            }
        }

        public static void SendDifference(Players.Player player, ByteReader reader)
        {
            WaitForLoading();
            // Used to tell how many packets are to come
            int count = reader.ReadS32();
            // The count comes from the client, so a negative value is rejected before anything is
            // allocated.
            if (count < 0)
            {
                Log.WriteError("Got invalid file request count {0}", count);
                return;
            }

            // Capacity is capped at the stored file count, so a large count sent by the client
            // does not size the list.
            List<string> hashes = new List<string>(System.Math.Min(count, StoredFilesByHash.Count));
            HashSet<string> requested = new HashSet<string>();
            int packages = 0;

            // Read the list of hashes first
            for (int i = 0; i < count; i++)
            {
                string hash = reader.ReadString();
                // A repeated hash is sent once and adds its packets to the total only once.
                if (!requested.Add(hash))
                {
                    continue;
                }
                hashes.Add(hash);
                HashedFile cachedFile;
                if (StoredFilesByHash.TryGetValue(hash, out cachedFile))
                {
                    // An unknown hash stays in the list and adds no packets; SendFile logs it
                    // later.
                    packages += cachedFile.PacketCount;
                }
            }

            // Send a file for each hash
            for (int i = 0; i < hashes.Count; i++)
            {
                // Every file carries the packet total for the whole request, so the client can
                // tell when all of them have arrived.
                SendFile(player, hashes[i], packages);
            }

            if (NetworkWrapper.IsSinglePlayer)
            {
                // Clear sets every collection to null, so no FileTable call may follow it.
                Clear();
            }
        }

        public static void Clear()
        {
            StoredFilesByHash = null;
            RegisteredPaths = null;
            RegisteredPathsLowered = null;
            package = null;
            Log.Write("Cleared filetable");
        }

        /// <summary>
        /// The MD5 input is the file contents followed by the UTF-8 path. Identical files at
        /// different paths therefore get different hashes.
        /// </summary>
        private static void LoadHashed(string path, Shared.ECachedFileType type)
        {
            try
            {
                if (File.Exists(path))
                {
                    using (var sha1 = MD5.Create())
                    {
                        byte[] data = null;
                        using (var stream = System.IO.File.OpenRead(path))
                        {
                            // Encode the file path and append it
                            var pathBytes = Encoding.UTF8.GetBytes(path);
                            int length = (int)stream.Length;
                            data = new byte[length + pathBytes.Length];
                            // The path bytes go to the tail first; the file contents then fill
                            // bytes 0..length-1.
                            System.Buffer.BlockCopy(pathBytes, 0, data, length, pathBytes.Length);

                            int read;
                            int offset = 0;
                            // Read may return fewer bytes than asked, so the loop runs until the
                            // file part is full or the stream ends.
                            while ((read = stream.Read(data, offset, length - offset)) > 0)
                            {
                                offset += read;
                            }
                        }
                        // The stored data keeps the path suffix, so the sent bytes and PacketCount
                        // include it.
                        HashedFile newFile = new HashedFile(path, data, sha1.ComputeHash(data), type);
                        StoredFilesByHash.Add(newFile.hashString, newFile);

                    }
                }
                else
                {
                    Log.WriteWarning("Registered file does not exist: ({0}) {1}", type, path);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception loading filetable file {0}", ex, path);
            }
            finally
            {
                // Decrementing in finally covers the missing-file and exception paths, so
                // WaitForLoading always ends.
                Interlocked.Decrement(ref inProgressHashing);
            }
        }
    }
}
