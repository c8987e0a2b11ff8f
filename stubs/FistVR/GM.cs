// Stand-in for the game's GM, FVRPlayerBody and FVRSceneSettings, written from the mod's calls.
// The game's part sets GM's two statics.
using System;
using UnityEngine;

namespace FistVR
{
    public class GM : MonoBehaviour
    {
        public static FVRPlayerBody CurrentPlayerBody { get; set; }
        public static FVRSceneSettings CurrentSceneSettings { get; set; }
    }

    public class FVRPlayerBody : MonoBehaviour
    {
        public Transform Head;
        public int IFF;
        // How visible the player is to the sosigs; VisibleEvent only raises it.
        public float Visibility;

        public int GetPlayerIFF() { return IFF; }
        public void VisibleEvent(float intensity) { Visibility = Mathf.Max(Visibility, intensity); }
    }

    // Tells its listeners of shots and of noises.
    public class FVRSceneSettings : MonoBehaviour
    {
        public event Action<FVRFireArm> ShotFired;
        public event Action<Vector3> Pinged;

        public void OnShotFired(FVRFireArm firearm) { if (ShotFired != null) ShotFired(firearm); }
        public void PingReceivers(Vector3 loc) { if (Pinged != null) Pinged(loc); }
    }
}
