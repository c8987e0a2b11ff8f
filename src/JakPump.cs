using UnityEngine;
using FistVR;

namespace Jak3Guns
{
    /// <summary>
    /// The Shotgun's pump: a held grip that slides back and forth along the barrel's
    /// local z between two stops, driving the pump bone. Reaching the rear stop and
    /// returning to the front work the gun.
    /// </summary>
    public class JakPump : FVRAlternateGrip
    {
        [Header("Pump")]
        public JakGun Gun;

        [Tooltip("Jak's pump: slid between PumpForward and PumpRear (its local positions) with the handle.")]
        public Transform PumpBone;
        public Vector3 PumpForward;
        public Vector3 PumpRear;

        [Tooltip("This handle's local z (in the gun) at the front and rear stops.")]
        public float ForwardZ;
        public float RearZ;

        [Tooltip("Metres per second the handle can follow the hand.")]
        public float Speed = 6f;

        private float m_handZOffset;
        private float m_z;
        private bool m_atRear;

        public override void Awake()
        {
            base.Awake();
            // The handle starts at the front stop with m_atRear false, so the first stroke must
            // reach the rear before anything fires.
            m_z = ForwardZ;
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            // The hand wants to be this far along the barrel: where its controller is, measured
            // on the gun's own z, so the handle stays wherever it was grabbed.
            m_handZOffset = transform.InverseTransformPoint(hand.Input.Pos).z;
            base.BeginInteraction(hand);
        }

        /// <summary>0 at the front of the rail, 1 at the rear.</summary>
        public float Travel
        {
            // InverseLerp clamps to 0..1. When ForwardZ equals RearZ, it returns 0.
            get { return Mathf.InverseLerp(ForwardZ, RearZ, m_z); }
        }

        /// <summary>
        /// This class has no Update of its own. The gun must call this every frame with its own dt.
        /// </summary>
        public void UpdatePump(float dt)
        {
            // Chambered at the front of the rail, the handle holds there rather than following the hand.
            bool locked = Gun.Chambered && Mathf.Abs(m_z - ForwardZ) < 0.002f;

            // The hand's reach ALONG the barrel, not its straight-line distance to the
            // rail: pulled sideways off the handle, the gun must stay put rather than
            // dragging it forward and back.
            if (IsHeld && m_hand != null && !locked)
            {
                Transform gun = Gun.transform;
                Vector3 local = transform.localPosition;
                Vector3 front = gun.TransformPoint(new Vector3(local.x, local.y, ForwardZ));
                Vector3 rear = gun.TransformPoint(new Vector3(local.x, local.y, RearZ));
                Vector3 point = GetClosestValidPoint(front, rear,
                    m_hand.Input.Pos - transform.forward * m_handZOffset);
                // At 6 m/s and 90 fps, the handle moves at most about 6.7 cm per frame.
                m_z = Mathf.MoveTowards(m_z, gun.InverseTransformPoint(point).z, Speed * dt);
            }

            Vector3 p = transform.localPosition;
            // Only z is written; the handle's x and y stay where they are.
            transform.localPosition = new Vector3(p.x, p.y, m_z);
            if (PumpBone != null) PumpBone.localPosition = Vector3.Lerp(PumpForward, PumpRear, Travel);

            // The stops are edge-triggered: PumpBack fires once on reaching the rear, and
            // PumpForward fires only after a rear stop. A half stroke does not work the gun.
            if (!m_atRear && Mathf.Abs(m_z - RearZ) < 0.002f)
            {
                m_atRear = true;
                Gun.PumpBack();
                if (m_hand != null) m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
            }
            else if (m_atRear && Mathf.Abs(m_z - ForwardZ) < 0.002f)
            {
                m_atRear = false;
                Gun.PumpForward();
                if (m_hand != null) m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
            }
        }
    }
}
