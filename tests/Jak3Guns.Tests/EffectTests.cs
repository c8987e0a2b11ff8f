/*
 * Runs the mod's effect, damage and targeting code on the stub engine. Each test builds
 * GameObjects by hand, often registers one as a template and clones it through Live, then advances
 * frames with the Scene base's Step, Steps and Run. It then reads back what the components left on
 * renderers, lights, audio sources, rigidbodies and sosigs. Expected fades are computed from
 * Time.time, so they assume the effect began at the test's time zero. Rec and Body give minimal
 * damage receivers and rigidbodies whose collider sits on a child, so the code under test has to
 * find its target through attachedRigidbody.
 */
using System.Linq;
using FistVR;
using Jak3Guns.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Jak3Guns.Tests
{
    public class EffectTests : Scene
    {
        // A damageable that keeps the last hit.
        class Rec : MonoBehaviour, IFVRDamageable
        {
            /// <summary>
            /// Each call overwrites it, so a test sees only the latest hit.
            /// </summary>
            public Damage D;
            public void Damage(Damage d) { D = d; }
        }

        // A body with its collider on a child.
        static Collider Body(Vector3 p, bool rec, bool kin = false)
        {
            var go = new GameObject("Body");
            go.transform.position = p;
            // kin makes the body kinematic, which the push and targeting tests use as a body that
            // should not be moved.
            go.AddComponent<Rigidbody>().isKinematic = kin;
            if (rec) go.AddComponent<Rec>();
            var part = new GameObject("Part");
            // Because worldPositionStays is false, the child keeps a zero local position and so
            // sits at p, while the Rigidbody and Rec stay on the parent.
            part.transform.SetParent(go.transform, false);
            var c = part.AddComponent<SphereCollider>();
            c.radius = 0.2f;
            return c;
        }

        static T Live<T>(GameObject prefab) where T : Component
        {
            // The template is registered before cloning, and T is taken from the clone, so the
            // asserts read the live copy rather than the object the test filled in.
            Frames.Prefab(prefab);
            return Object.Instantiate(prefab).GetComponent<T>();
        }

        /// <summary>
        /// Compares to 4 decimal places, which absorbs float rounding in fades computed from
        /// Time.time.
        /// </summary>
        static void Near(float want, float got) { Assert.Equal(want, got, 4); }

        [Fact]
        public void LightningArcsFollowsFadesZapsAndGoes()
        {
            var go = new GameObject("Arc");
            var zap = new GameObject("Zap");
            zap.transform.SetParent(go.transform, false);
            var pre = go.AddComponent<JakLightning>();
            pre.Zap = zap.AddComponent<AudioSource>();
            pre.ZapClips = new[] { Clip(1f), Clip(1f) };
            // The arc under test is the clone, but pre stays reachable so its ZapClips can be
            // checked against the clip the clone picked.
            var arc = Live<JakLightning>(go);
            var end = new GameObject("End").transform;
            end.position = new Vector3(0f, 1f, 10f);
            arc.Strike(null, Vector3.up, end, Vector3.zero);

            var line = arc.GetComponent<LineRenderer>();
            // Twelve points: the start, ten jittered kinks and the end.
            Assert.Equal(12, line.positionCount);
            Assert.Equal(Vector3.up, line.GetPosition(0));
            Assert.Equal(end.position, line.GetPosition(11));
            // 10 m: 1.2 m capped at MaxJitter 0.6.
            float[] kinks = Enumerable.Range(1, 10).Select(i => (line.GetPosition(i) - (Vector3.up + Vector3.forward * (10f * i / 11f))).magnitude).ToArray();
            // Every kink lies within 0.6 of its point on the straight line from (0, 1, 0) to (0,
            // 1, 10). For example, kink 5 is measured from (0, 1, 50/11 ≈ 4.55). At least one kink
            // strays more than 0.2, so the line is really bent.
            Assert.All(kinks, k => Assert.True(k <= 0.6f));
            Assert.Contains(kinks, k => k > 0.2f);
            Assert.True(arc.Zap.isPlaying);
            Assert.Contains(arc.Zap.clip, pre.ZapClips);
            // The zap sound is moved to the struck end, not left at the arc's start.
            Assert.Equal(end.position, arc.Zap.transform.position);
            Near(0.5f, line.startColor.a);

            // Moving the end after the strike checks that the line's last point follows the
            // transform each frame. The first point stays at the position passed to Strike.
            end.position = new Vector3(2f, 1f, 10f);
            Run(0.25f);
            Assert.Equal(end.position, line.GetPosition(11));
            Assert.Equal(Vector3.up, line.GetPosition(0));
            // The expected colour is a straight lerp by elapsed time over Lifetime, so this checks
            // a linear fade from StartColor to FadeColor.
            var c = Color.Lerp(arc.StartColor, arc.FadeColor, Time.time / arc.Lifetime);
            Near(c.g, line.startColor.g);
            Near(c.a, line.endColor.a);
            Run(0.3f);
            // The reference itself is still set, so the test uses == rather than Assert.Null; the
            // engine's == reports a destroyed object as null.
            Assert.True(arc == null);
        }

        [Fact]
        public void LoopSoundSchedulesFadesAndPlayCancelsFade()
        {
            var go = new GameObject("Loop");
            var pre = go.AddComponent<JakLoopSound>();
            pre.Intro = go.AddComponent<AudioSource>();
            pre.Intro.clip = Clip(0.5f);
            pre.Loop = go.AddComponent<AudioSource>();
            pre.Loop.clip = Clip(0.2f);
            pre.Loop.volume = 0.8f;
            var s = Live<JakLoopSound>(go);
            AudioSource intro = s.Intro, loop = s.Loop;

            s.Play();
            Step();
            // Play does not start the intro in the same frame; it sounds only from the second step
            // on.
            Assert.False(intro.isPlaying);
            Step();
            Assert.True(intro.isPlaying);
            Assert.False(loop.isPlaying);
            // The test never set the intro's volume, yet it reads 0.8, the loop's volume, so both
            // play at the loop's level.
            Near(0.8f, intro.volume);
            // The loop takes over at 0.02 + 0.5 s.
            Steps(44);
            Assert.True(intro.isPlaying);
            Assert.False(loop.isPlaying);
            Step();
            Assert.False(intro.isPlaying);
            Assert.True(loop.isPlaying && loop.loop);
            Run(1f);
            Assert.True(loop.isPlaying);

            s.Stop();
            Step();
            // One step after Stop the volume has dropped from 0.8 but not to zero, so Stop fades
            // rather than cuts.
            Assert.True(loop.volume > 0.6f && loop.volume < 0.75f);
            s.Play();
            Run(0.2f);
            // Play during a fade cancels it, returns the volume to 0.8 and restarts from the
            // intro.
            Near(0.8f, loop.volume);
            Assert.True(intro.isPlaying);
            s.Stop();
            Run(0.07f);
            // After 0.07 s the second fade is still running, and by 0.09 s both sources are silent
            // and stopped. The fade length therefore lies between those two times.
            Assert.True(intro.isPlaying);
            Run(0.02f);
            Near(0f, intro.volume);
            Near(0f, loop.volume);
            Assert.False(intro.isPlaying || loop.isPlaying);
        }

        [Fact]
        public void MuzzleFlashFadesAndGoes()
        {
            var go = new GameObject("Flash");
            var pre = go.AddComponent<JakTimedEffect>();
            pre.FlashLight = go.AddComponent<Light>();
            pre.FlashLight.intensity = 4f;
            var streak = new GameObject("Streak");
            streak.transform.SetParent(go.transform, false);
            pre.FadeLines = new[] { streak.AddComponent<LineRenderer>() };
            pre.FadeLines[0].startColor = new Color(1f, 0.5f, 0f, 0.8f);
            var fx = Live<JakTimedEffect>(go);
            Light light = fx.FlashLight;
            LineRenderer line = fx.FadeLines[0];

            Run(0.06f);
            float t = Time.time;
            // The light fades with the square of the time left over 0.3 s, and the line's alpha
            // fades linearly over 0.12 s. At t = 0.06 that would be 4 × 0.8² = 2.56 and 0.8 × 0.5
            // = 0.4.
            Near(4f * (1f - t / 0.3f) * (1f - t / 0.3f), light.intensity);
            Near(0.8f * (1f - t / 0.12f), line.startColor.a);
            // The test set only startColor, and the stub's default endColor is white, so this
            // green of 0.5 shows the effect copies the start colour's channels into endColor.
            Near(0.5f, line.endColor.g);
            Assert.True(light.enabled && line.enabled);
            Run(0.3f);
            Near(0f, light.intensity);
            Near(0f, line.endColor.a);
            Assert.False(light.enabled || line.enabled);
            // Light and line are off by now, but the object lives on until somewhere between 0.36
            // s and 2.06 s.
            Assert.True(fx != null);
            Run(1.7f);
            Assert.True(fx == null);
        }

        [Fact]
        public void ImpactSoundPlaysAClipFromItsRanges()
        {
            // No prefab step and no Live call here: the component plays on the first Step of the
            // object as built.
            var fx = new GameObject("Impact").AddComponent<JakImpactSound>();
            fx.Clips = new[] { Clip(1f), Clip(1f) };
            fx.VolumeRange = new Vector2(0.2f, 0.4f);
            fx.PitchRange = new Vector2(0.9f, 1.1f);
            var none = new GameObject("None").AddComponent<JakImpactSound>();
            none.Clips = new AudioClip[0];
            Step();
            // The test never added an AudioSource, so this one comes from JakImpactSound itself.
            var src = fx.GetComponent<AudioSource>();
            Assert.True(src.isPlaying);
            Assert.Contains(src.clip, fx.Clips);
            Assert.InRange(src.volume, 0.2f, 0.4f);
            Assert.InRange(src.pitch, 0.9f, 1.1f);
            // With no clips the source still exists but stays silent.
            Assert.False(none.GetComponent<AudioSource>().isPlaying);
        }

        [Fact]
        public void ShellClinksWhereItLandsOncePerInterval()
        {
            JakGun gun = Held<JakShot>(out FVRViveHand hand);
            var ej = new GameObject("Ejector");
            ej.transform.SetParent(gun.transform, false);
            ej.transform.localPosition = new Vector3(0.1f, 0f, 0f);
            var shells = ej.AddComponent<JakShellSounds>();
            shells.Clips = new[] { Clip(5f) };
            // The test never added a ParticleSystem to the ejector either, so it comes with
            // JakShellSounds.
            gun.ShellEjector = ej.GetComponent<ParticleSystem>();
            // Clinks are found by the name that one-shot clips played at a point carry, rather
            // than through the shells component.
            System.Func<AudioSource[]> clinks = () => Object.FindObjectsOfType<AudioSource>().Where(a => a.name == "One shot audio").ToArray();

            Step();
            // The position is taken before firing, because the clink's expected spot is this x and
            // z on the ground at y 0.
            Vector3 at = ej.transform.position;
            hand.Input.TriggerFloat = 1f;
            Step();
            Step();
            // Two steps with the trigger held fire once and eject one shell.
            Assert.Equal(1, gun.ShellEjector.particleCount);
            Step();
            gun.ShellEjector.Emit(1);
            Run(0.6f);
            Assert.Equal(0, gun.ShellEjector.particleCount);
            // Both shells have landed in this 0.6 s, yet only one clink plays, since clinks are
            // limited to one per interval.
            var one = Assert.Single(clinks());
            Assert.Equal(new Vector3(at.x, 0f, at.z), one.transform.position);
            Assert.True(one.isPlaying);

            gun.ShellEjector.Emit(1);
            Run(0.6f);
            // A shell emitted after that interval clinks again.
            Assert.Equal(2, clinks().Length);
            shells.Clips = new AudioClip[0];
            gun.ShellEjector.Emit(1);
            Run(0.6f);
            // With Clips emptied, a landing shell plays nothing.
            Assert.Equal(2, clinks().Length);
        }

        [Fact]
        public void HitConvertsPiercesArmourAndPushes()
        {
            var s = Range.Enemy(new Vector3(0f, 1.2f, 3f));
            var link = s.Links[0];
            Vector3 p = new Vector3(0f, 1.2f, 2.7f), dir = Vector3.forward, n = -Vector3.forward, src = Vector3.up;
            Assert.True(JakDamage.Hit(link.C, 2f, p, dir, n, 5, src, 3f));
            // Damage 2 removes 840 mustard from the 10000, so one unit of damage is 420. The last
            // argument, 3, becomes the link's velocity along dir.
            Assert.Equal(10000f - 840f, s.Mustard);
            Assert.Equal(dir * 3f, link.R.velocity);

            var w = new GameObject("Armour");
            w.transform.SetParent(link.transform, false);
            var wear = w.AddComponent<SosigWearable>();
            wear.L = link;
            // The extra 0.25 is the share that passes the armour: 0.25 × 840 = 210 reaches the
            // sosig, and the wearable takes the other 630.
            Assert.True(JakDamage.Hit(w.AddComponent<SphereCollider>(), 2f, p, dir, n, 5, src, 0f, 0.25f));
            Assert.Equal(10000f - 840f - 210f, s.Mustard);
            Assert.Equal(630f, wear.DamageTaken);

            var col = Body(p, true);
            Assert.True(JakDamage.Hit(col, 1f, p, dir, n, 5, src, 0f));
            Damage d = col.attachedRigidbody.GetComponent<Rec>().D;
            Assert.Equal(Damage.DamageClass.Projectile, d.Class);
            // Damage 1 on a plain damageable gives 420 blunt and 420 total kinetic, the same scale
            // as for sosigs.
            Assert.Equal(420f, d.Dam_Blunt);
            Assert.Equal(420f, d.Dam_TotalKinetic);
            Assert.Equal(5, d.Source_IFF);
            Assert.Equal(src, d.Source_Point);
            // The hit point, strike direction and normal pass through unchanged into the Damage.
            Assert.True(d.point == p && d.strikeDir == dir && d.hitNormal == n);

            var free = Body(p, false);
            var kin = Body(p, false, true);
            // With nothing damageable on the body, Hit returns false, but it still pushes a free
            // rigidbody.
            Assert.False(JakDamage.Hit(free, 1f, p, dir, n, 5, src, 2f));
            Assert.False(JakDamage.Hit(kin, 1f, p, dir, n, 5, src, 2f));
            Assert.Equal(dir * 2f, free.attachedRigidbody.velocity);
            // A kinematic body is never pushed.
            Assert.Equal(Vector3.zero, kin.attachedRigidbody.velocity);
        }

        [Fact]
        public void TargetsSortSkipAndSee()
        {
            Player.Head.gameObject.AddComponent<Rigidbody>().isKinematic = true;
            // The player's head is damageable, yet it never appears among the results below.
            Player.Head.gameObject.AddComponent<Rec>();
            var wall = new GameObject("Wall");
            wall.transform.position = new Vector3(0f, 1.6f, 6f);
            wall.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0.2f);
            var ign = Body(new Vector3(0f, 1.6f, 1f), true, true).attachedRigidbody;
            var a = Range.Enemy(new Vector3(-1f, 1.2f, 4f));
            var b = Range.Enemy(new Vector3(1f, 1.2f, 3f));
            var free = Body(new Vector3(0f, 1.6f, 2f), true).attachedRigidbody;
            var plain = Body(new Vector3(0f, 1.6f, 2.5f), false, true);
            // a's head is nearer than its torso.
            var head = Body(new Vector3(-1f, 1.2f, 1f), false).attachedRigidbody.gameObject.AddComponent<SosigLink>();
            head.S = a;
            a.Links.Insert(0, head);
            Range.Enemy(new Vector3(1f, 1.2f, 1f)).BodyState = Sosig.SosigBodyState.Dead;
            Range.Enemy(new Vector3(-1f, 1.2f, 2f)).IFF = Player.GetPlayerIFF();

            var c = new Vector3(0f, 1.2f, 0f);
            // Keys mix rigidbodies and sosigs, sorted by distance from c. free is at √(0.16 + 4) ≈
            // 2.04, b at √10 ≈ 3.16 and a at √17 ≈ 4.12. ign is excluded by argument, plain has no
            // damageable, and the dead and friendly sosigs are left out.
            var t = JakTargets.InSphere(c, 6f, ~0, ign);
            Assert.Equal(new object[] { free, b, a }, t.Select(x => x.Key));
            // a is aimed at Links[1], the link at (−1, 1.2, 4), and measured by it, even though
            // its inserted head link at distance √2 is nearer.
            Assert.Equal(a.Links[1].transform, t[2].Aim);
            Near((float)System.Math.Sqrt(17), t[2].Distance);
            // With the last argument true only sosigs remain, so free drops out.
            Assert.Equal(new object[] { b, a }, JakTargets.InSphere(c, 6f, ~0, ign, true).Select(x => x.Key));

            Assert.True(JakTargets.Probe(new Vector3(0f, 1.6f, -1f), Vector3.forward, 10f, ~0, ign, out RaycastHit hit));
            // ign at z 1 lies on the ray but is passed over, and the hit is plain at z 2.5.
            Assert.Equal(plain, hit.collider);
            // The wall spans z 5.9 to 6.1, so a line from z 5 to z 7 is blocked.
            Assert.False(JakTargets.InSight(new Vector3(0f, 1.6f, 5f), new Vector3(0f, 1.6f, 7f), ~0, null));
            // The wall's near face at z 5.9 lies 0.1 short of the target point, yet sight holds,
            // so a hit that close to the end does not block.
            Assert.True(JakTargets.InSight(new Vector3(0f, 1.6f, 5.75f), new Vector3(0f, 1.6f, 6f), ~0, null));

            Assert.True(JakTargets.IsLiving(t[1]));
            b.m_isUnconscious = true;
            Assert.False(JakTargets.IsLiving(t[1]));
            // free is a plain rigidbody target, not a sosig, and never counts as living.
            Assert.False(JakTargets.IsLiving(t[0]));
            a.BodyState = Sosig.SosigBodyState.Dead;
            Assert.False(JakTargets.IsLiving(t[2]));
        }
    }
}
