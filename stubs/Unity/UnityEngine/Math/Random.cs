// Stand-in for Unity's UnityEngine.Random (engine not rebuilt): shared pseudo-random source with Unity's range rules.
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random rng = new System.Random();
        private static readonly object gate = new object();

        public static void InitState(int seed) { lock (gate) rng = new System.Random(seed); }

        // Float range: both ends inclusive.
        public static float Range(float minInclusive, float maxInclusive)
        {
            double u;
            lock (gate) u = rng.Next(0, 16777217) / 16777216.0;
            return (float)(minInclusive + (maxInclusive - minInclusive) * u);
        }

        // Int range: max exclusive; returns min when min == max; if min > max the range is (max, min].
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            lock (gate)
            {
                if (minInclusive < maxExclusive) return rng.Next(minInclusive, maxExclusive);
                return rng.Next(maxExclusive + 1, minInclusive + 1);
            }
        }

        // Value in [0, 1], both inclusive.
        public static float value => Range(0f, 1f);
    }
}
