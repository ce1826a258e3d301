// Stand-in for the engine's audio (clips and sources that keep time but make no sound), its events,
// and the web request that loads an OGG Vorbis clip from a file:/// address (NVorbis reads its length).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, playOnAwake = true;
        public float volume = 1f, time, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        [NonSerialized] bool playing;
        [NonSerialized] readonly List<(AudioClip clip, float until)> shots = new();

        /// <summary>Host: every one-shot this source has played.</summary>
        [NonSerialized] public readonly List<AudioClip> OneShots = new();

        public bool isPlaying => playing || shots.Count > 0;
        public void Play() => playing = clip;
        public void Stop() { playing = false; shots.Clear(); }
        public void PlayOneShot(AudioClip shot) => PlayOneShot(shot, 1f);
        public void PlayOneShot(AudioClip shot, float volumeScale)
        {
            // volumeScale is ignored, and a null clip throws NullReferenceException here, where
            // Unity logs an error instead.
            shots.Add((shot, Time.time + shot.length));
            OneShots.Add(shot);
        }

        // A clip plays on from where it is; a non-looping one stops at its end.
        internal void Advance(float seconds)
        {
            shots.RemoveAll(s => s.until <= Time.time);
            if (!playing || !clip) return;
            time += seconds;
            if (time < clip.length) return;
            if (loop) time %= Math.Max(clip.length, 1e-3f);
            else { playing = false; time = 0f; }
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position)
        {
            // The created object is never destroyed, while Unity's PlayClipAtPoint destroys it
            // once the clip has played.
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.Play();
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke()
        {
            foreach (var call in listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.Networking
{
    public class AsyncOperation { }

    public class DownloadHandlerAudioClip
    {
        internal AudioClip clip;
        public static AudioClip GetContent(UnityWebRequest request) => request.handler.clip;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        internal readonly DownloadHandlerAudioClip handler = new();
        readonly string url;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        internal UnityWebRequest(string url) { this.url = url; }

        // Reads the whole file at once: a missing file is a connection error, one that is not Vorbis
        // fails to decode.
        public AsyncOperation SendWebRequest()
        {
            // The file is read and decoded before this method returns, so the request is already
            // finished; Unity's request runs asynchronously.
            var path = Uri.UnescapeDataString(url.Substring("file:///".Length));
            if (Path.DirectorySeparatorChar == '/') path = "/" + path;
            try
            {
                using var reader = new NVorbis.VorbisReader(path);
                handler.clip = new AudioClip { length = (float)reader.TotalTime.TotalSeconds, name = Path.GetFileNameWithoutExtension(path) };
                result = Result.Success;
            }
            catch (FileNotFoundException e) { result = Result.ConnectionError; error = "Cannot connect to destination host: " + e.Message; }
            catch (Exception e) { result = Result.DataProcessingError; error = "Failed to decode audio: " + e.Message; }
            return new AsyncOperation();
        }

        public void Dispose() => handler.clip = null;
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The AudioType is ignored, so every file is opened as Vorbis, whatever type is asked for.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType type) => new(uri);
    }
}
