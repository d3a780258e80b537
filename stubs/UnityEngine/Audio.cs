// Stands in for Unity's audio (AudioSource, AudioClip, AudioListener): keeps what plays and for how long; sounds nothing.
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency == 0 ? 0f : (float)samples / frequency;
        internal AudioClip() { }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public class AudioListener : Behaviour
    {
        public static float volume = 1f;
    }

    // Playback runs on real time: a clip plays for its length divided by the pitch, unless looped.
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public int priority = 128;
        bool playing;
        float start, oneShotEnd = -1f;
        internal AudioClip lastOneShot;

        static float Now => Time.realtimeSinceStartup;
        float Duration => clip == null ? 0f : clip.length / Math.Max(Math.Abs(pitch), 1e-6f);
        float Elapsed => Now - start;

        public bool isPlaying => (playing && (loop ? clip != null : Elapsed < Duration)) || Now < oneShotEnd;
        public float time
        {
            get { if (!playing || clip == null || clip.length <= 0) return 0f; float t = Elapsed * Math.Abs(pitch); return loop ? t % clip.length : Math.Min(t, clip.length); }
            set { float t = Math.Max(0f, value) / Math.Max(Math.Abs(pitch), 1e-6f); start = Now - t; }
        }
        public void Play() { if (clip == null) return; playing = true; start = Now; }
        /// <summary>
        /// volumeScale is ignored here, while Unity scales the one-shot's volume by it. Only the
        /// latest end time is kept: a 2 s one-shot at time 10 and then a 1 s one at 10.5 leave the
        /// end at 12.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale = 1f) { if (c == null) return; lastOneShot = c; oneShotEnd = Math.Max(oneShotEnd, Now + c.length / Math.Max(Math.Abs(pitch), 1e-6f)); }
        public void Stop() { playing = false; oneShotEnd = -1f; }
    }
}
