using UnityEngine;
using FistVR;

namespace Jak3Guns
{
    /// <summary>
    /// A mod for the Jak pistol (Jak 3 upgrade cartridges).
    /// Hold it over the pistol's mod mount and let go: it clicks in and the gun
    /// changes with it. It is taken back off the same way as any attachment.
    /// </summary>
    public class JakUpgrade : FVRFireArmAttachment
    {
        [Tooltip("Within this of the seat (from the hand), held over its mount, the mod pulls onto it (play-tested: 30 cm pulled too far).")]
        public float SnapReach = 0.2f;

        /// <summary>
        /// Snapping is only on while it hovers a mount.
        /// </summary>
        public override void UpdateSnappingBasedOnDistance()
        {
            // Snaps only while it hovers a mount.
            SetSnapping(Sensor != null && Sensor.CurHoveredMount != null);
        }

        /// <summary>
        /// Pulled onto the hovered mount only while the hand is within SnapReach of it;
        /// otherwise it follows the hand as usual.
        /// </summary>
        public override Vector3 GetPosTarget()
        {
            FVRFireArmAttachmentMount m = Sensor != null ? Sensor.CurHoveredMount : null;
            if (m != null)
            {
                // Nearest point on the mount's front-to-rear segment to the hand. It pulls only
                // within SnapReach, 20 cm by default.
                Vector3 snap = GetClosestValidPoint(m.Point_Front.position, m.Point_Rear.position, m_handPos);
                if (Vector3.Distance(snap, m_handPos) < SnapReach) return snap;
            }
            return base.GetPosTarget();
        }
    }

    /// <summary>
    /// Runs on an upgrade attached to the Jak pistol: puts it on, and changes the gun.
    /// </summary>
    public class JakUpgradeInterface : FVRFireArmAttachmentInterface
    {
        public JakGunForm Form;

        JakGun m_gun;

        public override void OnAttach()
        {
            base.OnAttach();
            // The gun is the root mount's parent. If that is not a JakGun, nothing is changed.
            m_gun = Attachment.curMount != null ? Attachment.curMount.GetRootMount().Parent as JakGun : null;
            if (m_gun != null) m_gun.ApplyForm(Form);
        }

        public override void OnDetach()
        {
            // Restores the gun before the base detach. Clearing m_gun makes a second detach do
            // nothing.
            if (m_gun != null) m_gun.RestoreBaseForm();
            m_gun = null;
            base.OnDetach();
        }
    }
}
