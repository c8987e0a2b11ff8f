/*
 * A hand-held gun that shoots JakProjectiles from a canister magazine. UpdateInteraction records
 * the trigger value and its frame each frame the gun is held. FVRUpdate turns that value into pull
 * edges, winds the drum, sets m_pending by trigger mode, and calls Fire once the delay has passed.
 * Fire pays the ammo from the pump's chamber or the canister, spawns and launches the shot, then
 * calls Discharge, except in Charge mode, where it keeps the shot in m_charging. ApplyForm
 * overwrites the firing profile from a JakGunForm; Awake first keeps a copy of the original so
 * RestoreBaseForm can return to it.
 */
using FistVR;
using UnityEngine;

namespace Jak3Guns
{
    /// <summary>
    /// A firing profile that ApplyForm copies onto the matching JakGun fields. AmmoCost is raised
    /// to at least 1 there, and a null Recoil leaves the gun's current profile in place.
    /// </summary>
    [System.Serializable]
    public class JakGunForm
    {
        public string Name;
        [Tooltip("The rig pose (Jak's gun-idle-<mode>).")]
        public string Mode;
        public string FireClip;
        public JakTriggerMode Trigger;
        public float FireDelay;
        [Tooltip("Rounds a shot takes from the canister (Jak's ammo-required, scaled to the canister).")]
        public int AmmoCost = 1;
        [Tooltip("The drum spins while the trigger is held (the blue forms).")]
        public bool SpinDrum;
        public JakProjectile ShotPrefab;
        public GameObject MuzzleFlashPrefab;
        public AudioEvent AudEvent_Shot;
        public FVRFireArmRecoilProfile Recoil;
        [Tooltip("Jak's laser sight is on in this form.")]
        public bool Laser;
        public float FireRange;
    }

    // A Jak 3 gun: fires its form's shot from a canister, by tap, spin or charge,
    // and takes on an upgrade's form while the upgrade is seated.
    public class JakGun : FVRFireArm
    {
        public JakGunRig Rig;

        [Header("Upgrades")]
        [Tooltip("Where an upgrade mod seats (JakUpgradeInterface); it holds one at a time.")]
        public FVRFireArmAttachmentMount UpgradeMount;
        /// <summary>
        /// ApplyForm sets its FireRange and turns it on or off.
        /// </summary>
        public JakLaser Laser;

        [Header("Spin (blue forms)")]
        [Tooltip("The drum spins up while the trigger is held.")]
        public bool SpinDrum;
        [Tooltip("Turns about SpinAxis (its own space) as the barrel spins.")]
        public Transform SpinBone;
        [Tooltip("Looping whine; louder and higher with the spin (Jak's blue-gun-whine).")]
        public AudioSource Whine;

        [Header("Pump (red guns)")]
        [Tooltip("Worked by hand: each shot needs a pump back and forward, which chambers it from the canister.")]
        public JakPump Pump;

        [Header("Jak 3 gun")]
        public JakGunColor GunColor = JakGunColor.Yellow;
        [Tooltip("The rig pose for this form (Jak's gun-idle-<mode>).")]
        public string Mode = "yellow";
        [Tooltip("Clip played as each shot leaves: cut from Jak's fire animation. Empty for none.")]
        public string FireClip = "yellow-fire-slide";
        public JakTriggerMode Trigger = JakTriggerMode.Tap;
        [Tooltip("Seconds between shots (Jak fire-delay / 300).")]
        public float FireDelay = 0.32f;
        /// <summary>
        /// Worked example: with FireDelay 0.32 and QueueWindow 0.1, a tap pull counts only once
        /// more than 0.22 s have passed since the last shot. In Tap mode an earlier pull is lost.
        /// </summary>
        [Tooltip("A pull this long before the gun is ready queues the next shot (Jak: 30/300 s).")]
        public float QueueWindow = 0.1f;
        /// <summary>
        /// The pull and reset levels form a band: a trigger between 0.35 and 0.75 keeps whatever
        /// state it had.
        /// </summary>
        public float JakTriggerPull = 0.75f;
        public float JakTriggerReset = 0.35f;
        [Tooltip("Rounds a shot takes from the canister (Jak's ammo-required, scaled to the canister).")]
        public int AmmoCost = 1;

        [Header("Shot")]
        public JakProjectile ShotPrefab;
        public GameObject MuzzleFlashPrefab;
        [Tooltip("Spent casings, one per shot (Vulcan Fury).")]
        public ParticleSystem ShellEjector;

        public Vector3 SpinAxis = Vector3.up;
        [Tooltip("Degrees per second at full spin (Jak: 218453 units/s, 1200 degrees).")]
        public float SpinSpeed = 1200f;
        public float SpinUpTime = 1.5f;
        public float SpinDownTime = 2f;
        [Tooltip("Fire delay from standing to full spin (Jak: 120 to 30 /300 s).")]
        public float SpinDelaySlow = 0.4f;
        public float SpinDelayFast = 0.1f;
        public float WhineVolume = 0.5f;

        [Header("Audio")]
        public AudioEvent AudEvent_Shot;
        public AudioEvent AudEvent_DryFire;
        public AudioEvent AudEvent_Grab;

        [Tooltip("Metres per second, for bolts (Blaster: Jak's 819200 units/s = 200 m/s).")]
        public float ShotSpeed = 200f;

        /// <summary>
        /// A shot waiting for the fire delay. Tap mode sets it and leaves it set; Spin and Charge
        /// recompute it every frame.
        /// </summary>
        private bool m_pending;
        /// <summary>
        /// Starts large, so the first shot is never held back by the delay.
        /// </summary>
        private float m_sinceShot = 999f;
        private float m_trigger;
        /// <summary>
        /// Starts in the past, so the trigger reads as released until a hand has updated it.
        /// </summary>
        private int m_triggerFrame = -10;
        private bool m_triggerWasReset = true;
        private bool m_dryFired;
        private float m_spin;
        private float m_spinAngle;
        /// <summary>
        /// While this is set, Charge mode queues no further shots.
        /// </summary>
        private JakProjectile m_charging;
        /// <summary>
        /// The spin bone's rest rotation, which the spin angle is applied on top of.
        /// </summary>
        private Quaternion m_spinRest = Quaternion.identity;
        private bool m_chambered;
        private JakGunForm m_baseForm;

        public override void Awake()
        {
            base.Awake();
            // Must run before anything calls ApplyForm, or the saved base would be an upgrade's
            // profile.
            m_baseForm = CaptureForm();
            if (Rig != null) Rig.ApplyPose(Mode);
            if (SpinBone != null) m_spinRest = SpinBone.localRotation;

            // The upgrade slot holds one mod at a time.
            if (UpgradeMount != null) UpgradeMount.m_maxAttachments = 1;
        }

        private JakGunForm CaptureForm()
        {
            // The laser flag comes from whether the laser component is enabled at that moment.
            return new JakGunForm
            {
                Name = "base",
                Mode = Mode,
                FireClip = FireClip,
                Trigger = Trigger,
                FireDelay = FireDelay,
                AmmoCost = AmmoCost,
                SpinDrum = SpinDrum,
                ShotPrefab = ShotPrefab,
                MuzzleFlashPrefab = MuzzleFlashPrefab,
                AudEvent_Shot = AudEvent_Shot,
                Recoil = RecoilProfile,
                Laser = Laser != null && Laser.enabled,
                FireRange = Laser != null ? Laser.FireRange : 0f,
            };
        }

        // Swaps in an upgrade's profile: the shot, the rate, the pose, the feel.
        public void ApplyForm(JakGunForm form)
        {
            if (form == null) return;
            Mode = form.Mode;
            FireClip = form.FireClip;
            Trigger = form.Trigger;
            FireDelay = form.FireDelay;
            AmmoCost = Mathf.Max(1, form.AmmoCost);
            SpinDrum = form.SpinDrum;
            ShotPrefab = form.ShotPrefab;
            MuzzleFlashPrefab = form.MuzzleFlashPrefab;
            AudEvent_Shot = form.AudEvent_Shot;
            if (form.Recoil != null) RecoilProfile = form.Recoil;
            if (Laser != null)
            {
                Laser.FireRange = form.FireRange;
                Laser.enabled = form.Laser;
            }
            // The pose goes on after Mode is set. The spin rest is re-read after it because the
            // pose may have moved the spin bone.
            if (Rig != null) Rig.ApplyPose(Mode);
            if (SpinBone != null) m_spinRest = SpinBone.localRotation;

            m_pending = false; // a queued shot is the old profile's
            // The fire-selector sound marks the change of form.
            PlayAudioEvent(FirearmAudioEventType.FireSelector);
        }

        public void RestoreBaseForm() { ApplyForm(m_baseForm); }

        // The cost rounds out of the canister, and the Jak 3 display follows it.
        public bool TakeAmmo(int rounds)
        {
            // All or nothing: when the canister holds fewer rounds than asked for, none are
            // removed and the call returns false.
            if (Magazine == null || Magazine.m_numRounds < rounds) return false;
            for (int i = 0; i < rounds; i++) Magazine.RemoveRound(0);
            JakMagazine jm = Magazine as JakMagazine;
            if (jm != null) jm.Flash();
            return true;
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            // Read before the base call, so the grab sound plays only when the gun was not already
            // held.
            bool wasHeld = IsHeld;
            base.BeginInteraction(hand);
            if (!wasHeld) PlaySound(AudEvent_Grab, FVRPooledAudioType.GunHand);
        }

        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            m_trigger = hand.Input.TriggerFloat;
            // Records the frame of this reading, so FVRUpdate can tell a stale value once no hand
            // updates it.
            m_triggerFrame = Time.frameCount;

            // Touchpad down while holding (A/X in streamlined mode) drops the canister.
            if (Magazine != null && MagReleasePressed(hand))
            {
                EjectMag(false);
            }
        }

        private static bool MagReleasePressed(FVRViveHand hand)
        {
            if (hand.IsInStreamlinedMode) return hand.Input.AXButtonDown;
            Vector2 touch = hand.Input.TouchpadAxes;
            // A touchpad press at least 0.2 from centre within 45° of straight down. (0, −0.5) and
            // (0.5, −0.5) qualify; (0.6, −0.4), at about 56°, does not.
            return hand.Input.TouchpadDown && touch.magnitude > 0.2f &&
                Vector2.Angle(touch, Vector2.down) <= 45f;
        }

        private bool HasShot
        {
            // A pumped gun shoots from the chamber, which the pump filled from the
            // canister; a gun without one takes its round when it fires.
            get { return Pump != null ? m_chambered : Magazine != null && Magazine.m_numRounds >= AmmoCost; }
        }

        // The pump chambers one round from the canister and stays primed until the
        // next shot goes.
        public bool Chambered { get { return m_chambered; } }

        /// <summary>
        /// Empties the chamber without putting anything back in the canister, so the next
        /// PumpForward draws fresh rounds.
        /// </summary>
        public void PumpBack() { m_chambered = false; PlayAudioEvent(FirearmAudioEventType.HandleBack); }

        public void PumpForward()
        {
            // Fills only an empty chamber, and only if the canister can pay the full cost. The
            // handle sound plays either way.
            if (!m_chambered && TakeAmmo(AmmoCost)) m_chambered = true;
            PlayAudioEvent(FirearmAudioEventType.HandleForward);
        }

        // The trigger as it is now, for the pump: held, and not yet reset.
        public bool TriggerHeld { get { return !m_triggerWasReset && IsHeld && m_hand != null; } }

        public override void FVRUpdate()
        {
            base.FVRUpdate();
            // One frame of slack allows for update order. Beyond that, no hand has updated the
            // trigger, so it reads as released.
            if (Time.frameCount - m_triggerFrame > 1) m_trigger = 0f;

            float dt = Time.deltaTime;
            m_sinceShot += dt;

            // The pump is updated along with its gun.
            if (Pump != null) Pump.UpdatePump(dt);

            // The trigger re-arms once it is let back to JakTriggerReset, and
            // pulls past JakTriggerPull.
            bool pulled = false;
            // Letting go also re-arms the dry-fire click for the next pull.
            if (m_trigger <= JakTriggerReset) { m_triggerWasReset = true; m_dryFired = false; }
            if (m_trigger >= JakTriggerPull && m_triggerWasReset)
            {
                m_triggerWasReset = false;
                pulled = true;
            }

            bool held = TriggerHeld;

            float delay = FireDelay;
            // Also runs while m_spin is above zero after SpinDrum is turned off, so the drum still
            // winds down.
            if (SpinDrum || m_spin > 0f)
            {
                // The drum winds up while the trigger is held and winds down when it lets go.
                m_spin = Mathf.MoveTowards(m_spin, SpinDrum && held ? 1f : 0f,
                    dt / (SpinDrum && held ? SpinUpTime : SpinDownTime));
                UpdateSpin(dt);
            }
            if (Trigger == JakTriggerMode.Spin) delay = Mathf.Lerp(SpinDelaySlow, SpinDelayFast, m_spin);

            // The dry-fire click sounds once per pull, not every frame the trigger is held.
            if (pulled && !HasShot)
            {
                if (!m_dryFired) PlaySound(AudEvent_DryFire, FVRPooledAudioType.GunMech);
                m_dryFired = true;
            }

            bool inQueueWindow = m_sinceShot > delay - QueueWindow;
            switch (Trigger)
            {
                case JakTriggerMode.Tap:
                    // A pull inside the window queues the next shot; one pending at most.
                    if (pulled && HasShot) { if (inQueueWindow) m_pending = true; }
                    break;
                case JakTriggerMode.Spin:
                    // Spin and Charge modes fire only while the trigger stays held; releasing it
                    // drops the queued shot.
                    m_pending = held && HasShot && inQueueWindow;
                    break;
                case JakTriggerMode.Charge:
                    m_pending = held && HasShot && inQueueWindow && m_charging == null;
                    break;
            }

            // At most one shot per frame, so a delay shorter than a frame fires once per frame.
            if (m_pending && m_sinceShot >= delay && IsHeld && m_hand != null)
            {
                m_pending = false;
                Fire();
            }
            else if (m_pending && (!IsHeld || m_hand == null))
            {
                m_pending = false;
            }
        }

        private void UpdateSpin(float dt)
        {
            // Repeat keeps the accumulated angle within 0 to 360.
            m_spinAngle = Mathf.Repeat(m_spinAngle + m_spin * SpinSpeed * dt, 360f);
            if (SpinBone != null)
                SpinBone.localRotation = m_spinRest * Quaternion.AngleAxis(m_spinAngle, SpinAxis);

            if (Whine == null) return;

            // Volume reaches full at half spin; at m_spin 0.25 it is 0.5 × 0.5 = 0.25.
            float vol = WhineVolume * Mathf.Min(1f, m_spin * 2f);
            Whine.volume = vol;
            // Pitch runs from 2^−0.9, about 0.54, at rest to 2^0.5, about 1.41, at full spin.
            Whine.pitch = Mathf.Pow(2f, Mathf.Lerp(-0.9f, 0.5f, m_spin));
            if (vol > 0.001f && !Whine.isPlaying) Whine.Play();
            else if (vol <= 0.001f && Whine.isPlaying) Whine.Stop();
        }

        private void Fire()
        {
            // Checked again here because the ammo may have changed since the shot was queued.
            if (!HasShot) return;
            if (Pump != null) m_chambered = false; // the round is in the chamber
            else if (!TakeAmmo(AmmoCost)) return;

            // The delay restarts once the ammo is paid, whether or not there is a shot prefab.
            m_sinceShot = 0f;

            var muzzle = GetMuzzle();
            JakProjectile shot = null;
            if (ShotPrefab != null)
            {
                GameObject go = Instantiate(ShotPrefab.gameObject, muzzle.position, muzzle.rotation);
                shot = go.GetComponent<JakProjectile>();
                // Launch is called on the new copy, which reads the gun's rigidbody and the muzzle
                // from its arguments.
                shot.Launch(this, muzzle);
            }

            // In Charge mode this method does not call Discharge; Discharge is public for whatever
            // later ends the charge.
            if (Trigger == JakTriggerMode.Charge && shot != null)
            {
                // The charging shot is kept; the discharge comes later.
                m_charging = shot;
            }
            else Discharge();
        }

        // The flash, the slide, the casing, the recoil, the rumble and the shot sound.
        public void Discharge()
        {
            var muzzle = GetMuzzle();

            if (MuzzleFlashPrefab != null)
            {
                GameObject flash = Instantiate(MuzzleFlashPrefab, muzzle.position, muzzle.rotation);
                // Parented to the muzzle so the flash follows the gun as it moves.
                flash.transform.SetParent(muzzle, true);
            }

            // The slide plays once per shot.
            if (Rig != null && !string.IsNullOrEmpty(FireClip)) Rig.Play(FireClip);

            // One casing out per shot.
            if (ShellEjector != null) ShellEjector.Emit(1);

            // Recoil takes the two-hand, foregrip and shoulder stabilisation flags, read at the
            // moment of the shot.
            Recoil(IsTwoHandStabilized(), IsForegripStabilized(), IsShoulderStabilized());
            if (m_hand != null) m_hand.Buzz(m_hand.Buzzer.Buzz_GunShot);

            // The foregrip hand rumbles too.
            if (AltGrip != null && AltGrip.m_hand != null) AltGrip.m_hand.Buzz(AltGrip.m_hand.Buzzer.Buzz_GunShot);

            // The scene and its listeners hear the shot.
            GM.CurrentSceneSettings.OnShotFired(this);

            GM.CurrentPlayerBody.VisibleEvent(2f);
            PlaySound(AudEvent_Shot, FVRPooledAudioType.GunShot);
        }

        public void EndCharge(JakProjectile shot)
        {
            // Clears only when the shot passed in is the one being charged, so a call for an older
            // shot changes nothing.
            if (m_charging == shot) m_charging = null;
        }

        // Gun sounds go to the gun's own pools; anything else to the core sounds.
        public void PlaySound(AudioEvent ev, FVRPooledAudioType type)
        {
            // Events with no clips are ignored.
            if (ev == null || ev.Clips == null || ev.Clips.Count == 0) return;

            // Every sound, pooled or not, plays at the muzzle's position.
            Vector3 pos = GetMuzzle().position;
            switch (type)
            {
                case FVRPooledAudioType.GunShot:
                    // With no pool for the type, the sound is skipped.
                    if (m_pool_shot != null) m_pool_shot.PlayClip(ev, pos);
                    break;
                case FVRPooledAudioType.GunMech:
                    if (m_pool_mechanics != null) m_pool_mechanics.PlayClip(ev, pos);
                    break;
                case FVRPooledAudioType.GunHand:
                    if (m_pool_handling != null) m_pool_handling.PlayClip(ev, pos);
                    break;
                default:
                    // Types other than the three gun pools go through SM.PlayCoreSound.
                    SM.PlayCoreSound(type, ev, pos);
                    break;
            }
        }
    }
}
