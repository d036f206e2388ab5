// Stand-in for Unity's Random: real random numbers from a System.Random, only the members the scripts use.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_Rng = new System.Random();

        /// <summary>A test's fresh world starts from the same numbers, so a run can be repeated.</summary>
        internal static void Reseed() => s_Rng = new System.Random(0);

        // 0..1, both ends included.
        public static float value => (float)(s_Rng.Next(0, 16777217) / 16777216.0);

        // Float range: both ends included.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // Int range: max excluded; min when the range is empty, max < min counts down like Unity.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (maxExclusive > minInclusive) return s_Rng.Next(minInclusive, maxExclusive);
            return maxExclusive + 1 + s_Rng.Next(0, minInclusive - maxExclusive);
        }

        // Uniform inside the unit disc.
        public static Vector2 insideUnitCircle
        {
            get
            {
                double a = s_Rng.NextDouble() * 2.0 * Math.PI, r = Math.Sqrt(s_Rng.NextDouble());
                return new Vector2((float)(r * Math.Cos(a)), (float)(r * Math.Sin(a)));
            }
        }
    }
}
