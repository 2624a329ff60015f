/*
 * Scalar helpers for the renderer: clamps, linear and eased interpolation, float wrappers over
 * System.Math, anti-aliased line coverage and float-to-byte conversion; the map samplers and noise
 * functions use Floor for lattice coordinates.
 */
using System;

namespace PeldeBex.Cartographer.Render
{
    internal static class MathX
    {
        public static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }
        public static float Clamp(float v, float lo, float hi) { return v < lo ? lo : (v > hi ? hi : v); }
        public static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * t; }

        public static float SmoothStep(float e0, float e1, float x)
        {
            float t = Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        public static float Sqrt(float v) { return (float)Math.Sqrt(v); }
        public static float Abs(float v) { return v < 0f ? -v : v; }
        /// <summary>
        /// The cast truncates toward zero, so negatives step down one: -1.5 casts to -1, which
        /// exceeds -1.5, giving -2.
        /// </summary>
        public static int Floor(float v) { int i = (int)v; return v < i ? i - 1 : i; }
        public static float Frac(float v) { return v - Floor(v); }
        public static float Exp(float v) { return (float)Math.Exp(v); }

        /// <summary>
        /// Coverage of an anti-aliased line of the given width at a distance from its centre, both
        /// in pixels. Lines thinner than a pixel fade by their width.
        /// </summary>
        public static float Line(float distPx, float widthPx)
        {
            // For example, width 3 at distance 1 gives c = 1, full coverage, while width 0.5 at
            // distance 0 gives 0.75, capped to 0.5.
            float c = widthPx * 0.5f + 0.5f - distPx;
            if (c <= 0f) return 0f;
            if (widthPx < 1f) return c >= widthPx ? widthPx : c;
            return c >= 1f ? 1f : c;
        }

        public static byte ToByte(float v)
        {
            // Rounds to nearest and saturates, so 0.5 becomes 128.
            v = v * 255f + 0.5f;
            return v <= 0f ? (byte)0 : (v >= 255f ? (byte)255 : (byte)v);
        }
    }
}
