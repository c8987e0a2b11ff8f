// Stand-in for the engine's ParticleSystem, written from the mod's calls. Emitted particles start
// at rest and fall under Physics.gravity for 5 s; one that crosses a collider dies there and the
// system's object gets OnParticleCollision. Particles put in place by SetParticles stay where they
// are put while their remainingLifetime lasts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// EngineStep ages every particle, and falling ones gain gravity and are swept as rays. A hit
    /// ends the particle and records the hit object and point, read back by GetCollisionEvents,
    /// with one OnParticleCollision per hit object.
    /// </summary>
    public enum ParticleSystemStopBehavior
    {
        StopEmitting = 1
    }

    public struct ParticleCollisionEvent
    {
        public Vector3 intersection { get; internal set; }
    }

    public static class ParticlePhysicsExtensions
    {
        public static int GetCollisionEvents(this ParticleSystem ps, GameObject go, List<ParticleCollisionEvent> collisionEvents)
        {
            collisionEvents.Clear();
            foreach (var hit in ps.m_collisions)
                if (hit.Key == go) collisionEvents.Add(new ParticleCollisionEvent { intersection = hit.Value });
            return collisionEvents.Count;
        }
    }

    public sealed class ParticleSystem : Component
    {
        public struct Particle
        {
            internal Vector3 velocity;
            internal bool falls;

            public Vector3 position { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
        }

        [NonSerialized] readonly List<Particle> m_particles = new List<Particle>();
        [NonSerialized] internal readonly List<KeyValuePair<GameObject, Vector3>> m_collisions = new List<KeyValuePair<GameObject, Vector3>>();

        public int particleCount { get { return m_particles.Count; } }

        public void Emit(int count)
        {
            for (int i = 0; i < count; i++)
                m_particles.Add(new Particle { position = transform.position, startSize = 1f, startColor = Color.white, startLifetime = 5f, remainingLifetime = 5f, falls = true });
        }

        // Nothing here emits by itself, so there is nothing to stop: what is out plays out.
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }

        public void Clear() { m_particles.Clear(); }

        public void SetParticles(Particle[] particles, int size)
        {
            m_particles.Clear();
            for (int i = 0; i < Math.Min(size, particles.Length); i++)
                if (particles[i].remainingLifetime > 0f) m_particles.Add(particles[i]);
        }

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, m_particles.Count);
            m_particles.CopyTo(0, particles, 0, n);
            return n;
        }

        internal override void EngineStep(float dt)
        {
            m_collisions.Clear();
            for (int i = m_particles.Count - 1; i >= 0; i--)
            {
                Particle p = m_particles[i];
                p.remainingLifetime -= dt;
                bool dies = p.remainingLifetime <= 0f;
                if (!dies && p.falls)
                {
                    p.velocity += Physics.gravity * dt;
                    Vector3 step = p.velocity * dt;
                    RaycastHit first = default(RaycastHit);
                    foreach (RaycastHit h in Physics.Cast(p.position, 0f, step, step.magnitude, ~0, QueryTriggerInteraction.Ignore, false))
                        if (first.collider == null || h.distance < first.distance) first = h;
                    if (first.collider != null)
                    {
                        m_collisions.Insert(0, new KeyValuePair<GameObject, Vector3>(first.collider.gameObject, first.point));
                        dies = true;
                    }
                    p.position += step;
                }
                if (dies) m_particles.RemoveAt(i);
                else m_particles[i] = p;
            }
            var told = new HashSet<GameObject>();
            foreach (var hit in m_collisions.ToArray())
                if (told.Add(hit.Key)) Frames.SendAll(gameObject, "OnParticleCollision", hit.Key);
        }
    }
}
