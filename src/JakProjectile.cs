using UnityEngine;

namespace Jak3Guns
{
    /// <summary>
    /// Base for what a projectile-mode gun fires. The spawned prefab is this MonoBehaviour
    /// and its own Launch() takes over its flight.
    /// </summary>
    public abstract class JakProjectile : MonoBehaviour
    {
        /// <summary>
        /// This is called once on the spawned instance. Each implementation moves itself and
        /// destroys itself when done.
        /// </summary>
        public abstract void Launch(JakGun gun, Transform muzzle);
    }
}
