// Engine stand-in (Unity is not available here): audio clips and sources (no sound is played, only the playing state is kept).
using System;

namespace UnityEngine {
    public class AudioClip : Object {
        public float length { get; } = 1f;
    }

    public class AudioSource : Behaviour {
        bool m_Playing;
        float m_StartTime;
        float m_Volume = 1f;

        public AudioClip clip { get; set; }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }

        public float volume {
            get { return m_Volume; }
            set { m_Volume = Mathf.Clamp01(value); }
        }

        public void Play() {
            m_Playing = clip != null;
            m_StartTime = Time.time;
        }

        public void Stop() {
            m_Playing = false;
        }

        // A non-looping source stops by itself once clip.length / |pitch| seconds of game time
        // have passed since Play.
        public bool isPlaying {
            get {
                if (!m_Playing || clip == null) return false;
                if (!loop && pitch != 0f && Time.time - m_StartTime >= clip.length / Math.Abs(pitch)) m_Playing = false;
                return m_Playing;
            }
        }
    }
}
