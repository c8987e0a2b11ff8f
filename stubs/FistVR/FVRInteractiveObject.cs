// Stand-in for the game's FVRInteractiveObject, FVRPhysicalObject and FVRAlternateGrip, written
// from the mod's calls: what a hand can hold.
using UnityEngine;

namespace FistVR
{
    public class FVRInteractiveObject : MonoBehaviour
    {
        public FVRViveHand m_hand;
        protected Vector3 m_handPos;

        public bool IsHeld { get; private set; }

        public virtual void Awake() { }

        void Update() { FVRUpdate(); }

        public virtual void FVRUpdate() { }

        public virtual bool IsInteractable() { return true; }

        // A hand already holding it lets go of it first.
        public virtual void BeginInteraction(FVRViveHand hand)
        {
            if (m_hand != null && m_hand != hand) m_hand.CurrentInteractable = null;
            m_hand = hand;
            IsHeld = true;
            hand.CurrentInteractable = this;
        }

        public virtual void UpdateInteraction(FVRViveHand hand) { m_handPos = hand.Input.Pos; }

        public void EndInteraction(FVRViveHand hand)
        {
            IsHeld = false;
            m_hand = null;
            if (hand != null && hand.CurrentInteractable == this) hand.CurrentInteractable = null;
            Released();
        }

        // What the object does once let go.
        internal virtual void Released() { }

        // The point of segment vA-vB nearest to vPoint.
        public Vector3 GetClosestValidPoint(Vector3 vA, Vector3 vB, Vector3 vPoint) { return Closest(vA, vB, vPoint); }

        internal static Vector3 Closest(Vector3 vA, Vector3 vB, Vector3 vPoint)
        {
            Vector3 ab = vB - vA;
            float len = ab.sqrMagnitude;
            if (len < 1e-12f) return vA;
            Vector3 ap = vPoint - vA;
            float t = Mathf.Clamp01((ab.x * ap.x + ab.y * ap.y + ab.z * ap.z) / len);
            return vA + ab * t;
        }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public Rigidbody RootRigidbody;
        public FVRAlternateGrip AltGrip;

        public override void Awake()
        {
            base.Awake();
            if (RootRigidbody == null) RootRigidbody = GetComponent<Rigidbody>();
        }

        // Where the held object goes: the hand.
        public virtual Vector3 GetPosTarget() { return m_hand != null ? m_hand.Input.Pos : transform.position; }

        public override void FVRUpdate()
        {
            base.FVRUpdate();
            if (IsHeld && m_hand != null) transform.position = GetPosTarget();
        }
    }

    // While held, it is its PrimaryObject's AltGrip.
    public class FVRAlternateGrip : FVRInteractiveObject
    {
        public FVRPhysicalObject PrimaryObject;

        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            if (PrimaryObject != null) PrimaryObject.AltGrip = this;
        }

        internal override void Released()
        {
            if (PrimaryObject != null && PrimaryObject.AltGrip == this) PrimaryObject.AltGrip = null;
        }
    }
}
