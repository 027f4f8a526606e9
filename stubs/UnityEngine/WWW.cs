// Stand-in for UnityEngine.WWW and CustomYieldInstruction (the Unity engine is not available here): a download that a
// coroutine waits for. Only file:// addresses are read (at once, from disk); any other fails with an error.
using System;
using System.Collections;
using System.IO;

namespace UnityEngine
{
	/// <summary>What a coroutine can yield to wait: it goes on once keepWaiting is false.</summary>
	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }

		public object Current
		{
			get { return null; }
		}

		public bool MoveNext()
		{
			return keepWaiting;
		}

		public void Reset()
		{
		}
	}

	public class WWW : CustomYieldInstruction, IDisposable
	{
		readonly byte[] data;

		public WWW(string url)
		{
			try
			{
				Uri uri = new Uri(url);
				if (!uri.IsFile)
				{
					error = "Only local files can be read here: " + url;
				}
				else
				{
					data = File.ReadAllBytes(uri.LocalPath);
				}
			}
			catch (Exception e) when (e is IOException || e is UriFormatException || e is UnauthorizedAccessException)
			{
				error = e.Message;
			}
			if (error != null)
			{
				Debug.LogWarning("WWW: " + error);
			}
		}

		/// <summary>Null, or what went wrong.</summary>
		public string error { get; private set; }

		public override bool keepWaiting
		{
			get { return false; }
		}

		/// <summary>The downloaded Ogg Vorbis data as a clip (an empty clip when the download failed).</summary>
		public AudioClip GetAudioClipCompressed(bool threeD, AudioType audioType)
		{
			return AudioClip.FromOggVorbis(data ?? new byte[0]);
		}

		public void Dispose()
		{
		}
	}
}
