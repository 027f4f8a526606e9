// Stand-in for UnityEngine.AudioSource, AudioClip and UnityEngine.Audio's AudioMixer and AudioMixerGroup (Unity's
// audio is not available here): sources, clips and mixers keep their settings; nothing is heard. A source marked
// playing by Play stays so until Stop; a one-shot plays for its clip's length. A clip loaded from an Ogg Vorbis file
// knows its length from the file.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
	public class AudioClip : Object
	{
		AudioClip()
		{
		}

		/// <summary>Seconds.</summary>
		public float length { get; private set; }

		/// <summary>A clip of Ogg Vorbis data: its length is the last page's sample position over the sample rate.</summary>
		internal static AudioClip FromOggVorbis(byte[] data)
		{
			AudioClip clip = new AudioClip();
			// the identification header: "\x01vorbis", version (4 bytes), channels (1), sample rate (4, little-endian)
			int header = IndexOf(data, new byte[] { 1, (byte)'v', (byte)'o', (byte)'r', (byte)'b', (byte)'i', (byte)'s' }, 0);
			int lastPage = -1;
			for (int i = IndexOf(data, OggPage, 0); i >= 0; i = IndexOf(data, OggPage, i + 1))
			{
				lastPage = i;
			}
			if (header >= 0 && header + 16 <= data.Length && lastPage >= 0 && lastPage + 14 <= data.Length)
			{
				uint rate = System.BitConverter.ToUInt32(data, header + 12);
				long samples = System.BitConverter.ToInt64(data, lastPage + 6);
				if (rate > 0 && samples > 0)
				{
					clip.length = (float)((double)samples / rate);
				}
			}
			return clip;
		}

		static readonly byte[] OggPage = { (byte)'O', (byte)'g', (byte)'g', (byte)'S' };

		static int IndexOf(byte[] data, byte[] pattern, int start)
		{
			for (int i = start; i + pattern.Length <= data.Length; i++)
			{
				int j = 0;
				while (j < pattern.Length && data[i + j] == pattern[j])
				{
					j++;
				}
				if (j == pattern.Length)
				{
					return i;
				}
			}
			return -1;
		}
	}

	public enum AudioRolloffMode
	{
		Logarithmic = 0,
		Linear = 1
	}

	public enum AudioType
	{
		OGGVORBIS = 14
	}

	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public AudioMixerGroup outputAudioMixerGroup;
		public float volume = 1f;
		public bool loop;
		public float spread;
		public float spatialBlend;
		public float time;
		public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
		public float minDistance = 1f;
		public float maxDistance = 500f;

		bool playing;
		float oneShotsEnd;

		/// <summary>Whether its clip plays (from Play until Stop), or a one-shot does (for the one-shot clip's length).</summary>
		public bool isPlaying
		{
			get { return playing || Time.time < oneShotsEnd; }
		}

		public void Play()
		{
			playing = clip != null;
		}

		public void Stop()
		{
			playing = false;
			oneShotsEnd = 0f;
		}

		/// <summary>Nothing is heard; the source plays the clip once, beside its own clip, which plays on as it did.</summary>
		public void PlayOneShot(AudioClip clip)
		{
			PlayOneShot(clip, 1f);
		}

		public void PlayOneShot(AudioClip clip, float volumeScale)
		{
			if (clip != null)
			{
				oneShotsEnd = Mathf.Max(oneShotsEnd, Time.time + clip.length);
			}
		}
	}
}

namespace UnityEngine.Audio
{
	public class AudioMixerGroup : Object
	{
		AudioMixerGroup()
		{
		}
	}

	/// <summary>A mixer: nothing is heard, so its exposed parameters change nothing.</summary>
	public class AudioMixer : Object
	{
		AudioMixer()
		{
		}

		public bool SetFloat(string name, float value)
		{
			return true;
		}
	}
}
