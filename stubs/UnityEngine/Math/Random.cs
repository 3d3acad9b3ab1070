// Stand-in for UnityEngine.Random: the engine's shared random source (main thread).
using System;

namespace UnityEngine
{
    public static class Random
    {
        /// <summary>
        /// The generator is an unseeded System.Random, and this stub has no InitState or state
        /// property. Sequences therefore cannot be reproduced and do not follow Unity's generator.
        /// </summary>
        static readonly System.Random s_Rng = new System.Random();

        // In [0, 1], both ends included.
        public static float value => s_Rng.Next(0x1000001) / (float)0x1000000;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive)
            {
                return s_Rng.Next(minInclusive, maxExclusive);
            }
            return minInclusive > maxExclusive ? minInclusive - s_Rng.Next(minInclusive - maxExclusive) : minInclusive;
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    var p = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f)
                    {
                        return p;
                    }
                }
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f)
                    {
                        return p;
                    }
                }
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = insideUnitSphere;
                    float sqr = p.sqrMagnitude;
                    if (sqr > 1e-4f)
                    {
                        return p / MathF.Sqrt(sqr);
                    }
                }
            }
        }

        // Uniform over all rotations (Shoemake's method).
        public static Quaternion rotation
        {
            get
            {
                float u1 = value, a = 2f * MathF.PI * value, b = 2f * MathF.PI * value;
                float s1 = MathF.Sqrt(1f - u1), s2 = MathF.Sqrt(u1);
                return new Quaternion(s1 * MathF.Sin(a), s1 * MathF.Cos(a), s2 * MathF.Sin(b), s2 * MathF.Cos(b));
            }
        }
    }
}
