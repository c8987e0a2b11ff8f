/*
 * Drives a held gun frame by frame in a shared scene and checks what each of its features does.
 * Each test sets simulated hand input, steps one frame, several frames or a span of seconds, and
 * then asserts on round counts, spawned shots, pooled audio, transforms and renderer state. Held
 * returns a gun already in a hand with a full canister. Extra parts such as a pump, mount, laser
 * or rig are built and wired in by hand before stepping. The canister starts at 30, so the round
 * count shows how many shots a sequence of pulls produced.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FistVR;
using Jak3Guns.Example;
using UnityEngine;
using Xunit;

namespace Jak3Guns.Tests
{
    /// <summary>
    /// Held, Step, Steps, Run, Event and Clip are inherited from Scene. Queries such as
    /// FindObjectsOfType&lt;JakRayShot&gt;().Single() count on only this test's objects being
    /// present.
    /// </summary>
    public class GunTests : Scene
    {
        /// <summary>
        /// Single throws unless exactly one pooled source has this name, so a missing or duplicated
        /// pool fails the test instead of reading the wrong source.
        /// </summary>
        static AudioSource Pool(string type)
        {
            return UnityEngine.Object.FindObjectsOfType<FVRPooledAudioSource>().Single(p => p.name == "Pool " + type).GetComponent<AudioSource>();
        }

        [Fact]
        public void TapFiresOneShotAPullAndQueuesOnlyAfterTheWindow()
        {
            FVRViveHand hand;
            // A full canister of 30 rounds at a cost of 2 is why one shot leaves 28.
            JakGun gun = Held<JakRayShot>(out hand);
            FVRFireArmMagazine mag = gun.Magazine;
            gun.AmmoCost = 2;
            // A full pull held for two frames fires, and the shot spawns exactly at the muzzle.
            hand.Input.TriggerFloat = 1f;
            Steps(2);
            JakRayShot shot = UnityEngine.Object.FindObjectsOfType<JakRayShot>().Single();
            Assert.True(shot.transform.position == gun.MuzzlePos.position);
            Assert.Equal(28, mag.m_numRounds);

            // Pulled again 0.08 s after the shot: dropped, not fired once the delay is up.
            hand.Input.TriggerFloat = 0f; Steps(5);
            hand.Input.TriggerFloat = 1f; Steps(5);
            // Forty released frames let the fire delay run out. The count staying at 28 shows the
            // early pull was dropped rather than kept and fired late.
            hand.Input.TriggerFloat = 0f; Steps(40);
            Assert.Equal(28, mag.m_numRounds);

            // Pulled 0.23 s after the next shot: queued, fired 0.32 s after it.
            hand.Input.TriggerFloat = 1f; Steps(2);
            Assert.Equal(26, mag.m_numRounds);
            // This pull comes about 20 frames after the last shot, inside the queue window.
            hand.Input.TriggerFloat = 0f; Steps(18);
            hand.Input.TriggerFloat = 1f; Steps(9);
            // Nothing has fired yet because the 0.32 s base FireDelay has not elapsed since the
            // shot.
            Assert.Equal(26, mag.m_numRounds);
            Steps(3);
            // The queued pull fires within three more frames while the trigger is still held.
            Assert.Equal(24, mag.m_numRounds);
            // A further second of holding fires nothing, because in tap mode each shot needs a
            // fresh pull.
            Run(1f);
            Assert.Equal(24, mag.m_numRounds);

            // A shot queued when the gun is let go is cleared.
            hand.Input.TriggerFloat = 0f; Steps(20);
            // This pull fires (24 to 22). The next one, 18 frames after release, lands in the
            // queue window.
            hand.Input.TriggerFloat = 1f; Steps(2);
            hand.Input.TriggerFloat = 0f; Steps(18);
            hand.Input.TriggerFloat = 1f; Steps(2);
            // The gun is released with that pull queued and regrabbed with the trigger up. The
            // count staying at 22 shows the queued pull never fires.
            hand.Release(); Step();
            hand.Input.TriggerFloat = 0f;
            hand.Grab(gun);
            Run(0.5f);
            Assert.Equal(22, mag.m_numRounds);
        }

        [Fact]
        public void DryFireClicksOncePerPullWithTooFewRounds()
        {
            FVRViveHand hand;
            JakGun gun = Held<JakRayShot>(out hand);
            // A 0.05 s dry-fire clip makes a fresh click easy to tell from an old one still
            // playing.
            gun.AudEvent_DryFire = Event(0.05f);
            gun.AmmoCost = 2;
            // One round against a cost of two, so every pull must click and spend nothing.
            gun.Magazine.m_numRounds = 1;
            AudioSource mech = Pool("GunMech");

            hand.Input.TriggerFloat = 1f; Steps(2);
            Assert.True(mech.isPlaying);
            Run(0.5f);
            Assert.False(mech.isPlaying);
            // Easing the trigger only to 0.5 does not rearm the pull, so the next full pull is
            // silent. Dropping to 0.3 does rearm it, so the reset threshold lies between 0.3 and
            // 0.5.
            hand.Input.TriggerFloat = 0.5f; Steps(3);
            hand.Input.TriggerFloat = 1f; Steps(3);
            Assert.False(mech.isPlaying);
            hand.Input.TriggerFloat = 0.3f; Steps(3);
            hand.Input.TriggerFloat = 1f; Steps(3);
            Assert.True(mech.isPlaying);
            // However many clicks, the round is never taken and no shot object spawns.
            Assert.Equal(1, gun.Magazine.m_numRounds);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<JakRayShot>());
        }

        [Fact]
        public void SpinFireWindsUpTheDrumAndShortensTheGap()
        {
            FVRViveHand hand;
            JakGun gun = Held<JakRayShot>(out hand);
            // Spin mode with a drum bone and a looping whine source; all three are read while the
            // trigger stays down.
            gun.Trigger = JakTriggerMode.Spin;
            gun.SpinDrum = true;
            gun.SpinBone = new GameObject("Drum").transform;
            gun.Whine = new GameObject("Whine").AddComponent<AudioSource>();
            gun.Whine.clip = Clip(1f);
            gun.Whine.loop = true;

            var shots = new List<float>();
            hand.Input.TriggerFloat = 1f;
            int rounds = gun.Magazine.m_numRounds;
            // Records the time of every frame in which the round count fell, over 270 frames of
            // continuous hold.
            for (int i = 0; i < 270; i++)
            {
                Step();
                if (gun.Magazine.m_numRounds < rounds) shots.Add(Time.time);
                rounds = gun.Magazine.m_numRounds;
            }
            // After Skip(1), index i of time t points at the earlier shot, so shots[i] is its
            // predecessor and each entry is the gap between consecutive shots.
            float[] gaps = shots.Skip(1).Select((t, i) => t - shots[i]).ToArray();
            // The first gap is slow (0.25 to 0.4 s) and the last is near the spun-up rate (0.09 to
            // 0.115 s). No gap exceeds the one before by more than 0.012 s, so the rate only winds
            // up, with slack for frame rounding.
            Assert.InRange(gaps[0], 0.25f, 0.4f);
            Assert.InRange(gaps.Last(), 0.09f, 0.115f);
            Assert.True(gaps.Zip(gaps.Skip(1), (a, b) => b <= a + 0.012f).All(x => x));
            // The drum bone has turned away from its rest orientation.
            Assert.False(gun.SpinBone.localRotation * Vector3.forward == Vector3.forward);
            Assert.True(gun.Whine.isPlaying);
            // At full spin the whine sits at volume 0.5 and pitch 2^0.5, about 1.414.
            Assert.Equal(0.5f, gun.Whine.volume, 3);
            Assert.Equal(Mathf.Pow(2f, 0.5f), gun.Whine.pitch, 3);

            // After letting go, the whine fades: still audible but below 0.45 after 1.2 s, and
            // stopped within another second. No rounds are spent while it spins down.
            hand.Input.TriggerFloat = 0f;
            Run(1.2f);
            Assert.InRange(gun.Whine.volume, 0.01f, 0.45f);
            Run(1f);
            Assert.False(gun.Whine.isPlaying);
            Assert.Equal(rounds, gun.Magazine.m_numRounds);
        }
    
        [Fact]
        public void ChargeHoldsTheShotUntilReleaseThenDischargesAndRearms()
        {
            FVRViveHand hand;
            JakGun gun = Held<JakDarkShot>(out hand);
            // The recoil profile and shot sound let the release step show kick and audio.
            // ShotFired counts how many times the gun reports a discharge.
            gun.RecoilProfile = new FVRFireArmRecoilProfile();
            gun.AudEvent_Shot = Event(0.5f);
            int fired = 0;
            GM.CurrentSceneSettings.ShotFired += g => fired++;

            // Holding for a second spawns one charging shot and takes its round up front. It still
            // reports no discharge and plays no shot sound.
            hand.Input.TriggerFloat = 1f;
            Run(1f);
            JakDarkShot first = UnityEngine.Object.FindObjectsOfType<JakDarkShot>().Single();
            Assert.Equal(29, gun.Magazine.m_numRounds);
            Assert.Equal(0, fired);
            Assert.False(Pool("GunShot").isPlaying);

            // Release discharges within three frames. That gives one ShotFired, the body kicked
            // back along -z, the shot sound, and one gunshot buzz on the holding hand.
            hand.Input.TriggerFloat = 0f; Steps(3);
            Assert.Equal(1, fired);
            Assert.True(gun.RootRigidbody.velocity.z < 0f);
            Assert.True(Pool("GunShot").isPlaying);
            Assert.Equal(1, hand.Buzzes(hand.Buzzer.Buzz_GunShot));

            // A new pull starts a second charge and takes another round.
            hand.Input.TriggerFloat = 1f; Steps(3);
            Assert.Equal(28, gun.Magazine.m_numRounds);
            // The first shot's EndCharge is old news; the charging one's releases the gun.
            gun.EndCharge(first);
            // With the trigger still held for half a second, no round is spent.
            Run(0.5f);
            Assert.Equal(28, gun.Magazine.m_numRounds);
            // Once the charging shot ends, the still-held trigger fires again within two frames.
            gun.EndCharge(UnityEngine.Object.FindObjectsOfType<JakDarkShot>().Single(s => s != first));
            Steps(2);
            Assert.Equal(27, gun.Magazine.m_numRounds);
        }

        [Fact]
        public void TouchpadDownOrAXDropsTheCanister()
        {
            FVRViveHand hand;
            JakGun gun = Held<JakRayShot>(out hand);
            FVRFireArmMagazine mag = gun.Magazine;
            // With the pad pressed, a push right and a shallow push down (y -0.15) leave the
            // canister in. A push at y -0.6 drops it even with some x, and the canister is
            // unparented from the gun.
            hand.Input.TouchpadDown = true;
            hand.Input.TouchpadAxes = new Vector2(1f, 0f); Step();
            hand.Input.TouchpadAxes = new Vector2(0f, -0.15f); Step();
            Assert.Same(mag, gun.Magazine);
            hand.Input.TouchpadAxes = new Vector2(0.5f, -0.6f); Step();
            Assert.Null(gun.Magazine);
            Assert.Null(mag.transform.parent);

            // After reloading and switching to streamlined controls, the AX button drops the
            // canister instead.
            mag.Load(gun);
            hand.IsInStreamlinedMode = true;
            Step();
            Assert.Same(mag, gun.Magazine);
            hand.Input.AXButtonDown = true; Step();
            Assert.Null(gun.Magazine);
        }

        [Fact]
        public void GrabbingTheHandlePullsTheCanisterIntoTheHand()
        {
            FVRViveHand hand;
            JakGun gun = Held<JakRayShot>(out hand);
            FVRFireArmMagazine mag = gun.Magazine;
            // The handle is wired only to the gun. Grabbing it puts the gun's canister in the
            // grabbing hand instead of the handle.
            var handle = new GameObject("MagGrab").AddComponent<JakMagGrab>();
            handle.Gun = gun;
            FVRViveHand other = Range.Hand();

            other.Grab(handle);
            // The other hand now holds the magazine, the gun is left empty, and the handle itself
            // is never held.
            Assert.Same(mag, other.CurrentInteractable);
            Assert.True(mag.IsHeld);
            Assert.Null(gun.Magazine);
            Assert.False(handle.IsHeld);

            // With no canister left, grabbing the handle again gives the hand nothing.
            FVRViveHand third = Range.Hand();
            third.Grab(handle);
            Assert.Null(third.CurrentInteractable);
        }

        [Fact]
        public void GrabSoundPlaysOnPickUpOnly()
        {
            // The gun is built without Held so that the first grab is a real pick-up of a free
            // gun.
            JakGun gun = Range.Gun(Range.Shot(typeof(JakRayShot)));
            gun.AudEvent_Grab = Event(0.05f);
            AudioSource handling = Pool("GunHand");
            FVRViveHand hand = Range.Hand();
            hand.Grab(gun);
            Assert.True(handling.isPlaying);
            // After 0.2 s the 0.05 s clip has ended. A second hand taking the already-held gun
            // does not restart it.
            Run(0.2f);
            Range.Hand().Grab(gun);
            Assert.False(handling.isPlaying);
        }

        [Fact]
        public void CanisterGlowFollowsFillFlashesAndFlickersWhenEmpty()
        {
            FVRViveHand hand;
            JakGun gun = Held<JakRayShot>(out hand);
            var mag = (JakMagazine)gun.Magazine;
            mag.GlowLight = new GameObject("Glow").AddComponent<Light>();
            var renderer = new GameObject("Cell").AddComponent<LineRenderer>();
            mag.GlowRenderers = new Renderer[] { renderer };
            // A full canister glows at fill 1, and the light's intensity is 0.6 times the glow
            // value.
            Step();
            Assert.Equal(0.6f, mag.GlowLight.intensity, 4);

            hand.Input.TriggerFloat = 1f; Steps(2);
            // The expected glow after the shot is the fill term Lerp(0.03, 1, 29/30) ≈ 0.968 plus
            // a flash of 1.2 reduced by 6/Fps. At 90 frames a second that is 0.968 + 1.12 ≈ 2.09.
            float glow = Mathf.Lerp(0.03f, 1f, 29f / 30f) + (1f - 6f / Range.Fps) * 1.2f;
            Assert.Equal(0.6f * glow, mag.GlowLight.intensity, 3);
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            // The emissive colour's red channel carries the same glow value that scales the light.
            Assert.Equal(glow, block.GetColor("_EmissionColor").r, 3);
            Run(0.5f);
            // Half a second later the flash is gone and only the fill term is left.
            Assert.Equal(0.6f * Mathf.Lerp(0.03f, 1f, 29f / 30f), mag.GlowLight.intensity, 4);

            // Empty, intensity is measured against 0.6 × 0.03, the bottom of the fill range. Over
            // 90 frames it must stay between half and all of that and vary by more than 0.1 of it,
            // and the light ends disabled.
            mag.m_numRounds = 0;
            var seen = new List<float>();
            for (int i = 0; i < 90; i++) { Step(); seen.Add(mag.GlowLight.intensity / (0.6f * 0.03f)); }
            Assert.All(seen, k => Assert.InRange(k, 0.5f, 1f));
            Assert.True(seen.Max() - seen.Min() > 0.1f);
            Assert.False(mag.GlowLight.enabled);
        }
    
        [Fact]
        public void PumpEmptiesOnTheBackStrokeAndChambersOnTheForwardOne()
        {
            FVRViveHand hand;
            JakGun gun = Held<JakRayShot>(out hand);
            // The grip is a child of the gun, so its local z is the stroke position. RearZ -0.15
            // sets how far back a full stroke goes.
            var grip = new GameObject("Pump");
            grip.transform.SetParent(gun.transform, false);
            JakPump pump = grip.AddComponent<JakPump>();
            pump.Gun = gun;
            pump.PrimaryObject = gun;
            pump.RearZ = -0.15f;
            gun.Pump = pump;
            FVRViveHand left = Range.Hand();
            Vector3 front = grip.transform.position;
            // The left hand starts on the grip's rest position, so strokes are measured from
            // there.
            left.Input.Pos = front;
            left.Grab(pump);
            // One stroke is back by the given distance for ten frames, then forward to rest for
            // ten.
            System.Action<float> stroke = back =>
            {
                left.Input.Pos = front + new Vector3(0f, 0f, -back); Steps(10);
                left.Input.Pos = front; Steps(10);
            };

            // Nothing is chambered yet, so a pull fires nothing.
            hand.Input.TriggerFloat = 1f; Steps(2);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<JakRayShot>());
            hand.Input.TriggerFloat = 0f;
            // A 0.07 m stroke falls short of RearZ and chambers nothing. A full 0.15 m stroke
            // chambers a round and takes it from the canister at once.
            stroke(0.07f);
            Assert.False(gun.Chambered);
            stroke(0.15f);
            Assert.True(gun.Chambered);
            Assert.Equal(29, gun.Magazine.m_numRounds);
            // While a round sits chambered, pulling the hand back leaves the grip at rest.
            left.Input.Pos = front + new Vector3(0f, 0f, -0.15f); Steps(10);
            Assert.Equal(0f, grip.transform.localPosition.z);

            // The shot uses the chambered round, so the canister stays at 29.
            hand.Input.TriggerFloat = 1f; Steps(2);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<JakRayShot>());
            Assert.False(gun.Chambered);
            Assert.Equal(29, gun.Magazine.m_numRounds);
            // All or nothing: one round is too few for a cost of two.
            gun.AmmoCost = 2;
            gun.Magazine.m_numRounds = 1;
            stroke(0.15f);
            Assert.False(gun.Chambered);
            Assert.Equal(1, gun.Magazine.m_numRounds);
        }

        /// <summary>
        /// Builds a loose upgrade at (0, 2, 1) with its sensor and interface on the same object.
        /// The interface and the upgrade point at each other, and the interface carries the form to
        /// apply.
        /// </summary>
        static JakUpgrade Upgrade(JakGunForm form)
        {
            var go = new GameObject("Upgrade");
            go.transform.position = new Vector3(0f, 2f, 1f);
            JakUpgrade mod = go.AddComponent<JakUpgrade>();
            mod.Sensor = go.AddComponent<FVRFireArmAttachmentSensor>();
            var face = go.AddComponent<JakUpgradeInterface>();
            face.Form = form;
            face.Attachment = mod;
            mod.AttachmentInterface = face;
            return mod;
        }

        /// <summary>
        /// Adds a point on the parent's local z axis; the mount's front and rear points are placed
        /// 0.1 m apart this way.
        /// </summary>
        static Transform Child(Transform parent, float z)
        {
            Transform t = new GameObject("Point").transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(0f, 0f, z);
            return t;
        }

        // Held 0.14 m off the seat for two frames, then let go.
        static void Offer(JakUpgrade mod, Vector3 seat, bool letGo = true)
        {
            // The hand starts at the upgrade so the grab takes it without an offset. Moving the
            // hand then carries it toward the seat.
            FVRViveHand h = Range.Hand();
            h.Input.Pos = mod.transform.position;
            h.Grab(mod);
            h.Input.Pos = seat + new Vector3(0.1f, 0.1f, 0f);
            Steps(2);
            // Leaving it held lets the caller check the snap before release.
            if (letGo) h.Release();
        }

        [Fact]
        public void UpgradeSnapsOverTheMountSeatsWithItsFormAndComesOffToTheBaseForm()
        {
            FVRViveHand hand;
            JakGun gun = Held<JakRayShot>(out hand);
            // The base shot is kept so that removing the upgrade can be checked against it.
            JakProjectile baseShot = gun.ShotPrefab;
            // The mount sits 0.1 m above the gun's origin, has its Parent set to the gun, and
            // becomes the gun's upgrade mount. Seat is its world position.
            var mount = new GameObject("Mount").AddComponent<FVRFireArmAttachmentMount>();
            mount.transform.SetParent(gun.transform, false);
            mount.transform.localPosition = new Vector3(0f, 0.1f, 0f);
            mount.Parent = gun;
            mount.Point_Front = Child(mount.transform, 0.05f);
            mount.Point_Rear = Child(mount.transform, -0.05f);
            gun.UpgradeMount = mount;
            Vector3 seat = mount.transform.position;

            // This form changes trigger mode, delay, cost, shot and recoil, so each field's
            // transfer to the gun can be asserted.
            var form = new JakGunForm { Trigger = JakTriggerMode.Spin, FireDelay = 0.1f, AmmoCost = 2,
                ShotPrefab = Range.Shot(typeof(JakShot)), Recoil = new FVRFireArmRecoilProfile() };
            JakUpgrade mod = Upgrade(form);
            Offer(mod, seat, false);
            // Still held 0.14 m away, the upgrade has snapped exactly onto the seat.
            Assert.True(mod.transform.position == seat);
            mod.m_hand.Release();
            Assert.Same(mount, mod.curMount);
            Assert.Equal(JakTriggerMode.Spin, gun.Trigger);
            Assert.Equal(0.1f, gun.FireDelay);
            Assert.Equal(2, gun.AmmoCost);
            Assert.Same(form.ShotPrefab, gun.ShotPrefab);
            Assert.Same(form.Recoil, gun.RecoilProfile);

            // An empty form offered to the occupied mount does not attach and leaves the gun in
            // spin mode.
            JakUpgrade second = Upgrade(new JakGunForm());
            Offer(second, seat);
            Assert.Null(second.curMount);
            Assert.Equal(JakTriggerMode.Spin, gun.Trigger);

            // Taking the attached upgrade off restores the base form: tap mode, 0.32 s delay, cost
            // 1 and the original shot prefab.
            Range.Hand().Grab(mod);
            Assert.Null(mod.curMount);
            Assert.Equal(JakTriggerMode.Tap, gun.Trigger);
            Assert.Equal(0.32f, gun.FireDelay);
            Assert.Equal(1, gun.AmmoCost);
            Assert.Same(baseShot, gun.ShotPrefab);
        }

        [Fact]
        public void LaserDotLocksOnALivingEnemyInRangeAndGoesOffWhenNotHeld()
        {
            FVRViveHand hand;
            JakGun gun = Held<JakRayShot>(out hand);
            // The enemy stands 6 m down range at muzzle height. The tip, 0.3 m short of it at z
            // 5.7, is where the beam is expected to stop.
            Sosig sosig = Range.Enemy(new Vector3(0f, 1.23f, 6f));
            var go = new GameObject("Laser");
            go.transform.SetParent(gun.transform, false);
            JakLaser laser = go.AddComponent<JakLaser>();
            laser.Gun = gun;
            laser.Emitter = go.transform;
            laser.HitMask = ~0;
            laser.Beam = go.AddComponent<LineRenderer>();
            laser.Sprites = go.AddComponent<ParticleSystem>();
            gun.Laser = laser;
            // Two particles hold the dot sprites. Dot size scales with the eye's distance to the
            // tip by 0.012.
            var dots = new ParticleSystem.Particle[2];
            Vector3 tip = new Vector3(0f, 1.23f, 5.7f), eye = Player.Head.position;
            float size = Vector3.Distance(eye, tip) * 0.012f;

            Step();
            Assert.True(laser.Beam.enabled);
            Assert.True(laser.Beam.GetPosition(0) == go.transform.position);
            Assert.True(laser.Beam.GetPosition(1) == tip);
            Assert.Equal(2, laser.Sprites.GetParticles(dots));
            // The dot is pulled 0.02 m from the hit point toward the eye. On a living enemy it is
            // 2.2 times the plain size and uses LockColor.
            Assert.True(dots[0].position == tip + (eye - tip).normalized * 0.02f);
            Assert.Equal(size * 2.2f, dots[0].startSize, 4);
            Assert.Equal((Color32)laser.LockColor, dots[0].startColor);

            // Once dead, the same target shows the plain dot size in DotColor.
            sosig.BodyState = Sosig.SosigBodyState.Dead;
            Step();
            laser.Sprites.GetParticles(dots);
            Assert.Equal(size, dots[0].startSize, 4);
            Assert.Equal((Color32)laser.DotColor, dots[0].startColor);

            // Out of the hand, the beam and dots are cleared. Back in hand, a form with Laser
            // false keeps them off.
            hand.Release(); Step();
            Assert.False(laser.Beam.enabled);
            Assert.Equal(0, laser.Sprites.particleCount);
            hand.Grab(gun); Step();
            gun.ApplyForm(new JakGunForm { Laser = false }); Step();
            Assert.False(laser.Beam.enabled);
            Assert.Equal(0, laser.Sprites.particleCount);
        }

        /// <summary>
        /// A one-bone pose that sets only the bone's local z.
        /// </summary>
        static JakGunPose Pose(string name, float z)
        {
            return new JakGunPose { Name = name, Bones = new[] { new JakBonePose { Pos = new Vector3(0f, 0f, z) } } };
        }

        [Fact]
        public void RigLaysTheHoldPlaysTheFireClipAndSwitchesPoses()
        {
            FVRViveHand hand;
            // The first gun is a template: released, given a slide bone, two poses and one fire
            // clip, then instantiated.
            JakGun built = Held<JakRayShot>(out hand);
            hand.Release();
            Transform slide = new GameObject("Slide").transform;
            slide.SetParent(built.transform, false);
            JakGunRig rig = built.gameObject.AddComponent<JakGunRig>();
            rig.Bones = new[] { slide };
            rig.Poses = new[] { Pose("yellow", 0.1f), Pose("blue", 0.2f) };
            var keys = new[] { Quaternion.identity, Quaternion.identity, Quaternion.identity };
            // The clip moves the slide 0.05 m back at 0.1 s and returns it by 0.2 s, with identity
            // rotations and unit scale on every key.
            rig.Clips = new[] { new JakGunClip { Name = "yellow-fire-slide", Times = new[] { 0f, 0.1f, 0.2f }, Tracks = new[] {
                new JakClipTrack { Bone = 0, Pos = new[] { Vector3.zero, new Vector3(0f, 0f, -0.05f), Vector3.zero },
                    Rot = keys, Scale = new[] { Vector3.one, Vector3.one, Vector3.one } } } } };
            built.Rig = rig;
            // A gun whose prefab holds the rig: its Awake lays down the hold.
            JakGun gun = UnityEngine.Object.Instantiate(built);
            UnityEngine.Object.Destroy(built.gameObject);
            Transform bone = gun.Rig.Bones[0];
            // The copy's bone already sits at the yellow pose's 0.1.
            Assert.Equal(0.1f, bone.localPosition.z, 4);

            hand.Grab(gun);
            hand.Input.TriggerFloat = 1f; Steps(7);
            // Seven frames into holding, the slide is partway into the clip's backward move,
            // between 0.055 and 0.08. By 0.3 s the clip is over and the pose value returns.
            Assert.InRange(bone.localPosition.z, 0.055f, 0.08f);
            Run(0.3f);
            Assert.Equal(0.1f, bone.localPosition.z, 4);

            // Applying a form with a known mode moves the bone to that pose at once.
            gun.ApplyForm(new JakGunForm { Mode = "blue" });
            Assert.Equal(0.2f, bone.localPosition.z, 4);
            // Console.Error is swapped for a StringWriter to catch the warning and restored in
            // finally. That way a throw from ApplyForm cannot leave the process writing into it.
            var warnings = new StringWriter();
            TextWriter stderr = System.Console.Error;
            System.Console.SetError(warnings);
            try { gun.ApplyForm(new JakGunForm { Mode = "red" }); }
            finally { System.Console.SetError(stderr); }
            // An unknown mode warns and leaves the current pose in place.
            Assert.Contains("no gun pose 'red'", warnings.ToString());
            Assert.Equal(0.2f, bone.localPosition.z, 4);
        }
    }
}
