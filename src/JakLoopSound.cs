using UnityEngine;

namespace Jak3Guns
{
    /// <summary>
    /// Two clips back to back: the intro is played once and the looping clip is
    /// scheduled to start at the moment the intro ends.
    /// </summary>
    public class JakLoopSound : MonoBehaviour
    {
        public AudioSource Intro;
        public AudioSource Loop;

        public float FadeOut = 0.08f;   // a real fade, short enough not to smear the next firing

        private float m_volume = 1f;
        private float m_fade = -1f;     // seconds of fade-out so far; -1 when not fading

        private void Awake()
        {
            // The volume is captured once, before any fade writes to it. Every later volume is
            // derived from this value.
            if (Loop != null) m_volume = Loop.volume;
        }

        /// <summary>
        /// Start the intro and have the loop take over when the intro's last sample
        /// has played. Scheduled against dspTime rather than Update, so the handover
        /// lands on a sample boundary and not a frame late.
        /// </summary>
        public void Play()
        {
            // Update skips while m_fade is -1, so a fade already under way stops lowering the
            // volume.
            m_fade = -1f;          // a release still ringing out is cancelled by this
            // The 20 ms lead keeps the scheduled start in the future by the time the audio thread
            // sees it.
            double at = AudioSettings.dspTime + 0.02;
            if (Intro != null && Intro.clip != null)
            {
                Intro.volume = m_volume;
                Intro.PlayScheduled(at);
                // samples / frequency is the intro's length in seconds, e.g. 88200 samples at
                // 44100 Hz puts the loop 2 s later.
                at += (double)Intro.clip.samples / Intro.clip.frequency;
            }
            if (Loop != null && Loop.clip != null)
            {
                Loop.volume = m_volume;
                Loop.loop = true;
                Loop.PlayScheduled(at);
            }
        }

        /// <summary>
        /// Fade both sources out over FadeOut seconds rather than cutting them.
        /// </summary>
        public void Stop()
        {
            // Calling Stop again mid-fade does not restart the fade.
            if (m_fade < 0f) m_fade = 0f;
        }

        private void Update()
        {
            if (m_fade < 0f) return;
            m_fade += Time.deltaTime;
            // With FadeOut at zero or below, k is 0 and both sources stop on the next Update.
            float k = FadeOut > 0f ? Mathf.Clamp01(1f - m_fade / FadeOut) : 0f;
            if (Intro != null) Intro.volume = m_volume * k;
            if (Loop != null) Loop.volume = m_volume * k;
            if (k > 0f) return;
            if (Intro != null) Intro.Stop();
            if (Loop != null) Loop.Stop();
            m_fade = -1f;
        }
    }
}
