// Stand-in for the game's attachment system (mounts, sensors, attachments and their
// interfaces), written from the mod's calls.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class FVRFireArmAttachmentMount : MonoBehaviour
    {
        public FVRPhysicalObject Parent;
        public Transform Point_Front;
        public Transform Point_Rear;
        public int m_maxAttachments = 1;
        public List<FVRFireArmAttachment> AttachmentsList = new List<FVRFireArmAttachment>();

        internal bool HasRoom { get { return AttachmentsList.Count < m_maxAttachments; } }

        // Itself, or, where its Parent is an attachment on a mount, that mount's root.
        public FVRFireArmAttachmentMount GetRootMount()
        {
            FVRFireArmAttachment on = Parent as FVRFireArmAttachment;
            return on != null && on.curMount != null ? on.curMount.GetRootMount() : this;
        }

        internal float DistanceTo(Vector3 p)
        {
            return Vector3.Distance(p, FVRInteractiveObject.Closest(Point_Front.position, Point_Rear.position, p));
        }
    }

    public class FVRFireArmAttachmentSensor : MonoBehaviour
    {
        public FVRFireArmAttachmentMount CurHoveredMount;

        // The nearest mount with room whose front-rear segment lies within 0.3 m.
        internal void Hover()
        {
            CurHoveredMount = null;
            float best = 0.3f;
            foreach (FVRFireArmAttachmentMount m in FindObjectsOfType<FVRFireArmAttachmentMount>())
            {
                float d = m.DistanceTo(transform.position);
                if (m.HasRoom && d <= best) { best = d; CurHoveredMount = m; }
            }
        }
    }

    public class FVRFireArmAttachment : FVRPhysicalObject
    {
        public FVRFireArmAttachmentMount curMount;
        public FVRFireArmAttachmentSensor Sensor;
        public FVRFireArmAttachmentInterface AttachmentInterface;
        bool m_snapping;

        // Snapping while the hovered mount is within 0.1 m.
        public virtual void UpdateSnappingBasedOnDistance()
        {
            FVRFireArmAttachmentMount m = Sensor != null ? Sensor.CurHoveredMount : null;
            SetSnapping(m != null && m.DistanceTo(Sensor.transform.position) < 0.1f);
        }

        public void SetSnapping(bool b) { m_snapping = b; }

        public override void FVRUpdate()
        {
            if (IsHeld && Sensor != null)
            {
                Sensor.Hover();
                UpdateSnappingBasedOnDistance();
            }
            base.FVRUpdate();
        }

        // Grabbed while attached, it first comes off its mount.
        public override void BeginInteraction(FVRViveHand hand)
        {
            if (curMount != null)
            {
                if (AttachmentInterface != null) AttachmentInterface.OnDetach();
                curMount.AttachmentsList.Remove(this);
                curMount = null;
                transform.SetParent(null, true);
            }
            base.BeginInteraction(hand);
        }

        // Let go while snapping over a mount with room, it seats on the mount.
        internal override void Released()
        {
            FVRFireArmAttachmentMount m = Sensor != null ? Sensor.CurHoveredMount : null;
            if (!m_snapping || m == null || !m.HasRoom) return;
            m_snapping = false;
            curMount = m;
            m.AttachmentsList.Add(this);
            transform.SetParent(m.transform, true);
            transform.position = GetClosestValidPoint(m.Point_Front.position, m.Point_Rear.position, transform.position);
            if (AttachmentInterface != null) AttachmentInterface.OnAttach();
        }
    }

    // The game's hooks for what an attachment does when it goes on and comes off.
    public class FVRFireArmAttachmentInterface : FVRInteractiveObject
    {
        public FVRFireArmAttachment Attachment;

        public virtual void OnAttach() { }
        public virtual void OnDetach() { }
    }
}
