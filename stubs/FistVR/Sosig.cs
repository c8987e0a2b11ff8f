// Stand-in for the game's sosigs and their damage, written from the mod's calls. A sosig has
// no mind here: it has a side, a life (Mustard), and it can be knocked out for a while.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class Damage
    {
        public enum DamageClass
        {
            Projectile
        }

        public DamageClass Class;
        public Vector3 point;
        public Vector3 hitNormal;
        public Vector3 strikeDir;
        public float damageSize;
        public int Source_IFF;
        public Vector3 Source_Point;
        public float Dam_Blunt;
        public float Dam_TotalKinetic;
    }

    public interface IFVRDamageable
    {
        void Damage(Damage dam);
    }

    public class Sosig : MonoBehaviour
    {
        public enum SosigBodyState
        {
            InControl,
            Dead
        }

        public SosigBodyState BodyState = SosigBodyState.InControl;
        public List<SosigLink> Links = new List<SosigLink>();
        public int IFF = 1;
        // Its life: it dies when this reaches 0.
        public float Mustard = 10000f;
        public bool m_isUnconscious;
        public float m_unconsciousTime;
        public float m_maxUnconsciousTime = 10f;

        public bool IsUnconscious { get { return m_isUnconscious; } }
        public int GetIFF() { return IFF; }

        // The unconscious time counts down; it wakes at 0.
        void Update()
        {
            if (!m_isUnconscious) return;
            m_unconsciousTime -= Time.deltaTime;
            if (m_unconsciousTime > 0f) return;
            m_unconsciousTime = 0f;
            m_isUnconscious = false;
        }

        internal void Hurt(float amount)
        {
            Mustard = Mathf.Max(0f, Mustard - amount);
            if (Mustard <= 0f) BodyState = SosigBodyState.Dead;
        }
    }

    public class SosigLink : MonoBehaviour, IFVRDamageable
    {
        public enum SosigBodyPart
        {
            Head,
            Torso
        }

        public Sosig S;
        public Rigidbody R;
        public Collider C;
        public SosigBodyPart BodyPart;

        // The kinetic damage comes off its sosig's Mustard.
        public void Damage(Damage d) { if (S != null) S.Hurt(d.Dam_TotalKinetic); }
    }

    // Armour on a link: it takes the whole of a hit, kept as a total.
    public class SosigWearable : MonoBehaviour, IFVRDamageable
    {
        public SosigLink L;
        public float DamageTaken;

        public void Damage(Damage d) { DamageTaken += d.Dam_TotalKinetic; }
    }
}
