/*
 * Plays the game's sound effects, looping torch sounds and biome ambience through a pooled set of
 * Unity AudioSources routed to mixer groups. Initialize parses a compressed JSON config into named
 * clip collections and a (time, biome) to collection map, then builds the ambient controller from
 * that map. Update applies changed volume settings to the mixer, fades ambient players, and culls
 * torch sources more than 12 units from the player. One-shot sources go back to their pool after
 * their clip length plus 0.1 s. Torch sources are pooled separately. Both kinds of source are
 * children of one shared parent that Shift moves on origin shifts.
 */
using System.Collections.Generic;
using Welremex;
using Welremex.JSON;
using Welremex.Threading;
using UnityEngine;
using UnityEngine.Audio;
using Welremex.Collections;
using System.Collections.Concurrent;
using static ModLoader;

[ModLoader.ModManagerAttribute]
public class AudioManager : MonoBehaviour
{
    [SerializeField]
    private AudioMixer mixerRoot;

    [SerializeField]
    private AudioMixerGroup groupMaster;

    [SerializeField]
    private AudioMixerGroup groupAmbientLoop;

    [SerializeField]
    private AudioMixerGroup groupEffects;

    [SerializeField]
    private AudioMixerGroup groupIngame;

    [SerializeField]
    private AudioMixerGroup groupMenu;
    
    [SerializeField]
    private AudioMixerGroup groupBlockEditing;

    [SerializeField]
    private AudioMixerGroup groupCombat;

    [SerializeField]
    private AudioMixerGroup groupBlockLoop;
    
    [SerializeField]
    private AudioMixerGroup groupWaterEffects;

    [SerializeField]
    private List<AudioClip> menuBrowseClips;

    public enum GroupType
    {
        None,
        Master,
        Ingame,
        Effects,
        Menu,
        AmbientLoop,
        BlockEditing,
        Combat,
        BlockLoop,
        WaterEffects
    }

    [System.Flags]
    private enum DayTime
    {
        Invalid = 0,
        Day = 1,
        Night = 2,
        DayAndNight = Day | Night
    }

    /// <summary>
    /// Starts at -1 so that it differs from the saved volume version, and the first Update with an
    /// Instance pushes every volume to the mixer.
    /// </summary>
    private int appliedAudioSettingsVersion = -1;

    private void Start()
    {
        Instance = this;
    }
    
    /// <summary>
    /// Idle one-shot sources. Entries can be destroyed Unity objects, and GetSourceFromPool skips
    /// those.
    /// </summary>
    private readonly static Stack<AudioSource> pooledSources = new Stack<AudioSource>();
    
    private readonly static Stack<AudioSource> torchSourcesPool = new Stack<AudioSource>();

    /// <summary>
    /// Playing torch loops keyed by the torch's real (unshifted) position, kept sorted so Contains
    /// can return an index that Add and RemoveAt reuse.
    /// </summary>
    private readonly static Welremex.Collections.SortedList<Vector3, AudioSource> torchSourcesActive = new Welremex.Collections.SortedList<Vector3, AudioSource>(30, null);

    //record holding data needed to play a sound effect
    private struct ClipWrapper
    {
        public AudioClip Clip;
        public float Volume;
        public GroupType Group;
        public bool IsThreeD;
        public bool ShouldSpread;
    }

    //single collection of audio clips played different each time randomly.
    private class AudioCollection
    {
        /// <summary>
        /// Each pick is uniform over the clips that loaded. An empty list yields a default wrapper
        /// whose Clip is null, and callers check for that.
        /// </summary>
        private readonly List<ClipWrapper> Some = new List<ClipWrapper>(1);

        public void AddClip(ClipWrapper c)
        {
            Some.Add(c);
        }

        public ClipWrapper GetRandomClip()
        {
            if (Some.Count == 0)
                return default(ClipWrapper);
            return Some[UnityEngine.Random.Range(0, Some.Count)];
        }
    }

    /// <summary>
    /// Keyed by clipCollectionName from the config. A later entry with the same name replaces the
    /// earlier one.
    /// </summary>
    private static readonly Dictionary<string, AudioCollection> clipCollections = new Dictionary<string, AudioCollection>();
    /// <summary>
    /// Maps a (time, biome) pair to a collection name. Time follows DayTime: 1 day, 2 night, 3
    /// both.
    /// </summary>
    private static readonly Dictionary<KeyValuePair<int, string>, string> biomeClipMapping = new Dictionary<KeyValuePair<int, string>, string>();

    /// <summary>
    /// Squared distance, so the radius is 12 units. A torch 13 units away has 169 &gt; 144 and gets
    /// no source.
    /// </summary>
    private const float MAX_RANGE_TORCH_AUDIO = 12*12;
    
    private class AmbientAudioController
    {
        private class AmbientAudioPlayer
        {
            private const float VOLUME_DIFF_TOLERANCE = 0.005f;
            private const float DELTA_TIME_MULTIPLIER_LERP = 0.5f;
            private const float VOLUME_MIN_CUTOFF = 0.005f;

            private AudioSource audioSource;
            private readonly ClipWrapper clipWrapper;
            private float currentVolume;
            private float desiredVolume;
            
            public float DesiredVolume
            {
                private get { return desiredVolume; }
                set { this.IsUpdated = true; desiredVolume = value; }
            }

            public bool IsUpdated { private get; set; }

            /// <summary>
            /// Parents the looping source to ambientRoot at local zero so it follows the player. It
            /// starts at a random offset so players of the same clip do not sound in sync. The
            /// caller must pass a non-null Clip.
            /// </summary>
            public AmbientAudioPlayer(string name, ClipWrapper clipWrapper)
            {
                this.clipWrapper = clipWrapper;
                GameObject go = new GameObject(name);
                
                audioSource = go.AddComponent<AudioSource>();
                audioSource.transform.SetParent(ambientRoot.transform);
                audioSource.transform.localPosition = Vector3.zero;

                audioSource.outputAudioMixerGroup = AudioManager.GetGroup(clipWrapper.Group);
                audioSource.spread = clipWrapper.ShouldSpread ? 180 : 0;
                audioSource.spatialBlend = clipWrapper.IsThreeD ? 1f : 0f;
                audioSource.loop = true;
                audioSource.clip = clipWrapper.Clip;
                audioSource.time = UnityEngine.Random.Range(0, clipWrapper.Clip.length);
            }

            /// <summary>
            /// The source is restarted whenever it is not playing. Outside the tolerance,
            /// currentVolume moves toward the target by Math.Lerp with factor 0.5*deltaTime; at 50
            /// fps that is about 1% of the gap per frame. Inside the tolerance, a target below
            /// 0.005 snaps to silence and stops the source, and any other target is applied scaled
            /// by the clip's own volume.
            /// </summary>
            public void UpdateVolume()
            {
                if (!audioSource.isPlaying)
                    audioSource.Play();
                if (Math.Abs(desiredVolume - currentVolume) < VOLUME_DIFF_TOLERANCE)
                {
                    if (desiredVolume < VOLUME_MIN_CUTOFF)
                    {
                        currentVolume = 0;
                        audioSource.volume = 0;
                        audioSource.Stop();
                    }
                    else
                        audioSource.volume = this.desiredVolume * clipWrapper.Volume;

                }
                else
                {
                    currentVolume = Math.Lerp(currentVolume, desiredVolume, 0.5f * UnityEngine.Time.deltaTime);
                    audioSource.volume = currentVolume * clipWrapper.Volume;
                }

            }
            /// <summary>
            /// Runs after each biome message. A player that no message entry touched sets the
            /// backing field to 0 directly, so it fades out without marking itself updated. The
            /// flag is then cleared, so the next message must set the volume again to keep the
            /// player audible.
            /// </summary>
            public void CheckActive()
            {
                if (!this.IsUpdated)
                    this.desiredVolume = 0f;
                this.IsUpdated = false;
            }
        }

        private Dictionary<KeyValuePair<int, string>, AmbientAudioPlayer> playersDict = new Dictionary<KeyValuePair<int, string>, AmbientAudioPlayer>();
        private List<AmbientAudioPlayer> playersList = new List<AmbientAudioPlayer>();

        /// <summary>
        /// Picks one random clip per mapped (time, biome) pair at construction, so the ambient clip
        /// stays fixed until Initialize runs again. Collections with no loaded clip are skipped.
        /// </summary>
        public AmbientAudioController()
        {
            foreach (var kv in biomeClipMapping)
            {
                ClipWrapper clip = clipCollections[kv.Value].GetRandomClip();
                if (clip.Clip != null)
                    RegisterClip(kv.Key.Key, kv.Key.Value, clip);
            }
        }

        /// <summary>
        /// Only the first clip registered for a pair is kept; later calls for the same pair do
        /// nothing.
        /// </summary>
        public void RegisterClip(int time, string biome, ClipWrapper clip)
        {
            AmbientAudioPlayer q;
            if (!playersDict.TryGetValue(new KeyValuePair<int, string>(time, biome), out q))
            {
                q = new AmbientAudioPlayer(string.Format("Ambient{0}{1}", biome, time), clip);
                playersDict[new KeyValuePair<int, string>(time, biome)] = q;
                playersList.Add(q);
            }
        }

        /// <summary>
        /// Wire format: a bool for day, a byte count (0–255), then that many biome-name and
        /// float-volume pairs. Day maps to time 1 and night to time 2.
        /// </summary>
        public void ProcessMessage(ByteReader reader)
        {
            bool isDay = reader.ReadBool();
            int tableCount = reader.ReadU8();
            for (int tableIndex = 0; tableIndex < tableCount; tableIndex++)
            {
                string biomename = reader.ReadString(false);
                float volume = reader.ReadF32();
                SetVolume(isDay ? 1 : 2, biomename, volume);
            }
            for (int i = 0; i < playersList.Count; i++)
            {
                playersList[i].CheckActive();
            }
        }

        public void UpdateVolumes()
        {
            for (int i = 0; i < playersList.Count; i++)
            {
                playersList[i].UpdateVolume();
            }
        }

        /// <summary>
        /// Falls back to a DayAndNight (3) player for the biome when no player exists for the exact
        /// time. A biome with neither is ignored.
        /// </summary>
        private void SetVolume(int time, string biome, float volume)
        {
            AmbientAudioPlayer q;
            if (playersDict.TryGetValue(new KeyValuePair<int, string>(time, biome), out q))
            {
                q.DesiredVolume = volume;
            }
            else if (playersDict.TryGetValue(new KeyValuePair<int, string>((int)DayTime.DayAndNight, biome), out q))
            {
                q.DesiredVolume = volume;
            }
        }
    }

    private static GameObject ambientRoot;

    private static AmbientAudioController ambientAudio;

    private static AudioManager Instance;

    private static Welremex.Vector3Int lastPlayerPosition;

    /// <summary>
    /// Each config array entry is parsed inside its own try. A bad entry logs and is skipped, but
    /// its collection is already in clipCollections, so clips added before the failure stay
    /// playable. Missing file fields default to volume 1, 3D on, spread off and the Master group.
    /// PlayerBody.Instance must exist here, because ambient players are parented to it.
    /// </summary>
    public static void Initialize(ByteReader reader)
    {
        JSONNode jn;
        using (var br = reader.ReadCompressed())
        {
            jn = br.ReadJSON(true);
        }
        //array of audio collections
        biomeClipMapping.Clear();
        foreach (JSONNode ac in jn.LoopArray())
            try
            {
                AudioCollection collection = new AudioCollection();
                string clipCollectionName = ac["clipCollectionName"].GetAs<string>();

                clipCollections[clipCollectionName] = collection;
                if (ac.TryGetChild("ambientBiomes", out var biomeMapping))
                {
                    foreach (JSONNode time in biomeMapping.LoopArray())
                    {
                        biomeClipMapping[new KeyValuePair<int, string>(time.GetAs<int>("time"), time.GetAs<string>("biome"))] = clipCollectionName;
                    }
                }
                foreach (JSONNode file in ac["fileList"].LoopArray())
                {
                    string path = file.GetAs<string>("path");
                    if (Client.FileTable.FileTable.TryGetByPath<AudioClip>(path, out AudioClip clip))
                    {
                        ClipWrapper cw;
                        cw.Clip = clip;
                        file.TryGetAsOrDefault("volume", out cw.Volume, 1f);
                        file.TryGetAsOrDefault("isThreeD", out cw.IsThreeD, true);
                        file.TryGetAsOrDefault("shouldSpread", out cw.ShouldSpread, false);
                        file.TryGetAsOrDefault("audioGroup", out cw.Group, GroupType.Master);
                        collection.AddClip(cw);
                    }
                    else
                    {
                        Log.WriteError("Non loaded audio clip: {0}", path);
                    }
                }
            }
            catch (System.Exception p)
            {
                Log.WriteException("Exception in parsing audio config file", p);
            }
        ambientRoot = PlayerBody.Instance.gameObject;
        ambientAudio = new AmbientAudioController();
    }

    /// <summary>
    /// Reapplies mixer volumes only when the saved version number changes. TorchThreshold follows
    /// the torch volume minus 35; a torch volume of 0 gives -35.
    /// </summary>
    public static void Update()
    {
        if (Instance != null && Instance.appliedAudioSettingsVersion != SavedVariables.Get.VolumeVersion)
        {
            Instance.mixerRoot.SetFloat("MasterVolume", SavedVariables.Get.MasterVolume);
            Instance.mixerRoot.SetFloat("EffectsVolume", SavedVariables.Get.EffectsVolume);
            Instance.mixerRoot.SetFloat("TorchVolume", SavedVariables.Get.TorchVolume);
            Instance.mixerRoot.SetFloat("TorchThreshold", SavedVariables.Get.TorchVolume - 35);
            Instance.mixerRoot.SetFloat("AmbientVolume", SavedVariables.Get.AmbientVolume);
            Instance.mixerRoot.SetFloat("MenuVolume", SavedVariables.Get.MenuVolume);
            Instance.appliedAudioSettingsVersion = SavedVariables.Get.VolumeVersion;
        }

        // Unity's overloaded null check is true once the player object is destroyed, so the
        // controller is dropped and ambient and torch updates stop.
        if (ambientRoot == null)
        {
            ambientAudio = null;
            return;
        }

        if (ambientAudio != null)
            ambientAudio.UpdateVolumes();

        // Torch culling runs only when the player's integer cell changes, not every frame.
        if (PlayerBody.Exists)
        {
            Welremex.Vector3Int playerPosition = new Welremex.Vector3Int(PlayerBody.PositionRealCamera);
            if (playerPosition != lastPlayerPosition)
            {
                lastPlayerPosition = playerPosition;

                var vec = playerPosition.Vector;
                LightWrappers.CheckAudioNear(playerPosition, MAX_RANGE_TORCH_AUDIO);
                // The index advances only when nothing was removed, because RemoveAt shifts the
                // next entry into slot i.
                for (int i = 0; i < torchSourcesActive.Count;)
                {
                    var key = torchSourcesActive.GetKeyAtIndex(i);
                    if ((key - vec).sqrMagnitude > MAX_RANGE_TORCH_AUDIO)
                    {
                        ReturnTorchSource(torchSourcesActive.GetValueAtIndex(i));
                        torchSourcesActive.RemoveAt(i, 1);
                    }
                    else
                        i++;
                }
            }
        }
    }

    /// <summary>
    /// Duplicate positions are ignored. After Clear, lastPlayerPosition is invalid, so it is seeded
    /// from the camera before the range check. The index from Contains is reused by Add. The key is
    /// the real position, while the transform gets the floating-origin position.
    /// </summary>
    public static void AddTorch(Vector3 position, float volume)
    {
        if (torchSourcesActive.Contains(position, out int index))
        {
            return;
        }
        if (!lastPlayerPosition.IsValid)
            lastPlayerPosition = new Welremex.Vector3Int(PlayerBody.PositionRealCamera);
        if ((lastPlayerPosition.Vector - position).sqrMagnitude > MAX_RANGE_TORCH_AUDIO)
            return;
        AudioSource source = GetTorchSource(volume);
        source.transform.localPosition = FloatingOrigin.RealToFake(position);
        torchSourcesActive.Add(position, source, index);
    }

    /// <summary>
    /// Does nothing for a position with no active source; otherwise the source is stopped and
    /// pooled, then its entry removed.
    /// </summary>
    public static void RemoveTorch(Vector3 position)
    {
        if (!torchSourcesActive.Contains(position, out int index))
        {
            return;
        }
        ReturnTorchSource(torchSourcesActive.GetValueAtIndex(index));
        torchSourcesActive.RemoveAt(index, 1);
    }

    /// <summary>
    /// C# evaluates arguments left to right, so the position is read before the name, matching the
    /// message layout. Network-triggered sounds play at 0.7 volume.
    /// </summary>
    public static void Play(ByteReader data)
    {
        //read position, clollection name from data and play the audio
        Play(data.ReadVector3Single(), data.ReadString(false), 0.7f);
    }

    /// <summary>
    /// Plays at real position zero, which still passes through RealToFake in the private overload.
    /// </summary>
    public static void Play(string type)
    {
        //play the clip collection at position 0,0,0
        Play(Vector3.zero, type);
    }

    public static void Play(Vector3 pos, string clipCollection, float volume = 1)
    {
        if (clipCollections.TryGetValue(clipCollection, out AudioCollection collection))
        {
            Play(pos, collection, volume);
        }
        else
        {
            Log.WriteError("Attempted to play audio type: {0}, but do not have such audio.", clipCollection);
        }
    }
    
    /// <summary>
    /// Needs Instance and a non-empty menuBrowseClips list. The source is 2D and unspread on the
    /// Menu group.
    /// </summary>
    public static void PlayRandomMenuBrowseclip()
    {
        AudioClip c = Instance.menuBrowseClips[Welremex.Random.Next(0, Instance.menuBrowseClips.Count)];
        AudioSource source = GetSource(GroupType.Menu, false, false);
        source.transform.position = Vector3.zero;
        source.PlayOneShot(c);
        ThreadManager.InvokeOnMainThread(() => { ReturnSource(source); }, c.length + 0.1f);
    }

    /// <summary>
    /// Messages that arrive before Initialize creates the controller are dropped.
    /// </summary>
    public static void SetBiomes(ByteReader b)
    {
        if (ambientAudio != null)
            ambientAudio.ProcessMessage(b);
    }

    /// <summary>
    /// Weight 0 gives a 22000 Hz cutoff, 0.5 gives 11000, and 1 gives 0.
    /// </summary>
    public static void SetUnderWaterWeight(float weight)
    {
        Instance.mixerRoot.SetFloat("IngameLowPassCutOff", 22000 * (1 - weight));
    }

    /// <summary>
    /// Resets configuration and torch tracking on the main menu. The pools and the ambient
    /// controller are left as they are.
    /// </summary>
    [ModCallback(ModLoader.EModCallbackType.OnMainMenuLoaded, "welremex.client.clearaudiomanager")]
    private static void Clear()
    {
        clipCollections.Clear();
        biomeClipMapping.Clear();
        lastPlayerPosition = Welremex.Vector3Int.invalidPos;
        torchSourcesActive.Clear();
    }

    [ModCallback(ModLoader.EModCallbackType.OnOriginShift, "welremex.client.shiftaudio")]
    private static void Shift(Welremex.Vector3Int shift)
    {
        int count = pooledParent.childCount;
        Vector3 offset = -shift.Vector;
        for (int i = 0; i < count; i++)
        {
            pooledParent.GetChild(i).localPosition += offset;
        }
    }

    /// <summary>
    /// An empty or fully failed collection logs a warning with group None and plays nothing. Linear
    /// rolloff fades the sound from 0.5 to 24 units. The source returns to the pool 0.1 s after the
    /// clip ends, without being stopped.
    /// </summary>
    private static void Play(Vector3 pos, AudioCollection collection, float volume = 1f)
    {
        ClipWrapper cw = collection.GetRandomClip();
        if (cw.Clip == null)
        {
            Log.WriteWarning("Tried to play null clip of group {0}", cw.Group.ToString());
            return;
        }
        AudioSource source = GetSource(cw.Group, cw.IsThreeD, cw.ShouldSpread);
        source.transform.position = FloatingOrigin.RealToFake(pos);
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 0.5f;
        source.maxDistance = 24f;
        source.PlayOneShot(cw.Clip, cw.Volume * volume);
        ThreadManager.InvokeOnMainThread(() => { ReturnSource(source); }, cw.Clip.length + 0.1f);
    }


    //get audio mixer group
    private static AudioMixerGroup GetGroup(GroupType group)
    {
        switch (group)
        {
            case GroupType.Master:
                return Instance.groupMaster;
            case GroupType.Ingame:
                return Instance.groupIngame;
            case GroupType.AmbientLoop:
                return Instance.groupAmbientLoop;
            case GroupType.Effects:
                return Instance.groupEffects;
            case GroupType.Menu:
                return Instance.groupMenu;
            case GroupType.BlockEditing:
                return Instance.groupBlockEditing;
            case GroupType.Combat:
                return Instance.groupCombat;
            case GroupType.BlockLoop:
                return Instance.groupBlockLoop;
            case GroupType.WaterEffects:
                return Instance.groupWaterEffects;
            // A null group leaves the source unrouted to any mixer group, so it plays straight to
            // the listener.
            case GroupType.None:
                return null;
            default:
                Log.WriteError("Unexpected audiomixer type {0}", group);
                return null;
        }
    }

    private static void ReturnSource(AudioSource source)
    {
        pooledSources.Push(source);

    }

    //get from pool
    private static AudioSource GetSource(GroupType group, bool isThreeD, bool shouldSpread)
    {
        AudioSource source = GetSourceFromPool();
        source.outputAudioMixerGroup = GetGroup(group);
        source.spatialBlend = isThreeD ? 1f : 0f;
        source.spread = shouldSpread ? 180 : 0;
        return source;
    }

    private static Transform pooledParent;

    /// <summary>
    /// Destroyed sources are popped and discarded until a live one is found. New sources are
    /// created under the shared parent, which is made on first need.
    /// </summary>
    private static AudioSource GetSourceFromPool()
    {
        while (pooledSources.Count > 0)
        {
            AudioSource possible = pooledSources.Pop();
            if (possible != null)
                return possible;
        }
        GameObject go = new GameObject();
        if (pooledParent == null)
        {
            pooledParent = new GameObject("TorchParent").transform;
        }
        go.transform.SetParent(pooledParent);
        return go.AddComponent<AudioSource>();
    }

    /// <summary>
    /// Reuses a live pooled torch source or creates one, then configures it from a random clip of
    /// the "torch" collection. The dictionary indexer throws if that collection is missing. Final
    /// volume is the clip volume times the caller's volume, and playback starts at a random offset.
    /// </summary>
    private static AudioSource GetTorchSource(float volume)
    {
        AudioSource source = null;
        while (source == null && torchSourcesPool.Count > 0)
        {
            source = torchSourcesPool.Pop();
        }
        if (source == null)
        {
            if (pooledParent == null)
                pooledParent = new GameObject("TorchParent").transform;
            GameObject go = new GameObject();
            go.transform.SetParent(pooledParent);
            source = go.AddComponent<AudioSource>();
        }

        ClipWrapper c = clipCollections["torch"].GetRandomClip();
        source.rolloffMode = AudioRolloffMode.Linear;
        source.maxDistance = 8f;
        source.minDistance = 2f;
        source.loop = true;
        source.outputAudioMixerGroup = GetGroup(c.Group);
        source.spread = c.ShouldSpread ? 180 : 0;
        source.spatialBlend = c.IsThreeD ? 1f : 0f;
        source.volume = c.Volume * volume;
        source.clip = c.Clip;
        source.time = c.Clip != null ? UnityEngine.Random.Range(0f, c.Clip.length) : 0f;
        source.Play();
        return source;
    }

    /// <summary>
    /// Null or destroyed sources are dropped instead of pooled.
    /// </summary>
    private static void ReturnTorchSource(AudioSource source)
    {
        if (source != null)
        {
            source.Stop();
            torchSourcesPool.Push(source);
        }
    }
}
