using FistVR;
using System.Collections.Generic;
using UnityEngine;

namespace Jak3Guns
{
    /// Clinks for ejected casings: each casing particle that collides with something plays one of
    /// the clips where it struck. A rate limit keeps it to one clink however many land at once.
    [RequireComponent(typeof(ParticleSystem))]
    public class JakShellSounds : MonoBehaviour
    {
        public AudioClip[] Clips = new AudioClip[0];
        public float Volume = 0.35f;
        [Tooltip("At most one clink this often, however many casings land.")]
        public float MinInterval = 0.06f;

        ParticleSystem m_ps;
        readonly List<ParticleCollisionEvent> m_events = new List<ParticleCollisionEvent>();
        float m_last = -1f;

        void Awake() { m_ps = GetComponent<ParticleSystem>(); }

        void OnParticleCollision(GameObject other)
        {
            // Checked first so a rate-limited collision skips copying its events.
            if (Clips.Length == 0 || Time.time - m_last < MinInterval) return;
            // The list is reused to avoid allocating. With no events, the interval isn't consumed.
            if (m_ps.GetCollisionEvents(other, m_events) == 0) return;
            m_last = Time.time;
            AudioClip clip = Clips[Random.Range(0, Clips.Length)];
            // Only the first event's point is used. An empty clip slot still uses up the interval.
            if (clip != null) AudioSource.PlayClipAtPoint(clip, m_events[0].intersection, Volume);
        }
    }
}
