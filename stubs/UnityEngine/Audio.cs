// Stand-in for the engine's AudioClip and AudioSource, written from the mod's calls. No sound is
// made: a source only keeps the times its clips play, against AudioSettings.dspTime.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }

        // Seconds: samples / frequency.
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
        }
    }

    public sealed class AudioSource : Behaviour
    {
        [NonSerialized] double m_start = double.NaN;
        [NonSerialized] double m_oneShotsEnd = double.NegativeInfinity;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }

        // From its start until Stop, or until a clip that doesn't loop has played out; or while a
        // one-shot plays.
        public bool isPlaying
        {
            get
            {
                double now = AudioSettings.dspTime;
                if (now < m_oneShotsEnd) return true;
                if (double.IsNaN(m_start) || clip == null || now < m_start) return false;
                return loop || now < m_start + clip.length;
            }
        }

        public void Play() { m_start = AudioSettings.dspTime; }
        public void PlayScheduled(double time) { m_start = time; }
        public void Stop() { m_start = double.NaN; }

        public void PlayOneShot(AudioClip clip)
        {
            if (clip != null) m_oneShotsEnd = Math.Max(m_oneShotsEnd, AudioSettings.dspTime + clip.length);
        }

        // A "One shot audio" object at the point, playing the clip, gone when it ends.
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume;
            source.Play();
            Object.Destroy(go, clip.length);
        }
    }
}
