using FistVR;
using Jak3Guns.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jak3Guns.Tests
{
    // Each test starts on an empty scene holding the example's floor, player and scene settings.
    public abstract class Scene
    {
        protected readonly FVRPlayerBody Player;

        protected Scene()
        {
            Frames.Reset();
            UnityEngine.Random.InitState(7);
            Player = Range.Scene();
        }

        protected static void Run(float seconds) { Range.Run(seconds); }
        protected static void Step() { Frames.Step(1f / Range.Fps); }
        protected static void Steps(int n) { for (int i = 0; i < n; i++) Step(); }

        protected static AudioClip Clip(float seconds) { return AudioClip.Create("clip", (int)(seconds * 1000f), 1, 1000, false); }

        protected static AudioEvent Event(float seconds)
        {
            var ev = new AudioEvent();
            ev.Clips.Add(Clip(seconds));
            return ev;
        }

        // A live gun firing the class's prefab, a full canister in it, held by a hand.
        protected static JakGun Held<T>(out FVRViveHand hand) where T : JakProjectile
        {
            return Held(Range.Shot(typeof(T)), out hand);
        }

        protected static JakGun Held(JakProjectile shotPrefab, out FVRViveHand hand)
        {
            JakGun gun = Range.Gun(shotPrefab);
            Range.Magazine(gun);
            hand = Range.Hand();
            hand.Grab(gun);
            return gun;
        }
    }
}
