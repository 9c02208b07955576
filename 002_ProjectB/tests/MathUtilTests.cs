/*
 * Unit tests pin down what game code can rely on from the MathUtil helpers. They cover the
 * argument order of Lerp, what Clamp returns when min is above max, a Normalize that is safe on
 * zero, and the orientation CreateRotation builds. They also cover the range and thread behaviour
 * of the global random generator, how SeedChain repeats, the range and smoothness of Perlin noise,
 * and how a tint splits into diffuse and glow. Each test calls the static helpers directly with
 * fixed inputs, and the class takes no fixture. The only shared state is the global generator,
 * which is reseeded before its test draws from it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Xunit;

namespace ProjectB.Tests
{
    public class MathUtilTests
    {
        [Fact]
        public void LerpTakesTheAmountFirst()
        {
            // The amount comes first, so 0.25 of the way from 10 to 20 gives 10 + 0.25 * 10 =
            // 12.5.
            Assert.Equal(12.5f, MathUtil.Lerp(0.25f, 10.0f, 20.0f));
            Vector4 from = Vector4.Zero, to = new Vector4(10), amount = new Vector4(0, 0.5f, 1, 0.1f);
            Vector4 result;
            // The vector overload takes one amount per component: X gets 0, Y gets 0.5 * 10 = 5, Z
            // gets 10, and W gets 0.1 * 10 = 1.
            MathUtil.Lerp(ref from, ref to, ref amount, out result);
            Assert.Equal(new Vector4(0, 5, 10, 1), result);
        }

        [Fact]
        public void ClampKeepsRangesAndLetsMaxWinWhenMinIsAboveIt()
        {
            Assert.Equal(1.0f, MathUtil.Clamp(5.0f, 0.0f, 1.0f));
            // An int below the range rises to min, so -2 becomes 3.
            Assert.Equal(3, MathUtil.Clamp(-2, 3, 9));
            // the builder's idle stick: min 10, max 0 must not throw, and stops the camera
            Assert.Equal(0.0f, MathUtil.Clamp(4.0f, 10.0f, 0.0f));
            // The Vector2 overload clamps each component to the scalar bounds, so 3 becomes 1 and
            // -3 becomes -1.
            Assert.Equal(new Vector2(1, -1), MathUtil.Clamp(new Vector2(3, -3), -1, 1));
            // Saturate clamps to 0..1, so 7 comes back as 1.
            Assert.Equal(1.0f, MathUtil.Saturate(7.0f));
        }

        [Fact]
        public void NormalizeLeavesZeroAtZero()
        {
            // A zero vector has no direction, so Normalize must leave it at zero instead of
            // dividing by its zero length, for both Vector3 and Vector2.
            Vector3 zero = Vector3.Zero;
            MathUtil.Normalize(ref zero);
            Assert.Equal(Vector3.Zero, zero);
            Vector2 flat = Vector2.Zero;
            MathUtil.Normalize(ref flat);
            Assert.Equal(Vector2.Zero, flat);
            Vector3 v = new Vector3(0, 3, 4);
            MathUtil.Normalize(ref v);
            // (0,3,4) has length 5, so after normalising, its length must be 1 to four decimal
            // places.
            Assert.Equal(1.0f, v.Length(), 4);
        }

        [Fact]
        public void CreateRotationTurnsYOntoForwardAndZTowardUp()
        {
            Vector3 forward = new Vector3(1, 0, 0);
            // With forward on +X and up on +Z, the rotation must carry local +Y onto forward and
            // keep +Z on up.
            Quaternion q = MathUtil.CreateRotation(ref forward, Vector3.UnitZ);
            AssertNear(forward, Vector3.Transform(Vector3.UnitY, q));
            AssertNear(Vector3.UnitZ, Vector3.Transform(Vector3.UnitZ, q));

            // forward parallel to up: still a rotation, +Y lands on forward
            Vector3 straightUp = Vector3.UnitZ;
            // Forward equal to up leaves no unique sideways axis, yet the result must still be a
            // unit quaternion that puts +Y on forward.
            Quaternion upward = MathUtil.CreateRotation(ref straightUp, Vector3.UnitZ);
            AssertNear(Vector3.UnitZ, Vector3.Transform(Vector3.UnitY, upward));
            Assert.Equal(1.0f, upward.Length(), 4);
        }

        [Fact]
        public void RandomNumbersStayInRangeAcrossThreadsAndIntsExcludeTheMaximum()
        {
            MathUtil.RandSeed(7);
            float[] values = new float[4000];
            // Parallel.For draws from many threads at once, so the generator is used concurrently.
            Parallel.For(0, values.Length, i => values[i] = MathUtil.Rand(-1f, 1f));
            Assert.All(values, v => Assert.InRange(v, -1f, 1f));
            // More than 3000 distinct values out of 4000 rules out threads handing back repeated
            // values from a generator state disturbed by concurrent calls.
            Assert.True(values.Distinct().Count() > 3000, "threads share one corrupted generator");
            // At least one value has a fractional part, so the float overload does not return only
            // whole numbers.
            Assert.Contains(values, v => v != Math.Floor(v));

            // The int overload excludes its maximum, so 500 draws from Rand(0, 3) must never give
            // 3 but must reach 2.
            int[] ints = Enumerable.Range(0, 500).Select(i => MathUtil.Rand(0, 3)).ToArray();
            Assert.DoesNotContain(3, ints);
            Assert.Contains(2, ints);
        }

        [Fact]
        public void SeedChainRepeatsForTheSameSeed()
        {
            // Each SeedChain carries its own state, passed by ref, so the two chains seeded with
            // 42 must yield the same five values while seed 43 yields another sequence.
            MathUtil.SeedChain a = new MathUtil.SeedChain(42), b = new MathUtil.SeedChain(42), c = new MathUtil.SeedChain(43);
            float[] first = Enumerable.Range(0, 5).Select(i => MathUtil.Rand(ref a, 0, 1)).ToArray();
            float[] second = Enumerable.Range(0, 5).Select(i => MathUtil.Rand(ref b, 0, 1)).ToArray();
            float[] other = Enumerable.Range(0, 5).Select(i => MathUtil.Rand(ref c, 0, 1)).ToArray();
            Assert.Equal(first, second);
            Assert.NotEqual(first, other);
        }

        [Fact]
        public void PerlinIsSmoothNoiseInZeroToOne()
        {
            // The 400 samples along a slanted line must all lie in 0..1 and spread over more than
            // 0.3 of that range, so the noise is not flat.
            float[] samples = Enumerable.Range(0, 400).Select(i => MathUtil.Perlin(i * 0.37f, i * 0.11f)).ToArray();
            Assert.All(samples, s => Assert.InRange(s, 0f, 1f));
            Assert.True(samples.Max() - samples.Min() > 0.3f);
            // The same input must give the same output, so the noise is deterministic.
            Assert.Equal(MathUtil.Perlin(3.3f, 1.1f), MathUtil.Perlin(3.3f, 1.1f));
            // A step of 0.01 in x must change the value by less than 0.05, as smooth noise
            // requires.
            Assert.True(Math.Abs(MathUtil.Perlin(2.5f, 2.5f) - MathUtil.Perlin(2.51f, 2.5f)) < 0.05f);
        }

        [Fact]
        public void HalfTintGlowIsNeutralAtHalf()
        {
            Vector4 neutral = new Vector4(0.5f, 0.5f, 0.5f, 0.7f), bright = new Vector4(1, 0.25f, 0.5f, 1);
            Vector4 diffuse, glow;
            // A component of 0.5 is neutral, giving a diffuse of 1 and no glow, while alpha (0.7)
            // passes through unchanged.
            MathUtil.HalfTintGlow(ref neutral, out diffuse, out glow);
            Assert.Equal(new Vector4(1, 1, 1, 0.7f), diffuse);
            Assert.Equal(Vector4.Zero, glow);
            // Traced per component: R 1 gives diffuse 1 and glow 1, G 0.25 gives diffuse 0.5 and
            // glow 0, B 0.5 gives diffuse 1 and glow 0. These fit diffuse = min(2c, 1) and glow =
            // max(2c - 1, 0).
            MathUtil.HalfTintGlow(ref bright, out diffuse, out glow);
            Assert.Equal(new Vector4(1, 0.5f, 1, 1), diffuse);
            Assert.Equal(new Vector3(1, 0, 0), new Vector3(glow.X, glow.Y, glow.Z));
        }

        [Fact]
        public void SmallHelpersWrapSnapAndPick()
        {
            // Cycle wraps into the range from min to max, so 1.25 becomes 0.25 and -0.25 becomes
            // 0.75.
            Assert.Equal(0.25f, MathUtil.Cycle(1.25f, 0f, 1f), 4);
            Assert.Equal(0.75f, MathUtil.Cycle(-0.25f, 0f, 1f), 4);
            // SnapFloor rounds down to a whole number of steps: 0.7 holds two steps of 0.333333,
            // giving 0.666666.
            Assert.Equal(0.666666f, MathUtil.SnapFloor(0.7f, 0f, 1f, 0.333333f), 4);
            // An input past max comes back as exactly max, 1, not as three steps of 0.333333.
            Assert.Equal(1f, MathUtil.SnapFloor(5f, 0f, 1f, 0.333333f));
            Vector2 small = new Vector2(0.1f, 0.2f), big = new Vector2(-3, 0), result;
            // MaxMagnitude picks the longer vector whole, (-3,0) over (0.1,0.2), and keeps its
            // sign.
            MathUtil.MaxMagnitude(ref small, ref big, out result);
            Assert.Equal(big, result);
            Vector2 scale = new Vector2(0.01f, 0.5f);
            // Max raises each component in place to at least the scalar, so 0.01 becomes 0.04 and
            // 0.5 stays.
            MathUtil.Max(ref scale, 0.04f);
            Assert.Equal(new Vector2(0.04f, 0.5f), scale);
        }

        /// <summary>
        /// Compares within a length of 1e-4, because rotating by a quaternion leaves float rounding
        /// error that exact equality would reject.
        /// </summary>
        private static void AssertNear(Vector3 expected, Vector3 actual)
        {
            Assert.True((expected - actual).Length() < 1e-4f, $"expected {expected}, got {actual}");
        }
    }
}
