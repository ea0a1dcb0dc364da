// Stand-in for audio clips and sources (engine): clips keep their samples; sources keep their settings and play by stand-in time, silently.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        internal int lengthSamples, channels, frequency;
        internal bool stream;
        float[] data;
        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { name = name, lengthSamples = lengthSamples, channels = channels, frequency = frequency,
                stream = stream, data = new float[(long)lengthSamples * channels] };
        }

        // offsetSamples counts sample frames; data holds interleaved channels and must fit in the clip.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || (long)offsetSamples * channels + data.Length > this.data.Length) return false;
            Array.Copy(data, 0, this.data, offsetSamples * channels, data.Length);
            return true;
        }

        public float length { get { return (float)lengthSamples / frequency; } }
        internal float[] samples { get { return (float[])data.Clone(); } }
    }

    public class AudioSource : Behaviour
    {
        internal static readonly List<(AudioSource source, AudioClip clip)> Played = new List<(AudioSource, AudioClip)>();
        bool playing; float playUntil;
        /// <summary>
        /// The getters are internal, so other assemblies can set these settings but not read them,
        /// unlike Unity, whose getters are public.
        /// </summary>
        public AudioClip clip { internal get; set; }
        public float spatialBlend { internal get; set; }
        public float volume { internal get; set; } = 1f;
        public bool playOnAwake { internal get; set; } = true;
        public float minDistance { internal get; set; } = 1f;
        public float maxDistance { internal get; set; } = 500f;
        public AudioRolloffMode rolloffMode { internal get; set; } = AudioRolloffMode.Logarithmic;

        public bool isPlaying { get { return playing && Time.unscaledTime <= playUntil; } }

        /// <summary>
        /// This is silent, unlike Unity: it only records the clip in Played, and isPlaying then
        /// lasts clip.length seconds of unscaled time.
        /// </summary>
        public void Play()
        {
            if (clip == null) { playing = false; return; }
            playing = true; playUntil = Time.unscaledTime + clip.length;
            Played.Add((this, clip));
        }

        public void Stop() { playing = false; }
    }
}
