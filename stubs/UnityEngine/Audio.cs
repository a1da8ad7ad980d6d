// Stand-in for Unity's audio: clips hold their samples; sources keep their settings and record
// every sound they start, so a host can tell what a player hears. Nothing is mixed or played.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public sealed class AudioClip : Object
    {
        float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels > _data.Length) return false;
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    /// <summary>One sound started: its clip, where from, at what volume and pitch.</summary>
    public sealed class SoundStarted
    {
        public string Clip, Source, How;
        public float Volume, Pitch;
        public Vector3 Position;
        public override string ToString() => $"{Clip} ({How} on {Source}, volume {Volume:F2}, pitch {Pitch:F2})";
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Stand-in only: every sound started, oldest first.</summary>
        public static readonly List<SoundStarted> Started = new List<SoundStarted>();
        /// <summary>
        /// playOnAwake is stored but never acted on, so a source here starts only when Play is
        /// called. Unity starts a source that has this flag and a clip as soon as it is enabled.
        /// </summary>
        public bool playOnAwake = true, loop;
        public float spatialBlend, minDistance = 1f, maxDistance = 500f, volume = 1f, pitch = 1f;
        public AudioRolloffMode rolloffMode;
        public AudioClip clip;
        bool _playing; float _startedAt;
        public bool isPlaying => _playing && clip != null && (loop || Time.time < _startedAt + clip.length / Mathf.Max(.01f, pitch));

        static void Record(AudioClip clip, string source, string how, float volume, float pitch, Vector3 position) =>
            Started.Add(new SoundStarted { Clip = clip.name, Source = source, How = how, Volume = volume, Pitch = pitch, Position = position });

        public void Play()
        {
            if (clip == null) return;
            _playing = true; _startedAt = Time.time;
            Record(clip, name, loop ? "loop" : "play", volume, pitch, transform.position);
        }
        public void Stop() => _playing = false;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip != null) Record(clip, name, "one-shot", volume * volumeScale, pitch, transform.position);
        }
        /// <summary>
        /// No object is created here. Unity makes a temporary "One shot audio" GameObject with its
        /// own AudioSource and destroys it when the clip ends.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (clip != null) Record(clip, "One shot audio", "at point " + position, volume, 1f, position);
        }
    }
}
