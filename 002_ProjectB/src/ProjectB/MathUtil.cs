using System;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// Small math helpers shared by the game. Lerp takes the amount first.
    /// </summary>
    public static class MathUtil
    {
        private static readonly object s_randLock = new object();
        private static Random s_random = new Random(0);

        #region Scalars

        public static float Abs(float value) { return Math.Abs(value); }
        public static float Sqrt(float value) { return (float)Math.Sqrt(value); }
        public static float Sin(float value) { return (float)Math.Sin(value); }
        public static float Tan(float value) { return (float)Math.Tan(value); }
        public static float Atan(float value) { return (float)Math.Atan(value); }

        public static float Min(float a, float b) { return (a < b) ? a : b; }
        public static float Max(float a, float b) { return (a > b) ? a : b; }
        public static int Min(int a, int b) { return (a < b) ? a : b; }
        public static int Max(int a, int b) { return (a > b) ? a : b; }

        /// <summary>
        /// Clamps value into [min, max]. When min is above max, max wins.
        /// </summary>
        public static float Clamp(float value, float min, float max)
        {
            if (value < min) value = min;
            if (value > max) value = max;
            return value;
        }

        public static int Clamp(int value, int min, int max)
        {
            if (value < min) value = min;
            if (value > max) value = max;
            return value;
        }

        public static float Saturate(float value)
        {
            return Clamp(value, 0.0f, 1.0f);
        }

        /// <summary>
        /// Interpolates from 'from' to 'to'; the amount comes first.
        /// </summary>
        public static float Lerp(float amount, float from, float to)
        {
            return from + (to - from) * amount;
        }

        /// <summary>
        /// Wraps value into the range [min, max).
        /// </summary>
        public static float Cycle(float value, float min, float max)
        {
            float range = max - min;
            if (range <= 0.0f)
                return min;
            float wrapped = (value - min) % range;
            if (wrapped < 0.0f)
                wrapped += range;
            return min + wrapped;
        }

        /// <summary>
        /// Snaps value down onto the step grid that starts at min, kept within [min, max].
        /// </summary>
        public static float SnapFloor(float value, float min, float max, float step)
        {
            float snapped = min + (float)Math.Floor((value - min) / step + 0.0001f) * step;
            return Clamp(snapped, min, max);
        }

        #endregion

        #region Vectors

        public static Vector2 Clamp(Vector2 value, float min, float max)
        {
            return new Vector2(Clamp(value.X, min, max), Clamp(value.Y, min, max));
        }

        public static void Clamp(ref Vector3 value, float min, float max, out Vector3 result)
        {
            result = new Vector3(Clamp(value.X, min, max), Clamp(value.Y, min, max), Clamp(value.Z, min, max));
        }

        /// <summary>
        /// Keeps every component at or above min.
        /// </summary>
        public static void Max(ref Vector2 value, float min)
        {
            value.X = Max(value.X, min);
            value.Y = Max(value.Y, min);
        }

        public static void MaxMagnitude(ref Vector2 a, ref Vector2 b, out Vector2 result)
        {
            result = (a.LengthSquared() >= b.LengthSquared()) ? a : b;
        }

        /// <summary>
        /// Normalizes in place; a zero vector stays zero.
        /// </summary>
        public static void Normalize(ref Vector3 value)
        {
            float lengthSq = value.LengthSquared();
            if (lengthSq > 0.0f)
                value /= (float)Math.Sqrt(lengthSq);
        }

        public static void Normalize(ref Vector2 value)
        {
            float lengthSq = value.LengthSquared();
            if (lengthSq > 0.0f)
                value /= (float)Math.Sqrt(lengthSq);
        }

        /// <summary>
        /// Per component interpolation from 'from' to 'to' by 'amount'.
        /// </summary>
        public static void Lerp(ref Vector4 from, ref Vector4 to, ref Vector4 amount, out Vector4 result)
        {
            result = from + (to - from) * amount;
        }

        /// <summary>
        /// Splits a tint where 0.5 is neutral: below it darkens the diffuse, above it adds glow.
        /// The alpha stays with the diffuse.
        /// </summary>
        public static void HalfTintGlow(ref Vector4 tint, out Vector4 diffuse, out Vector4 glowSpec)
        {
            diffuse = new Vector4(Saturate(tint.X * 2.0f), Saturate(tint.Y * 2.0f), Saturate(tint.Z * 2.0f), tint.W);
            glowSpec = new Vector4(Saturate(tint.X * 2.0f - 1.0f), Saturate(tint.Y * 2.0f - 1.0f), Saturate(tint.Z * 2.0f - 1.0f), 0.0f);
        }

        /// <summary>
        /// The rotation that turns local +Y onto forward with local +Z toward up.
        /// </summary>
        public static Quaternion CreateRotation(ref Vector3 forward, Vector3 up)
        {
            Vector3 f = forward;
            Normalize(ref f);
            if (f.LengthSquared() == 0.0f)
                return Quaternion.Identity;

            Vector3 right = Vector3.Cross(f, up);
            if (right.LengthSquared() < 1e-8f)
            {
                // forward is parallel to up: any right perpendicular to forward will do
                right = Vector3.UnitX - f * f.X;
            }
            Normalize(ref right);
            Vector3 newUp = Vector3.Cross(right, f);

            Matrix m = Matrix.Identity;
            m.Right = right;
            m.Up = f;
            m.Backward = newUp;
            return Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(m));
        }

        public static Quaternion CreateRotation(Vector3 forward, Vector3 up)
        {
            return CreateRotation(ref forward, up);
        }

        #endregion

        #region Random and noise

        public static void RandSeed(uint seed)
        {
            lock (s_randLock)
            {
                s_random = new Random((int)seed);
            }
        }

        /// <summary>
        /// A float in [min, max); safe from several threads.
        /// </summary>
        public static float Rand(float min, float max)
        {
            double value;
            lock (s_randLock)
            {
                value = s_random.NextDouble();
            }
            return min + (float)value * (max - min);
        }

        /// <summary>
        /// An int in [min, max): the maximum is excluded.
        /// </summary>
        public static int Rand(int min, int max)
        {
            if (max <= min)
                return min;
            lock (s_randLock)
            {
                return s_random.Next(min, max);
            }
        }

        /// <summary>
        /// A deterministic chain of random numbers: the same seed gives the same numbers.
        /// </summary>
        public struct SeedChain
        {
            public uint State;

            public SeedChain(int seed)
            {
                State = (uint)seed * 2654435761u + 0x9E3779B9u;
                if (State == 0)
                    State = 1;
            }

            public float Next()
            {
                // xorshift32
                State ^= State << 13;
                State ^= State >> 17;
                State ^= State << 5;
                return (State >> 8) * (1.0f / 16777216.0f);
            }
        }

        public static float Rand(ref SeedChain chain, float min, float max)
        {
            return min + chain.Next() * (max - min);
        }

        private static readonly int[] s_perm = CreatePermutation();

        private static int[] CreatePermutation()
        {
            Random random = new Random(1234);
            int[] perm = new int[512];
            for (int i = 0; i < 256; i++)
                perm[i] = i;
            for (int i = 255; i > 0; i--)
            {
                int j = random.Next(i + 1);
                int temp = perm[i];
                perm[i] = perm[j];
                perm[j] = temp;
            }
            for (int i = 0; i < 256; i++)
                perm[i + 256] = perm[i];
            return perm;
        }

        private static float Gradient(int hash, float x, float y)
        {
            switch (hash & 7)
            {
                case 0: return x + y;
                case 1: return x - y;
                case 2: return -x + y;
                case 3: return -x - y;
                case 4: return x;
                case 5: return -x;
                case 6: return y;
                default: return -y;
            }
        }

        private static float Fade(float t)
        {
            return t * t * t * (t * (t * 6.0f - 15.0f) + 10.0f);
        }

        /// <summary>
        /// Two dimensional Perlin noise in 0..1.
        /// </summary>
        public static float Perlin(float x, float y)
        {
            int xi = (int)Math.Floor(x);
            int yi = (int)Math.Floor(y);
            float xf = x - xi;
            float yf = y - yi;
            xi &= 255;
            yi &= 255;

            int aa = s_perm[s_perm[xi] + yi];
            int ab = s_perm[s_perm[xi] + yi + 1];
            int ba = s_perm[s_perm[xi + 1] + yi];
            int bb = s_perm[s_perm[xi + 1] + yi + 1];

            float u = Fade(xf);
            float v = Fade(yf);

            float x1 = Lerp(u, Gradient(aa, xf, yf), Gradient(ba, xf - 1.0f, yf));
            float x2 = Lerp(u, Gradient(ab, xf, yf - 1.0f), Gradient(bb, xf - 1.0f, yf - 1.0f));
            float noise = Lerp(v, x1, x2);

            return Saturate(noise * 0.5f + 0.5f);
        }

        #endregion
    }
}
