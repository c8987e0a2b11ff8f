using FistVR;
using UnityEngine;

namespace Jak3Guns
{
    /// <summary>
    /// Grabbing this pulls the magazine out of the gun and straight into the hand.
    /// </summary>
    public class JakMagGrab : FVRInteractiveObject
    {
        public JakGun Gun;

        public override bool IsInteractable()
        {
            return Gun != null && Gun.Magazine != null;
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            if (Gun == null || Gun.Magazine == null) return;

            // The grab on this handle is ended first so the hand is free to take the magazine.
            EndInteraction(hand);
            // The magazine is held in a local before the eject, then handed to the hand.
            FVRFireArmMagazine mag = Gun.Magazine;
            Gun.EjectMag(false);
            hand.ForceSetInteractable(mag);
            mag.BeginInteraction(hand);
        }
    }
}
