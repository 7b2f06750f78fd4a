// Stand-in for Unity's audio: AudioSource, AudioClip, AudioListener. No sound is made; a source
// keeps its settings and its play state: after Play it is playing until its clip's length has
// passed in real time (Time.unscaledTime), or until Stop for a looped clip.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public sealed class AudioSource : Behaviour
    {
        [field: SerializeField] public AudioClip clip { get; set; }
        [field: SerializeField] public float volume { get; set; } = 1f;
        [field: SerializeField] public float pitch { get; set; } = 1f;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public bool mute { get; set; }
        [field: SerializeField] public float spatialBlend { get; set; }

        [NonSerialized] private bool playing, paused;
        [NonSerialized] private float startTime, pausedAt;

        public bool isPlaying
        {
            get
            {
                if (!playing) return false;
                if (clip == null) return playing = false;
                if (!loop && Time.unscaledTime - startTime >= clip.length) return playing = false;
                return true;
            }
        }

        public float time
        {
            get
            {
                if (paused) return pausedAt;
                if (!isPlaying) return 0f;
                float t = Time.unscaledTime - startTime;
                return loop && clip.length > 0f ? t % clip.length : t;
            }
            set
            {
                if (paused) pausedAt = value;
                else startTime = Time.unscaledTime - value;
            }
        }

        public void Play()
        {
            if (clip == null) return;
            startTime = Time.unscaledTime - (paused ? pausedAt : 0f);
            playing = true;
            paused = false;
        }

        public void Pause()
        {
            if (!isPlaying) return;
            pausedAt = time;
            paused = true;
            playing = false;
        }

        public void Stop() { playing = paused = false; }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) Debug.LogWarning("PlayOneShot was called with a null AudioClip.");
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}
