// Stand-in for the game's FVRFireArm, its magazine, recoil and sounds, written from the mod's
// calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    /// <summary>
    /// A firearm with one magazine slot, recoil as a push on its rigidbody, and three child sound
    /// sources built in Awake, so PlayAudioEvent does nothing until Awake has run. A magazine's
    /// Load seats it under the gun and makes its body kinematic, and EjectMag undoes both, leaving
    /// it where it is in the world. Recoil subtracts KickSpeed from the body's velocity along the
    /// muzzle's forward axis, falling back to the gun's own transform. Each sound picks a random
    /// clip, volume and pitch from its AudioEvent.
    /// </summary>
    public enum FirearmAudioEventType
    {
        HandleBack,
        HandleForward,
        FireSelector
    }

    public enum FVRPooledAudioType
    {
        GunShot,
        GunMech,
        GunHand
    }

    [Serializable]
    public class AudioEvent
    {
        public List<AudioClip> Clips = new List<AudioClip>();
        public Vector2 VolumeRange = new Vector2(1f, 1f);
        public Vector2 PitchRange = new Vector2(1f, 1f);

        internal AudioClip Pick() { return Clips.Count > 0 ? Clips[UnityEngine.Random.Range(0, Clips.Count)] : null; }
    }

    // Plays through the AudioSource on its object.
    public class FVRPooledAudioSource : MonoBehaviour
    {
        public void PlayClip(AudioEvent clipSet, Vector3 pos)
        {
            AudioSource source = GetComponent<AudioSource>();
            AudioClip clip = clipSet.Pick();
            if (source == null || clip == null) return;
            transform.position = pos;
            source.clip = clip;
            source.volume = UnityEngine.Random.Range(clipSet.VolumeRange.x, clipSet.VolumeRange.y);
            source.pitch = UnityEngine.Random.Range(clipSet.PitchRange.x, clipSet.PitchRange.y);
            source.Play();
        }
    }

    public class SM : MonoBehaviour
    {
        public static void PlayCoreSound(FVRPooledAudioType type, AudioEvent ClipSet, Vector3 pos)
        {
            AudioSource.PlayClipAtPoint(ClipSet.Pick(), pos, 1f);
        }
    }

    // How hard a shot kicks the gun back along its muzzle, in metres per second.
    public class FVRFireArmRecoilProfile
    {
        public float KickSpeed = 1f;
    }

    // The gun's mechanical sounds, one event each.
    [Serializable]
    public class FVRFireArmAudioSet
    {
        public AudioEvent HandleBack = new AudioEvent();
        public AudioEvent HandleForward = new AudioEvent();
        public AudioEvent FireSelector = new AudioEvent();

        internal AudioEvent For(FirearmAudioEventType type)
        {
            switch (type)
            {
                case FirearmAudioEventType.HandleBack: return HandleBack;
                case FirearmAudioEventType.HandleForward: return HandleForward;
                default: return FireSelector;
            }
        }
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public Transform MuzzlePos;
        public FVRFireArmMagazine Magazine;
        public FVRFireArmRecoilProfile RecoilProfile;
        public FVRFireArmAudioSet AudioClipSet = new FVRFireArmAudioSet();

        protected FVRPooledAudioSource m_pool_shot;
        protected FVRPooledAudioSource m_pool_mechanics;
        protected FVRPooledAudioSource m_pool_handling;

        public override void Awake()
        {
            base.Awake();
            m_pool_shot = Pool("Pool GunShot");
            m_pool_mechanics = Pool("Pool GunMech");
            m_pool_handling = Pool("Pool GunHand");
        }

        FVRPooledAudioSource Pool(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<AudioSource>();
            return go.AddComponent<FVRPooledAudioSource>();
        }

        public Transform GetMuzzle() { return MuzzlePos != null ? MuzzlePos : transform; }

        // The canister leaves the gun, free.
        public void EjectMag(bool PhysicalRelease)
        {
            FVRFireArmMagazine mag = Magazine;
            if (mag == null) return;
            Magazine = null;
            mag.FireArm = null;
            mag.transform.SetParent(null, true);
            if (mag.RootRigidbody != null) mag.RootRigidbody.isKinematic = false;
        }

        // Kicks the gun back along its muzzle; half as much when steadied.
        public void Recoil(bool twoHandStabilized, bool foregripStabilized, bool shoulderStabilized)
        {
            if (RootRigidbody == null || RecoilProfile == null) return;
            float kick = RecoilProfile.KickSpeed * (twoHandStabilized || foregripStabilized || shoulderStabilized ? 0.5f : 1f);
            RootRigidbody.velocity -= GetMuzzle().forward * kick;
        }

        public bool IsTwoHandStabilized() { return AltGrip != null && AltGrip.IsHeld; }
        public bool IsForegripStabilized() { return AltGrip != null && AltGrip.IsHeld; }
        public bool IsShoulderStabilized() { return false; }

        public void PlayAudioEvent(FirearmAudioEventType eType)
        {
            if (m_pool_mechanics != null && AudioClipSet != null) m_pool_mechanics.PlayClip(AudioClipSet.For(eType), GetMuzzle().position);
        }
    }

    public class FVRFireArmMagazine : FVRPhysicalObject
    {
        public int m_numRounds;
        public int m_capacity;
        public FVRFireArm FireArm;

        public void RemoveRound(int i) { if (m_numRounds > 0) m_numRounds--; }

        // The game's part of inserting a canister: seated in the gun, held still by it.
        public void Load(FVRFireArm gun)
        {
            gun.Magazine = this;
            FireArm = gun;
            transform.SetParent(gun.transform, false);
            if (RootRigidbody != null) RootRigidbody.isKinematic = true;
        }
    }
}
