using FistVR;
using UnityEngine;

namespace Jak3Guns
{
    // Jak's weapon damage turned into the game's own damage.
    public static class JakDamage
    {
        // Jak hp -> Blunt.
        public const float JakToBlunt = 420f;

        public static IFVRDamageable FindDamageable(Collider col)
        {
            var d = col.gameObject.GetComponent(typeof(IFVRDamageable)) as IFVRDamageable;
            if (d == null && col.attachedRigidbody != null)
                d = col.attachedRigidbody.gameObject.GetComponent(typeof(IFVRDamageable)) as IFVRDamageable;
            return d;
        }

        // Lands one Jak hit on what the collider belongs to, in the game's own number.
        // On a sosig's wearable the armorPierce share goes straight to the link beneath it
        // and the rest to the wearable itself.
        public static bool Hit(Collider col, float jakDamage, Vector3 point, Vector3 dir,
                               Vector3 normal, int iff, Vector3 source, float pushSpeed,
                               float armorPierce = 0f)
        {
            var landed = false;
            var d = FindDamageable(col);
            if (d != null)
            {
                // For example, the whip's 2 gives 840 Blunt and the dark shot's 16 gives 6720.
                var blunt = jakDamage * JakToBlunt;
                var sw = d as SosigWearable;
                // For example, armorPierce 0.25 on 1000: 250 goes to the link and 750 to the
                // wearable. Without a link, or at 0, it all goes to the wearable.
                if (sw != null && sw.L != null && armorPierce > 0f)
                {
                    sw.L.Damage(Make(blunt * armorPierce, point, dir, normal, iff, source));
                    blunt *= 1f - armorPierce;
                }
                d.Damage(Make(blunt, point, dir, normal, iff, source));
                landed = true;
            }
            // The push applies whether or not anything was damaged. VelocityChange ignores mass,
            // and kinematic bodies are left alone.
            var rb = col.attachedRigidbody;
            if (rb != null && !rb.isKinematic && pushSpeed > 0f)
                rb.AddForceAtPosition(dir * pushSpeed, point, ForceMode.VelocityChange);
            return landed;
        }

        static Damage Make(float blunt, Vector3 point, Vector3 dir, Vector3 normal, int iff, Vector3 source)
        {
            var d = new Damage();
            d.Class = Damage.DamageClass.Projectile;
            d.point = point;
            d.hitNormal = normal;
            d.strikeDir = dir;
            d.damageSize = 0.05f;
            d.Source_IFF = iff;
            d.Source_Point = source;
            d.Dam_Blunt = blunt;
            d.Dam_TotalKinetic = blunt;
            return d;
        }
    }
}
