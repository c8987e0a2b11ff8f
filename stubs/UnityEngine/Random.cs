// Stand-in for the engine's Random, written from the mod's calls.
namespace UnityEngine
{
    public sealed class Random
    {
        static System.Random s_random = new System.Random();

        public static void InitState(int seed) { s_random = new System.Random(seed); }

        /// <summary>
        /// NextDouble stays below 1, so this never returns 1.0, while Unity's value includes both 0
        /// and 1.
        /// </summary>
        public static float value { get { return (float)s_random.NextDouble(); } }

        // Both ends can come up.
        public static float Range(float min, float max) { return min + (max - min) * (float)(s_random.Next(0x1000001) / (double)0x1000000); }

        // max itself never comes up.
        public static int Range(int min, int max) { return min < max ? s_random.Next(min, max) : min; }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = insideUnitSphere;
                    if (v.sqrMagnitude > 1e-4f) return v.normalized;
                }
            }
        }
    }
}
