// The game's part, as short as it can be: builds the prefabs and a small range in code, hands
// the player a gun, holds its trigger for a second, lets go and runs the frames.
using System;
using System.Linq;
using FistVR;
using UnityEngine;

namespace Jak3Guns.Example
{
    // Builds what the game would: the range, its sosigs and the mod's prefabs.
    public static class Range
    {
        public const float Fps = 90f;
        public static readonly Vector3 HandAt = new Vector3(0f, 1.2f, 0f);

        // A floor, the player (head at 1.6 m) and the scene settings, set on GM.
        public static FVRPlayerBody Scene()
        {
            var floor = new GameObject("Floor");
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);

            var player = new GameObject("Player").AddComponent<FVRPlayerBody>();
            player.Head = new GameObject("Head").transform;
            player.Head.SetParent(player.transform, false);
            player.Head.localPosition = new Vector3(0f, 1.6f, 0f);
            player.Head.gameObject.AddComponent<SphereCollider>().radius = 0.15f;
            GM.CurrentPlayerBody = player;
            GM.CurrentSceneSettings = new GameObject("SceneSettings").AddComponent<FVRSceneSettings>();
            return player;
        }

        // An enemy sosig with one torso link at the point.
        public static Sosig Enemy(Vector3 torso)
        {
            var sosig = new GameObject("Sosig").AddComponent<Sosig>();
            sosig.transform.position = new Vector3(torso.x, 0f, torso.z);
            sosig.IFF = GM.CurrentPlayerBody.GetPlayerIFF() + 1;
            var part = new GameObject("Torso");
            part.transform.SetParent(sosig.transform, false);
            part.transform.position = torso;
            var link = part.AddComponent<SosigLink>();
            link.S = sosig;
            link.R = part.AddComponent<Rigidbody>();
            link.C = part.AddComponent<SphereCollider>();
            ((SphereCollider)link.C).radius = 0.3f;
            link.BodyPart = SosigLink.SosigBodyPart.Torso;
            sosig.Links.Add(link);
            return sosig;
        }

        // A prefab holding the shot class, its layer masks on every layer as the inspector would set
        // them.
        public static JakProjectile Shot(Type type)
        {
            var go = new GameObject(type.Name);
            Frames.Prefab(go);
            var shot = (JakProjectile)typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(type).Invoke(go, null);
            foreach (var field in type.GetFields().Where(f => f.FieldType == typeof(LayerMask)))
                field.SetValue(shot, (LayerMask)~0);
            var saucer = shot as JakSaucer;
            if (saucer != null) saucer.BoltPrefab = (JakShot)Shot(typeof(JakShot));
            // The scatter shot leaves its removal to this.
            if (shot is JakScatterShot) go.AddComponent<JakTimedEffect>();
            return shot;
        }

        // A gun prefab firing the shot, instantiated at hand height facing +z.
        public static JakGun Gun(JakProjectile shot)
        {
            var go = new GameObject("JakGun");
            Frames.Prefab(go);
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>().size = new Vector3(0.06f, 0.15f, 0.4f);
            var muzzle = new GameObject("Muzzle");
            muzzle.transform.SetParent(go.transform, false);
            muzzle.transform.localPosition = new Vector3(0f, 0.03f, 0.2f);
            var gun = go.AddComponent<JakGun>();
            gun.MuzzlePos = muzzle.transform;
            gun.ShotPrefab = shot;
            gun.Trigger = shot is JakDarkShot || shot is JakShockwave || shot is JakArcWhip ? JakTriggerMode.Charge : JakTriggerMode.Tap;
            return UnityEngine.Object.Instantiate(gun, HandAt, Quaternion.identity);
        }

        // A canister holding the rounds, loaded into the gun.
        public static JakMagazine Magazine(JakGun gun, int rounds = 30)
        {
            var go = new GameObject("JakMagazine");
            go.AddComponent<Rigidbody>();
            var mag = go.AddComponent<JakMagazine>();
            mag.m_capacity = mag.m_numRounds = rounds;
            mag.Load(gun);
            return mag;
        }

        public static FVRViveHand Hand()
        {
            var hand = new GameObject("Hand").AddComponent<FVRViveHand>();
            hand.Input.Pos = HandAt;
            return hand;
        }

        public static void Run(float seconds)
        {
            for (int i = 0; i < Math.Round(seconds * Fps); i++) Frames.Step(1f / Fps);
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            string name = args.Length > 0 ? args[0] : "JakShot";
            Type[] shots = typeof(JakProjectile).Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(JakProjectile)) && !t.IsAbstract).OrderBy(t => t.Name).ToArray();
            Type type = shots.FirstOrDefault(t => t.Name == name);
            if (type == null)
            {
                Console.Error.WriteLine("No shot class " + name + ". The shot classes: " + string.Join(", ", shots.Select(t => t.Name)));
                return 1;
            }

            Range.Scene();
            Sosig[] sosigs = { Range.Enemy(new Vector3(0f, 1.2f, 6f)), Range.Enemy(new Vector3(1f, 1.2f, 9f)) };
            JakGun gun = Range.Gun(Range.Shot(type));
            JakMagazine mag = Range.Magazine(gun);
            FVRViveHand hand = Range.Hand();

            hand.Grab(gun);
            hand.Input.TriggerFloat = 1f;
            Range.Run(1f);
            hand.Input.TriggerFloat = 0f;
            hand.Release();
            Range.Run(12f);

            Console.WriteLine(type.Name + ": " + mag.m_numRounds + " of " + mag.m_capacity + " rounds left");
            for (int i = 0; i < sosigs.Length; i++)
                Console.WriteLine("sosig " + (i + 1) + ": Mustard " + sosigs[i].Mustard + ", " + sosigs[i].BodyState);
            return 0;
        }
    }
}
