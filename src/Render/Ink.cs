using System;

namespace PeldeBex.Cartographer.Render
{
    /// <summary>
    /// The drawing helpers the styles share. Widths and distances are in output pixels unless a
    /// name says otherwise; coverages run 0..1.
    /// </summary>
    internal static class Ink
    {
        /// <summary>
        /// The primary biome's colour, blended toward the boundary biome's within half a pixel of
        /// the line between them, so the line is drawn anti-aliased.
        /// </summary>
        public static Rgb Biome(Rgb[] fill, ref Px p)
        {
            Rgb a = fill[p.B1];
            if (p.B2 == p.B1) return a;
            // Half of each dead on the line, all primary half a pixel in.
            float t = MathX.Clamp01(0.5f - p.BEdgePx);
            return t > 0f ? Rgb.Lerp(a, fill[p.B2], t) : a;
        }

        /// <summary>Coverage of a line of the given width in pixels along the biome boundary.</summary>
        public static float BiomeEdge(ref Px p, float width)
        {
            return p.B2 == p.B1 ? 0f : MathX.Line(p.BEdgePx, width);
        }

        /// <summary>
        /// Distance in pixels to the nearest point of a jittered grid of cellPx-pixel cells,
        /// anchored at the world origin: one point a cell, with its world position and a 0..1
        /// value of its own.
        /// </summary>
        public static float NearestPoint(ref Px p, float cellPx, int seed, out float x, out float z, out float value)
        {
            float cell = cellPx * p.MetersPerPx;
            float gx = p.Wx / cell, gz = p.Wz / cell;
            int ix = MathX.Floor(gx), iz = MathX.Floor(gz);
            float best = float.MaxValue, bx = 0f, bz = 0f;
            int kx = ix, kz = iz;
            // The nearest point of a fully jittered grid is always in the 3 x 3 cells around.
            for (int cz = iz - 1; cz <= iz + 1; cz++)
                for (int cx = ix - 1; cx <= ix + 1; cx++)
                {
                    float px = cx + Noise.Hash(cx, cz, seed), pz = cz + Noise.Hash(cx, cz, seed + 1);
                    float d = (px - gx) * (px - gx) + (pz - gz) * (pz - gz);
                    if (d < best) { best = d; bx = px; bz = pz; kx = cx; kz = cz; }
                }
            x = bx * cell;
            z = bz * cell;
            value = Noise.Hash(kx, kz, seed + 2);
            return MathX.Sqrt(best) * cellPx;
        }

        /// <summary>
        /// Paper between a light and a dark tone: broad mottling anchored in the world and a fine
        /// tooth of about two pixels, both scaled by grain.
        /// </summary>
        public static Rgb Paper(ref Px p, Rgb light, Rgb dark, float grain, int seed)
        {
            float broad = Noise.Fbm(p.Wx, p.Wz, 420f, 7, p.MetersPerPx, seed);
            float cell = p.MetersPerPx * 2.2f;
            float tooth = Noise.Value(p.Wx / cell, p.Wz / cell, seed + 7) - 0.5f;
            return Rgb.Lerp(light, dark, MathX.Clamp01(0.35f + (broad * 0.8f + tooth * 0.25f) * grain));
        }

        /// <summary>
        /// Hill shade as a factor around 1 (flat ground gives exactly 1): light from the
        /// north-west, 45 degrees up, on the relief steepened k times.
        /// </summary>
        public static float Shade(ref Px p, float strength, float k)
        {
            float nx = -k * p.Gx, nz = -k * p.Gz;
            // The light is (-0.5, 0.7071, 0.5): west is -x, north +z, up second.
            float lit = (-0.5f * nx + 0.7071f + 0.5f * nz) / MathX.Sqrt(nx * nx + 1f + nz * nz);
            return Math.Max(0.2f, 1f + strength * (lit - 0.7071f) * 2f);
        }

        /// <summary>
        /// Coverage of the contour lines of value every interval, value changing gradPerTexel a
        /// map texel. Every majorEvery-th line is major and drawn majorWidth wide (0: none are).
        /// Lines fade out where they would crowd closer than a few pixels.
        /// </summary>
        public static float Contour(ref Px p, float value, float gradPerTexel, float interval, int majorEvery,
            float width, float majorWidth, out bool major)
        {
            major = false;
            float perPx = gradPerTexel * p.Step;
            if (perPx < 1e-5f) return 0f;
            float spacing = interval / perPx;
            float u = value / interval;
            float k = MathX.Floor(u + 0.5f);
            major = majorEvery > 0 && (int)k % majorEvery == 0;
            // Major lines stand apart by majorEvery spacings, so they hold on where the rest fade.
            float apart = major ? spacing * majorEvery : spacing;
            if (apart < 2f) return 0f;
            return MathX.Line(MathX.Abs(u - k) * spacing, major ? majorWidth : width) * MathX.SmoothStep(2f, 5f, apart);
        }

        /// <summary>Coverage of the height lines halfway between the contours every interval metres.</summary>
        public static float HalfContour(ref Px p, float interval, float width)
        {
            // Metres of height over one output pixel.
            float perPx = p.Slope * p.MetersPerPx;
            if (perPx < 1e-5f) return 0f;
            float spacing = interval / perPx;
            // They share the room with the main lines, so they need twice the spacing.
            if (spacing < 4f) return 0f;
            float u = p.H / interval - 0.5f;
            return MathX.Line(MathX.Abs(u - MathX.Floor(u + 0.5f)) * spacing, width) * MathX.SmoothStep(4f, 10f, spacing);
        }

        /// <summary>
        /// A compass rose centred at world (cx, cz), radius metres across: a double ring, a long
        /// north-south needle whose north half is in the north colour and a shorter east-west one.
        /// </summary>
        public static float Compass(ref Px p, float cx, float cz, float radius, out Rgb color, Rgb ink, Rgb north)
        {
            color = ink;
            float m = p.MetersPerPx;
            float dx = p.Wx - cx, dz = p.Wz - cz;
            float r = MathX.Sqrt(dx * dx + dz * dz);
            if (r > radius + 3f * m) return 0f;
            float ns = Needle(dx, dz, radius * 0.12f, radius * 0.95f, m);
            if (ns > 0f && dz > 0f) { color = north; return ns; }
            float ring = Math.Max(MathX.Line(MathX.Abs(r - radius) / m, 1.4f),
                MathX.Line(MathX.Abs(r - radius * 0.86f) / m, 0.8f));
            return Math.Max(Math.Max(ring, ns), Needle(dz, dx, radius * 0.1f, radius * 0.62f, m));
        }

        /// <summary>Coverage of a diamond, half-width w across and half-length l along, in metres.</summary>
        private static float Needle(float across, float along, float w, float l, float metersPerPx)
        {
            float sd = (MathX.Abs(across) / w + MathX.Abs(along) / l - 1f) / MathX.Sqrt(1f / (w * w) + 1f / (l * l));
            return MathX.Clamp01(0.5f - sd / metersPerPx);
        }
    }
}
