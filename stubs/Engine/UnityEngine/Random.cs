// Stand-in for UnityEngine.Random on System.Random.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static System.Random s_random = new System.Random();

        public static float value => (float)s_random.NextDouble();

        /// <summary>
        /// Here value lies in [0, 1), so maxInclusive is never returned, unlike Unity, where both
        /// ends can occur.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static Vector2 insideUnitCircle
        {
            get
            {
                var angle = value * 2f * Mathf.PI;
                var radius = (float)Math.Sqrt(value);
                return new Vector2(radius * (float)Math.Cos(angle), radius * (float)Math.Sin(angle));
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }
    }
}
