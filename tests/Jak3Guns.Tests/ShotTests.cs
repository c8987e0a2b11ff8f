/*
 * Fires each projectile type from a held gun in a shared scene and checks damage, motion, lifetime
 * and visuals frame by frame, with enemies and walls placed along +z. Damage is read as mustard
 * lost from 10000, so one full hit reads 840 and other values are multiples or fractions of it.
 * Fire builds the gun and pulls, and LetGo followed by Pull fires again from the same gun. Several
 * tests change the prefab or the scene between shots to try a second case. Motion is checked at 90
 * frames a second: per-frame displacement times 90 gives m/s, and a second difference times 8100
 * gives m/s².
 */
using System.Collections.Generic;
using System.Linq;
using FistVR;
using Jak3Guns.Example;
using UnityEngine;
using Xunit;

namespace Jak3Guns.Tests
{
    // Each shot fired from a held gun, as the game does.
    public class ShotTests : Scene
    {
        /// <summary>
        /// Set by Fire and used by Pull and LetGo. xUnit makes a new instance for every test, so
        /// these never carry over.
        /// </summary>
        FVRViveHand hand;
        JakGun gun;

        static T Prefab<T>() where T : JakProjectile { return (T)Range.Shot(typeof(T)); }
        static Sosig Enemy(float x, float z, float y = 1.2f) { return Range.Enemy(new Vector3(x, y, z)); }
        /// <summary>
        /// Assumes an enemy starts at 10000; tests that raise Mustard to 20000 read Mustard
        /// directly instead.
        /// </summary>
        static float Lost(Sosig s) { return 10000f - s.Mustard; }
        /// <summary>
        /// Returns null when none remain, which is how the tests check that a shot has removed
        /// itself.
        /// </summary>
        static T Newest<T>() where T : Object { return Object.FindObjectsOfType<T>().LastOrDefault(); }
        /// <summary>
        /// The Rigidbody on the sosig's first link, used to read the push a blast or wave gives.
        /// </summary>
        static Rigidbody BodyOf(Sosig s) { return s.Links[0].R; }

        /// <summary>
        /// Spawned copies take Unity's "(Clone)" suffix, which is how the impact effect is found
        /// later.
        /// </summary>
        static GameObject PrefabObject(string n) { var o = new GameObject(n); Frames.Prefab(o); return o; }

        // A part of the player's body at (0, 1.2, z), on the line of fire.
        void Body(float z)
        {
            // Parented under the player; tests put it in the line of fire, and shots still reach
            // targets beyond it.
            var b = new GameObject("Body");
            b.transform.SetParent(Player.transform, false);
            b.transform.position = new Vector3(0, 1.2f, z);
            b.AddComponent<SphereCollider>();
        }

        /// <summary>
        /// Axis-aligned unless the caller rotates it, and size is the full extent. A box at z 4
        /// with depth 0.2 therefore has its near face at z 3.9.
        /// </summary>
        static GameObject Box(float x, float y, float z, float sx, float sy, float sz)
        {
            var b = new GameObject("Wall");
            b.transform.position = new Vector3(x, y, z);
            b.AddComponent<BoxCollider>().size = new Vector3(sx, sy, sz);
            return b;
        }

        // Builds the gun for the prefab, grabs it and pulls: the shot leaves on the second frame.
        void Fire(JakProjectile p)
        {
            // Held builds a gun for the prefab, and the hand is kept in the field.
            gun = Held(p, out hand);
            Pull();
        }

        void Pull() { hand.Input.TriggerFloat = 1f; Step(); Step(); }
        // The gun reads the let-go trigger a frame later; a charge shot sees it a frame after that.
        void LetGo() { hand.Input.TriggerFloat = 0f; Step(); Step(); }

        [Fact]
        public void BoltFliesAtShotSpeedAndSplitsOnAWearable()
        {
            // a stands at z 10 with a wearable 0.3 m in front of its first link; b stands behind
            // it at z 14.
            Sosig a = Enemy(0, 10), b = Enemy(0, 14);
            var w = new GameObject("W");
            w.transform.SetParent(a.Links[0].transform, false);
            w.transform.localPosition = new Vector3(0, 0, -0.3f);
            w.AddComponent<SphereCollider>().radius = 0.2f;
            var sw = w.AddComponent<SosigWearable>();
            sw.L = a.Links[0];
            Fire(Prefab<JakShot>());
            var bolt = Newest<JakShot>();
            float z = bolt.transform.position.z;
            Step();
            // One frame moves the bolt ShotSpeed / Fps along z.
            Assert.Equal(gun.ShotSpeed / Range.Fps, bolt.transform.position.z - z, 3);
            Run(0.1f);
            Assert.True(bolt == null);
            // The hit is split between sosig and wearable: 504 + 336 = 840, a 60/40 share of one
            // full hit. The bolt stops there, so b takes nothing.
            Assert.Equal(504f, Lost(a), 1);
            Assert.Equal(336f, sw.DamageTaken, 1);
            Assert.Equal(0f, Lost(b));
        }

        [Fact]
        public void BoltGlancesOffAWallThenLeapsToTheNearestInRange()
        {
            var p = Prefab<JakShot>();
            p.WallBounces = 1;
            p.ActorDeflects = 2;
            p.DeflectRange = 4f;
            // The wall at z 5 is turned 45° about y, so its face normal is (0.707, 0, 0.707). A
            // bolt flying +z reflects to -x, toward the row of enemies at x -3.
            Box(0, 1.2f, 5, 4, 4, 0.2f).transform.rotation = Quaternion.Euler(0, 45, 0);
            Sosig a = Enemy(-3, 4.8f), b = Enemy(-3, 7), c = Enemy(-3, 1.5f);
            Fire(p);
            Run(0.5f);
            // a at z 4.8 takes the full 840. The nearest enemy within 4 m is b, 2.2 m away, which
            // takes half. c is 5.5 m from b and out of range, so the second deflect finds nothing.
            Assert.Equal(new[] { 840f, 420f, 0f }, new[] { Lost(a), Lost(b), Lost(c) });
        }

        [Fact]
        public void BoltFizzlesOnAMissAndStrikesOneItStartsIn()
        {
            var p = Prefab<JakShot>();
            p.ImpactPrefab = PrefabObject("Fx");
            Fire(p);
            // A bolt that hits nothing lasts about three seconds: present at 2.95 s and gone by
            // 3.05 s.
            Run(2.95f);
            Assert.NotNull(Newest<JakShot>());
            Run(0.1f);
            Assert.Null(Newest<JakShot>());
            // This enemy at z 0.4 encloses the muzzle, so the next bolt spawns inside it and must
            // still hit on its first frames.
            Sosig a = Enemy(0, 0.4f);
            LetGo();
            Pull();
            Step();
            Assert.Equal(840f, Lost(a));
            var fx = Object.FindObjectsOfType<GameObject>().Single(o => o.name == "Fx(Clone)");
            // The impact effect spawns 0.02 m behind the muzzle along z.
            Assert.True(fx.transform.position == gun.MuzzlePos.position - new Vector3(0, 0, 0.02f));
        }

        [Fact]
        public void RayHitsAtOnceDrawsAFadingTracerAndGoes()
        {
            var p = Prefab<JakRayShot>();
            p.Tracer = p.gameObject.AddComponent<LineRenderer>();
            Fire(p);
            var t = Newest<JakRayShot>().Tracer;
            Vector3 m = gun.MuzzlePos.position;
            // With nothing to hit, the tracer runs the full 80 m.
            Assert.Equal(80f, Vector3.Distance(t.GetPosition(1), m), 2);
            Sosig a = Enemy(0, 6);
            Run(0.3f);
            LetGo();
            Pull();
            // The ray damages in the same pull, and its tracer ends 0.3 m from the enemy's link
            // position.
            Assert.Equal(840f, Lost(a));
            t = Newest<JakRayShot>().Tracer;
            Assert.True(t.GetPosition(0) == m);
            Assert.Equal(0.3f, Vector3.Distance(t.GetPosition(1), a.Links[0].transform.position), 2);
            // The tracer's alpha fades to between 0.001 and 0.02 by 1.2 s, and the shot removes
            // itself within another 0.06 s.
            Run(1.2f);
            Assert.NotNull(Newest<JakRayShot>());
            Assert.InRange(t.startColor.a, 0.001f, 0.02f);
            Run(0.06f);
            Assert.Null(Newest<JakRayShot>());
            // A sosig the ray starts in is hit where it starts.
            Sosig b = Enemy(0, 0.4f);
            LetGo();
            Pull();
            Assert.Equal(840f, Lost(b));
            // When the ray starts inside b, the tracer's far end is the muzzle itself.
            Assert.True(Newest<JakRayShot>().Tracer.GetPosition(1) == m);
        }

        [Fact]
        public void ScatterHitsEachInTheFanOnceByDistance()
        {
            // a is 2 m away, b off to the side at about 9.8 m, and c at about 16.2 m.
            Sosig a = Enemy(0, 2), b = Enemy(4, 9), c = Enemy(-6, 15);
            var p = Prefab<JakScatterShot>();
            p.Tracers = new[] { p.gameObject.AddComponent<LineRenderer>() };
            var cone = new GameObject("Cone");
            cone.transform.SetParent(p.transform, false);
            p.Cone = cone.AddComponent<MeshFilter>();
            // The cone mesh gets 24 vertices, giving the shot vertices to colour from ConeColors.
            p.Cone.sharedMesh = new Mesh { vertices = new Vector3[24] };
            p.ConeColors = new[] { Color.white, Color.white, Color.white, Color.white };
            Fire(p);
            // Damage falls with distance: a, the nearest, takes 1260 (1.5 full hits), b takes 840,
            // and c gets nothing.
            Assert.Equal(new[] { 1260f, 840f, 0f }, new[] { Lost(a), Lost(b), Lost(c) });
            var s = Newest<JakScatterShot>();
            var t = s.Tracers[0];
            Assert.Equal(0.3f, Vector3.Distance(t.GetPosition(1), b.Links[0].transform.position), 2);
            Assert.True(s.Cone.gameObject.activeSelf);
            Assert.Equal(Color.white, s.Cone.sharedMesh.colors[0]);
            // The cone shows for under 0.1 s. The tracer is fading by then and disabled by 0.2 s.
            Run(0.1f);
            Assert.False(s.Cone.gameObject.activeSelf);
            Assert.True(t.enabled && t.startColor.a < 0.25f);
            Run(0.1f);
            Assert.False(t.enabled);
        }

        [Fact]
        public void NeedlesSpreadOverThoseInSightAndRetarget()
        {
            Sosig a = Enemy(-2, 8), b = Enemy(2, 10), c = Enemy(0, 13), d = Enemy(-4, 7);
            // This wall at x -2, z 3.6 cuts the line from the gun to d at (-4, 7), which crosses z
            // 3.6 near x -2.06. It does not cut the line to a.
            Box(-2, 1.2f, 3.6f, 1, 2, 0.2f);
            Body(2);
            Fire(Prefab<JakNeedle>());
            // Three needles spawn, one for each enemy in sight.
            Assert.Equal(3, Object.FindObjectsOfType<JakNeedle>().Length);
            Run(0.5f);
            // Each needle hits once for 420, half a full hit; hidden d takes nothing.
            Assert.Equal(new[] { 420f, 420f, 420f, 0f }, new[] { Lost(a), Lost(b), Lost(c), Lost(d) });
            LetGo();
            Pull();
            // a dies after the second volley is out, so its needle turns to the living: b gains
            // 840 and c 420.
            a.BodyState = Sosig.SosigBodyState.Dead;
            Run(0.5f);
            Assert.Equal(new[] { 420f, 1260f, 840f }, new[] { Lost(a), Lost(b), Lost(c) });
        }

        [Fact]
        public void SaucerHoversAndFiresAtTheLivingInRangeInTurn()
        {
            Sosig a = Enemy(3, 17), b = Enemy(-4, 12), u = Enemy(2, 10), far = Enemy(0, 55);
            // u is kept unconscious for a long time and must never be targeted.
            u.m_isUnconscious = true;
            u.m_unconsciousTime = 99f;
            Fire(Prefab<JakSaucer>());
            var s = Newest<JakSaucer>();
            Run(0.8f);
            // By 0.8 s the saucer is 13.5 to 15 m out.
            Assert.InRange(s.transform.position.z, 13.5f, 15f);
            Run(0.05f);
            // It fires at a first, then 0.12 s later at b, one target per shot in turn.
            Assert.Equal(new[] { 420f, 0f }, new[] { Lost(a), Lost(b) });
            Run(0.12f);
            Assert.Equal(new[] { 420f, 420f }, new[] { Lost(a), Lost(b) });
            Run(2f);
            // It hovers at 5 m.
            Assert.Equal(5f, s.transform.position.y, 2);
            Run(1.8f);
            Assert.NotNull(Newest<JakSaucer>());
            Run(0.1f);
            Assert.Null(Newest<JakSaucer>());
            // About four seconds of firing at one shot per 0.12 s gives 33 hits of 420 shared
            // between a and b.
            Assert.Equal(4f / 0.12f, (Lost(a) + Lost(b)) / 420f, 0);
            // Neither the unconscious u nor far, 55 m away, is ever hit.
            Assert.Equal(new[] { 0f, 0f }, new[] { Lost(u), Lost(far) });
            // Under a ceiling 3 m up it keeps CeilingGap below it.
            Box(0, 3.5f, 14, 20, 1, 20);
            LetGo();
            Pull();
            Run(2.5f);
            // The box's underside is at y 3.0, so hovering at 2.4 leaves a 0.6 m gap.
            Assert.Equal(2.4f, Newest<JakSaucer>().transform.position.y, 2);
        }

        [Fact]
        public void GrenadeFallsBouncesAndBurstsAtItsLifetime()
        {
            // The wall's near face is at z 5.9 in the grenade's path. a waits behind and to the
            // side at (5, -4), and far stands at z 17.
            Box(0, 1, 6, 4, 2, 0.2f);
            Sosig a = Enemy(5, -4), far = Enemy(0, 17);
            Fire(Prefab<JakGrenade>());
            var gr = Newest<JakGrenade>();
            var ps = new List<Vector3>();
            for (int i = 0; i < 260; i++) { Step(); ps.Add(gr.transform.position); }
            // The second difference of height times 90² is the vertical acceleration: 12 m/s²
            // downward.
            Assert.Equal(-12f, (ps[6].y - 2 * ps[5].y + ps[4].y) * 8100f, 1);
            Assert.True(ps.Max(v => v.z) < 5.9f);
            // After the wall the z speed is -18 m/s, which is 45% of 40 m/s reversed.
            Assert.Equal(-40f * 0.45f, (ps[20].z - ps[19].z) * 90f, 1);
            // At its lowest it sits between 0.15 and 0.17 m, and it is bouncing above 0.3 m at
            // frame 60.
            Assert.InRange(ps.Min(v => v.y), 0.15f, 0.17f);
            Assert.True(ps[60].y > 0.3f);
            Assert.Equal(0f, Lost(a));
            // It bursts within 0.15 s after the 260 frames and hits a for 5040, six full hits,
            // while far is out of reach. a is pushed toward +x and upward.
            Run(0.15f);
            Assert.True(gr == null);
            Assert.Equal(new[] { 5040f, 0f }, new[] { Lost(a), Lost(far) });
            Vector3 v = BodyOf(a).velocity;
            Assert.True(v.x > 0f && v.y > 0f);
        }

        [Fact]
        public void GrenadeBurstsNearASosigOrOnTouchingOne()
        {
            // a stands 1.8 m to the side of the path. The grenade bursts near it within 0.25 s,
            // and Body at z 3 does not set it off.
            Sosig a = Enemy(1.8f, 8);
            Body(3);
            Fire(Prefab<JakGrenade>());
            Run(0.25f);
            Assert.Null(Newest<JakGrenade>());
            Assert.Equal(5040f, Lost(a));
            ((JakGrenade)gun.ShotPrefab).ProximityRange = 0f;
            Sosig b = Enemy(0, 4, 1.1f);
            LetGo();
            Pull();
            Run(0.15f);
            Assert.Null(Newest<JakGrenade>());
            Assert.Equal(5040f, Lost(b));
        }

        [Fact]
        public void NukeSpeedsUpAndBurstsOnWhatItMeetsOrAtItsLifetime()
        {
            Body(3);
            Sosig d = Enemy(3, 140);
            // Starting at 20000 leaves enough after the blast to read its size: 13440, sixteen
            // full hits.
            d.Mustard = 20000f;
            Fire(Prefab<JakNuke>());
            var n = Newest<JakNuke>().transform;
            float z = n.position.z;
            Step();
            // The nuke leaves at 20 m/s and is at 40 m/s after 2.5 s.
            Assert.Equal(20f, (n.position.z - z) * 90f, 0);
            Run(2.5f);
            z = n.position.z;
            Step();
            Assert.Equal(40f, (n.position.z - z) * 90f, 1);
            // It bursts at its lifetime, around 4 s, and the blast reaches d at (3, 140).
            Run(1.4f);
            Assert.NotNull(Newest<JakNuke>());
            Run(0.1f);
            Assert.Null(Newest<JakNuke>());
            Assert.Equal(6560f, d.Mustard);
            // This time a stands in the path at z 90 and the nuke bursts on it. b, 45 m to the
            // side, takes the same 13440 while d, about 50 m beyond, is untouched. The blast
            // therefore reaches between 45 and 50 m with no falloff.
            Sosig a = Enemy(0, 90), b = Enemy(45, 90);
            a.Mustard = b.Mustard = 20000f;
            LetGo();
            Pull();
            Run(2.9f);
            Assert.Null(Newest<JakNuke>());
            Assert.Equal(new[] { 6560f, 6560f, 6560f }, new[] { a.Mustard, b.Mustard, d.Mustard });
        }

        [Fact]
        public void WhipLiesAlongTheBarrelHitsWhatItTouchesAndArcsFromItsTip()
        {
            // a stands 0.3 m off the barrel line at z 3, t 2.5 m to the side of the whip's tip at
            // z 8.2, and far past the tip at z 12.5.
            Sosig a = Enemy(0.3f, 3), t = Enemy(2.5f, 8.2f), far = Enemy(0, 12.5f);
            var p = Prefab<JakArcWhip>();
            p.Glow = p.gameObject.AddComponent<LineRenderer>();
            Fire(p);
            var w = Newest<JakArcWhip>();
            Run(0.5f);
            // The glow runs as 12 points from the muzzle to near the tip, on the barrel line at z
            // 8.2.
            Assert.True(w.Glow.GetPosition(0) == gun.MuzzlePos.position);
            Assert.True(Vector3.Distance(w.Glow.GetPosition(11), new Vector3(0, 1.23f, 8.2f)) < 0.3f);
            // Held for 0.5 s, the whip has drawn three rounds from the canister.
            Assert.Equal(27, gun.Magazine.m_numRounds);
            // a is struck where the whip touches it and t by the arc from the tip, equally; far is
            // never reached.
            Assert.Equal(new[] { 1680f, 1680f, 0f }, new[] { Lost(a), Lost(t), Lost(far) });
            Run(0.5f);
            // Damage keeps accruing while the trigger is held.
            Assert.Equal(new[] { 2520f, 2520f }, new[] { Lost(a), Lost(t) });
            // Letting go removes the whip at once, and a new pull makes a new one.
            LetGo();
            Assert.True(w == null);
            Pull();
            Assert.NotNull(Newest<JakArcWhip>());
        }

        [Fact]
        public void WhipStopsAtAWallAndEndsWhenTheCanisterRunsDry()
        {
            Box(0, 1.2f, 4, 2, 2, 0.2f);
            Sosig b = Enemy(0, 5.5f);
            var p = Prefab<JakArcWhip>();
            p.Glow = p.gameObject.AddComponent<LineRenderer>();
            Fire(p);
            gun.Magazine.m_numRounds = 1;
            var w = Newest<JakArcWhip>();
            Run(0.3f);
            // The glow stops at z 3.85, 0.05 m short of the wall's near face at 3.9, so b behind
            // it takes nothing.
            Assert.Equal(3.85f, w.Glow.GetPosition(11).z, 2);
            Assert.Equal(0f, Lost(b));
            // With one round, the whip ends by 0.5 s.
            Run(0.2f);
            Assert.True(w == null);
            // Refilled with the trigger still down, a new whip starts on the next frame.
            gun.Magazine.m_numRounds = 5;
            Step();
            Assert.NotNull(Newest<JakArcWhip>());
        }

        [Fact]
        public void DarkShotGrowsFliesCirclingAndChainsItsBlast()
        {
            Sosig a = Enemy(0, 10), b = Enemy(3, 12), c = Enemy(-4, 13), d = Enemy(0, 25);
            var p = Prefab<JakDarkShot>();
            p.Ball = new GameObject("Ball").transform;
            p.Ball.SetParent(p.transform, false);
            p.LightningPrefab = PrefabObject("Arc").AddComponent<JakLightning>();
            Fire(p);
            var s = Newest<JakDarkShot>();
            Step();
            // The ball starts small and reaches full scale by 0.5 s while the shot is held at the
            // muzzle.
            Assert.InRange(s.Ball.localScale.x, 0.01f, 0.1f);
            Run(0.5f);
            Assert.Equal(1f, s.Ball.localScale.x);
            Assert.True(s.transform.position == gun.MuzzlePos.position);
            LetGo();
            float r = 0;
            // Tracks the largest offset from the line x 0, y 1.23 over 20 frames: the shot circles
            // that line at 0.3 to 0.5 m.
            for (int i = 0; i < 20; i++) { Step(); var q = s.transform.position; r = Mathf.Max(r, new Vector3(q.x, q.y - 1.23f, 0).magnitude); }
            Assert.InRange(r, 0.3f, 0.5f);
            // Along z it moves at 35 m/s from a muzzle at z 0.2: 0.2 + 35 × 20 / 90 ≈ 7.98.
            Assert.Equal(0.2f + 35f * 20 / 90f, s.transform.position.z, 1);
            while (Lost(a) == 0) Step();
            // a takes 6720, eight full hits, and one lightning arc is out.
            Assert.Equal(new[] { 6720f, 0f, 0f }, new[] { Lost(a), Lost(b), Lost(c) });
            Assert.Single(Object.FindObjectsOfType<JakLightning>());
            Run(0.15f);
            // The chain runs on delays: a second arc by 0.15 s, c hit after another 0.1 s, and b
            // after another 0.1 s. d at z 25 is never reached.
            Assert.Equal(2, Object.FindObjectsOfType<JakLightning>().Length);
            Assert.Equal(0f, Lost(c));
            Run(0.1f);
            Assert.Equal(new[] { 6720f, 0f }, new[] { Lost(c), Lost(b) });
            Run(0.1f);
            Assert.Equal(new[] { 6720f, 0f }, new[] { Lost(b), Lost(d) });
        }

        [Fact]
        public void DarkShotLetGoEarlyWaitsForMinChargeAndBurstsAtItsLifetime()
        {
            Sosig e = Enemy(2, 105);
            Body(3);
            Fire(Prefab<JakDarkShot>());
            // Let go right away, the shot stays at the muzzle for at least 0.2 s before leaving.
            LetGo();
            Run(0.2f);
            Assert.True(Newest<JakDarkShot>().transform.position == gun.MuzzlePos.position);
            // It then bursts at its lifetime, passing Body, and e at z 105 takes 6720 only after
            // that.
            Run(3f);
            Assert.Equal(0f, Lost(e));
            Run(0.1f);
            Assert.Equal(6720f, Lost(e));
        }

        [Fact]
        public void GravityWaveFloatsThoseItPassesThenSlamsThem()
        {
            Sosig a = Enemy(0, 6), b = Enemy(0, 15), hi = Enemy(3, 3, 5);
            var p = Prefab<JakGravityWave>();
            var ring = new GameObject("Ring");
            ring.transform.SetParent(p.transform, false);
            p.Ring = ring.transform;
            Fire(p);
            var w = Newest<JakGravityWave>();
            // The wave starts on the ground at z 1.7 in front of the gun.
            Assert.True(w.transform.position == new Vector3(0, 0.05f, 1.7f));
            // The ring, 1 m across at scale 1, spans the wave's diameter.
            Step();
            // The radius grows to MaxRadius over ExpandTime, so one frame gives MaxRadius / (Fps ×
            // ExpandTime). The ring's scale is twice that radius.
            Assert.Equal(2f * p.MaxRadius / (Range.Fps * p.ExpandTime), w.Ring.localScale.x, 4);
            Run(0.3f);
            // The wave catches a at 6 m by 0.3 s and b at 15 m by 1.3 s. hi, raised to 5 m, is
            // never caught.
            Assert.True(a.IsUnconscious && !b.IsUnconscious);
            Run(1f);
            Assert.True(b.IsUnconscious && !hi.IsUnconscious);
            var r = BodyOf(a);
            // A caught body floats with gravity off, rising and spinning.
            Assert.False(r.useGravity);
            Assert.True(r.velocity.y > 0.5f && r.angularVelocity.magnitude > 0.5f);
            Run(7.8f);
            // It is still floating and unharmed 9.1 s after the shot.
            Assert.False(r.useGravity);
            Assert.Equal(0f, Lost(a));
            Run(0.2f);
            // By 9.3 s both are slammed down at 9 m/s with gravity back on, each taking 1680, two
            // full hits.
            Assert.True(r.useGravity && r.velocity == Vector3.down * 9f && BodyOf(b).useGravity);
            Assert.Equal(new[] { 1680f, 1680f, 0f }, new[] { Lost(a), Lost(b), Lost(hi) });
            Assert.True(a.IsUnconscious);
            Run(1.2f);
            // a stays unconscious briefly after the slam and wakes within 1.2 s.
            Assert.False(a.IsUnconscious);
        }

        [Fact]
        public void ShockwaveHitsByChargeAndNearnessAndSparesTheHiddenFar()
        {
            var p = Prefab<JakShockwave>();
            // GroundMask and the sosig link layers are set before firing. The box at z 3 stands
            // between the gun and both a and d.
            p.GroundMask = 1;
            Box(0, 1, 3, 3, 2, 0.2f);
            Sosig a = Enemy(0, 4.5f), d = Enemy(0, 8), b = Enemy(10.2f, 0.2f), c = Enemy(-11.5f, 0.2f);
            foreach (var s in new[] { a, b, c, d }) s.Links[0].gameObject.layer = 1;
            Fire(p);
            // The shot charges for 1.48 s and is then released; the wave starts on the ground
            // below the muzzle.
            Run(1.48f);
            LetGo();
            var w = Newest<JakShockwave>();
            Assert.True(w.transform.position == new Vector3(0, 0.05f, 0.2f));
            Run(0.1f);
            // a, 4.5 m away behind the wall, takes more than 420 within 0.1 s. b, about 10 m to
            // the side, is not reached yet.
            Assert.True(Lost(a) > 420f);
            Assert.Equal(0f, Lost(b));
            Run(1f);
            float a1 = Lost(a);
            // After a second b has taken 420. c at 11.5 m is beyond this charge's reach, and d,
            // far and behind the wall, is spared. a is pushed forward and up.
            Assert.Equal(new[] { 420f, 0f, 0f }, new[] { Lost(b), Lost(c), Lost(d) });
            Vector3 v = BodyOf(a).velocity;
            Assert.True(v.z > 0f && v.y > 0f);
            // A 3 s charge hits a harder than the whole first blast did and reaches c, while d is
            // still spared.
            Pull();
            Run(3f);
            LetGo();
            Run(1f);
            Assert.True(Lost(a) - a1 > a1);
            Assert.True(Lost(c) >= 420f);
            Assert.Equal(0f, Lost(d));
        }
    }
}
