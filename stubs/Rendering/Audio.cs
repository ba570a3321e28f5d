// Stand-in for UnityEngine's AudioClip and AudioSource: they keep their settings and play state on the loop's unscaled clock; nothing is heard.
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        /// <summary>
        /// Length defaults to one second and can be set here, unlike Unity, where it is read-only
        /// and comes from the clip's audio data.
        /// </summary>
        public float length { get; set; } = 1f;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get => vol; set => vol = Mathf.Clamp01(value); }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;

        float vol = 1f;
        bool playing, paused;
        float startTime, pausedAt, seek, oneShotEnd = float.NegativeInfinity;

        static float Now => Time.unscaledTime;
        float Rate => Math.Max(Mathf.Abs(pitch), 0.0001f);
        float Elapsed => ((paused ? pausedAt : Now) - startTime) * Rate;

        public bool isPlaying
        {
            get
            {
                if (paused || !enabled || !gameObject.activeInHierarchy) return false;
                if (Now < oneShotEnd) return true;
                return playing && clip != null && (loop || Elapsed < clip.length);
            }
        }

        public float time
        {
            get
            {
                if (!playing || clip == null || clip.length <= 0f) return 0f;
                float e = Elapsed;
                return loop ? e % clip.length : Math.Min(e, clip.length);
            }
            set { if (playing) startTime = (paused ? pausedAt : Now) - value / Rate; else seek = value; }
        }

        public void Play()
        {
            if (clip == null) return;
            playing = true; paused = false;
            startTime = Now - seek / Rate;
            seek = 0f;
        }

        public void Stop() { playing = false; paused = false; oneShotEnd = float.NegativeInfinity; startTime = Now; }

        void OnEnable()
        {
            if (playOnAwake && clip != null) { playing = false; Play(); }
        }

        void OnDisable() { playing = false; paused = false; }
    }
}
