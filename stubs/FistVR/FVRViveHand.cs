// Stand-in for the game's FVRViveHand, its input and its haptics, written from the mod's calls.
// Whoever plays the player sets Input and calls Grab and Release.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public struct HandInput
    {
        public float TriggerFloat;
        public bool TouchpadDown;
        public Vector2 TouchpadAxes;
        public bool AXButtonDown;
        public Vector3 Pos;
    }

    public class FVRHapticBuzzProfile
    {
    }

    public class FVRHaptics : MonoBehaviour
    {
        public FVRHapticBuzzProfile Buzz_BeginInteraction = new FVRHapticBuzzProfile();
        public FVRHapticBuzzProfile Buzz_GunShot = new FVRHapticBuzzProfile();
    }

    public class FVRViveHand : MonoBehaviour
    {
        public HandInput Input;
        public FVRHaptics Buzzer;
        readonly Dictionary<FVRHapticBuzzProfile, int> m_buzzes = new Dictionary<FVRHapticBuzzProfile, int>();

        public bool IsInStreamlinedMode { get; set; }
        public FVRInteractiveObject CurrentInteractable { get; internal set; }

        void Awake()
        {
            if (Buzzer == null) Buzzer = GetComponent<FVRHaptics>() ?? gameObject.AddComponent<FVRHaptics>();
        }

        // What it holds hears from it each frame.
        void Update()
        {
            if (CurrentInteractable != null) CurrentInteractable.UpdateInteraction(this);
        }

        // The haptics device's stand-in: it counts the buzzes of each profile.
        public void Buzz(FVRHapticBuzzProfile buzz)
        {
            int n;
            m_buzzes.TryGetValue(buzz, out n);
            m_buzzes[buzz] = n + 1;
        }

        public int Buzzes(FVRHapticBuzzProfile buzz)
        {
            int n;
            return m_buzzes.TryGetValue(buzz, out n) ? n : 0;
        }

        public void ForceSetInteractable(FVRInteractiveObject obj) { CurrentInteractable = obj; }

        // The player's grab: lets go of what it holds, then takes obj if obj can be taken.
        public void Grab(FVRInteractiveObject obj)
        {
            Release();
            if (!obj.IsInteractable()) return;
            ForceSetInteractable(obj);
            obj.BeginInteraction(this);
        }

        public void Release()
        {
            if (CurrentInteractable != null) CurrentInteractable.EndInteraction(this);
        }
    }
}
