using System;
using PeldeBex.Cartographer.Map;

namespace PeldeBex.Cartographer.Render
{
    /// <summary>
    /// An old paper map.
    ///
    /// The biomes are muted watercolour washes over paper grain; the sea is a pale wash
    /// with ripple lines off the shore; ink is a restrained warm black for hachures, trees
    /// and the coast.
    /// </summary>
    internal sealed class Parchment : Style
    {
        private static readonly Rgb Paper     = Rgb.Hex(0xEADCBC);
        private static readonly Rgb PaperDark = Rgb.Hex(0xD2BE95);
        private static readonly Rgb InkC      = Rgb.Hex(0x3A2A1C);
        private static readonly Rgb SeaWash   = Rgb.Hex(0x86ABB0);
        private static readonly Rgb LavaWash  = Rgb.Hex(0xB2442A);

        // By biome index: Ocean, Meadows, Black Forest, Swamp, Mountain, Plains, Mistlands, Ashlands, Deep North.
        private static readonly Rgb[] Wash = Styles.Palette(
            0xD9C9A0, 0xC9CF96, 0x9FAE7E, 0xA9A27A, 0xE4DACB,
            0xE3C98A, 0xB5A9B4, 0xC49379, 0xE9E8E2);

        public override MapStyle Id { get { return MapStyle.Parchment; } }

        /// <summary>
        /// Land here never reads DepthGrad.
        /// </summary>
        public override bool WantsDepthGradient { get { return false; } }

        /// <summary>The paper at this point, with a warm shadow struck around the highest
        /// ground nearby.</summary>
        private static Rgb PaperAt(ref Px p)
        {
            Rgb r = Ink.Paper(ref p, Paper, PaperDark, 1.6f, 11);

            // A warm shadow ring around a high point, wider the higher it stands.
            float fx, fz, h;
            float near = Ink.NearestPoint(ref p, 40f, 63, out fx, out fz, out h);
            // Only points with h above 0.93, and only at steps below 1; the ring widens 30 per
            // unit of h, so h = 0.97 gives 1.2 + 1.2 = 2.4.
            if (h > 0.93f && p.Step < 1f)
            {
                r = r.Over(Rgb.Hex(0x7A5E3A), MathX.Line(near, 1.2f + (h - 0.93f) * 30f) * 0.35f);
            }
            return r;
        }

        public override Rgb Land(ref Px p)
        {
            Rgb rgb = PaperAt(ref p);

            if (p.Water)
            {
                // The sea wash is strongest near the shore and lightens out to sea.
                float wash = 0.4f + 0.35f * MathX.Exp(-p.CoastM / 110f);
                rgb = rgb.Multiply(Rgb.Lerp(new Rgb(1f, 1f, 1f), SeaWash, wash));

                // Ripple lines off the shore, drawn in ink.
                float ripples = 0f;
                // A ripple every 6 m out to 44 m, weaker farther out; fully shown at 1.5 m per
                // texel or finer and gone by 3, so the 6 m gate only saves work.
                if (p.CoastM < 44f && p.MetersPerPx < 6f)
                {
                    float w = p.CoastM / 6f;
                    float b = MathX.Abs(w - MathX.Floor(w + 0.5f)) * 6f / p.MetersPerPx;
                    ripples += MathX.Line(b, 0.6f) * 0.5f * (1f - p.CoastM / 44f)
                                      * MathX.SmoothStep(2f, 4f, 6f / p.MetersPerPx);
                }
                // Three fixed ripples at 22, 50 and 90 m on top; the sum is clamped before inking.
                ripples += Ripple(ref p, 22f) * 0.55f;
                ripples += Ripple(ref p, 50f) * 0.38f;
                ripples += Ripple(ref p, 90f) * 0.24f;
                if (ripples > 0f) rgb = rgb.Over(InkC, MathX.Clamp01(ripples) * 0.8f);
            }
            else
            {
                Rgb wash = Ink.Biome(Wash, ref p);
                // Where one biome meets another the wash is laid on a little thicker.
                float blend = Ink.BiomeEdge(ref p, 2.4f) * 0.25f;
                rgb = rgb.Multiply(Rgb.Lerp(new Rgb(1f, 1f, 1f), wash, 0.55f + blend));

                if (p.Lava > 0.3f)
                {
                    rgb = rgb.Multiply(Rgb.Lerp(new Rgb(1f, 1f, 1f), LavaWash,
                        MathX.SmoothStep(0.35f, 0.75f, p.Lava) * 0.7f));
                }

                rgb = rgb.Scale(Ink.Shade(ref p, 0.25f, 1.6f));

                float ink = 0f;
                // Max rather than a sum, so crossing strokes do not darken each other.
                ink = Math.Max(ink, Hachure(ref p));
                ink = Math.Max(ink, Trees(ref p));
                float contour = 0.22f * Ink.Contour(ref p, p.H, p.Slope * 12f, 50f, 0, 0.7f, 0.7f, out _);
                ink = Math.Max(ink, contour);
                if (ink > 0f) rgb = rgb.Over(InkC, ink);
            }

            // The coast, a continuous ink line.
            float coast = MathX.Line(p.CoastPx, 1.7f);
            if (coast > 0f) rgb = rgb.Over(InkC, coast * 0.92f);

            return rgb;
        }

        /// <summary>One ripple line at a fixed distance off the shore, shown only when zoomed in far enough.</summary>
        private static float Ripple(ref Px p, float meters)
        {
            float dist = MathX.Abs(p.CoastM - meters) / p.MetersPerPx;
            // Fully shown at 5.6 m per texel or finer, gone at 11.2 or coarser.
            float show = MathX.SmoothStep(2.5f, 5f, 28f / p.MetersPerPx);
            return MathX.Line(dist, 0.75f) * show;
        }

        private static float Hachure(ref Px p)
        {
            if (p.Slope < 0.28f) return 0f;
            float slope = MathX.SmoothStep(0.28f, 0.9f, p.Slope);

            // At coarse steps the strokes would not resolve, so give a flat tone instead.
            if (p.Step >= 0.5f) return slope * 0.45f;

            // Strokes run along the downhill gradient through the nearest point, and are
            // dropped on high ground.
            const float radius = 7f;
            float cx, cz, h;
            // With no scattered point within 7 m there is no stroke.
            if (Ink.NearestPoint(ref p, radius, 51, out cx, out cz, out h) > radius) return 0f;
            float len = MathX.Sqrt(p.Gx * p.Gx + p.Gz * p.Gz);
            // A flat gradient has no direction to draw along.
            if (len < 0.0001f) return 0f;
            float ux = p.Gx / len, uz = p.Gz / len;
            // Texel offsets from the point, then rotated into along and across the gradient.
            float dxm = (p.Wx - cx) / p.MetersPerPx, dzm = (p.Wz - cz) / p.MetersPerPx;
            float along = dxm * ux + dzm * uz;
            float across = MathX.Abs(-dxm * uz + dzm * ux);
            // Stroke half-length runs from 1.75 on the gentlest drawn slope to 3.5 on the
            // steepest.
            float span = radius * (0.25f + 0.25f * slope);
            if (MathX.Abs(along) > span + 1f) return 0f;
            float runs = MathX.Clamp01(span + 0.5f - MathX.Abs(along));
            float width = 0.7f + 0.6f * slope;
            // The point's third value must stay below 0.25 + 0.75 × slope, so gentle slopes keep
            // fewer strokes than steep ones.
            if (h > 0.25f + 0.75f * slope) return 0f;
            return MathX.Line(across, width) * runs * (0.55f + 0.4f * slope);
        }

        private static float Trees(ref Px p)
        {
            float cover = Math.Max(p.Forest, p.Mist);
            if (cover < 0.1f) return 0f;

            // At coarse steps a drawn tree would not resolve, so give a flat tone instead.
            if (p.Step >= 0.5f) return cover * 0.14f;

            // Coverage broken up by noise, and thinned near a biome edge.
            float density = 0.55f + Noise.Fbm(p.Wx, p.Wz, 260f, 3, p.MetersPerPx * 0.25f, 81) * 1.6f;
            // Within 14 texels of a biome edge, cover thins down to 35% of itself.
            float inside = p.B1 == p.B2 ? 1f : MathX.SmoothStep(0f, 14f, p.BEdgePx);
            cover *= MathX.Clamp01(density) * (0.35f + 0.65f * inside);

            const float radius = 12f;
            float cx, cz, value;
            float near = Ink.NearestPoint(ref p, radius, 77, out cx, out cz, out value);

            // A point draws a tree only while its value is at most 0.85 × cover, so denser cover
            // keeps more points.
            if (value > cover * 0.85f) return 0f;
            // The crown radius runs from 2.6 to 3.5, set by the fractional part of the point's
            // value × 7.
            float half = 2.6f + (value * 7f - MathX.Floor(value * 7f)) * 0.9f;

            float dxm = (p.Wx - cx) / p.MetersPerPx;
            float dzm = (p.Wz - cz) / p.MetersPerPx;

            // The crown sits 1.2 texels off the point in z; the spine below runs from -0.6 to
            // -2.4.
            float dx = dxm, dz = dzm - 1.2f;
            float r = MathX.Sqrt(dx * dx + dz * dz);

            float stroke;
            if (p.Mist > p.Forest)
            {
                // Tufts rather than solid little trees in the mist.
                float u = dzm + 1f;
                float band = MathX.Clamp((3.6f - u) * 0.42f, 0f, 1.6f);
                float tuft = u > -0.6f && u < 3.6f ? MathX.Line(MathX.Abs(dx), band * 2f) : 0f;
                stroke = Math.Max(tuft > 0f ? MathX.Line(MathX.Abs(MathX.Abs(dx) - band), 0.8f) : 0f,
                                  tuft * 0.25f);
            }
            else
            {
                // A ring with a faint fill: a hollow crown.
                float ring = MathX.Line(MathX.Abs(r - half), 0.8f);
                float fill = MathX.Line(r, half * 2f) * 0.18f;
                stroke = Math.Max(ring, fill);
            }
            float spine = dzm < -0.6f && dzm > -2.4f ? MathX.Line(MathX.Abs(dx), 0.7f) : 0f;

            // Every stroke above is discarded when the point lies beyond the 12 m radius.
            if (near > radius) return 0f;

            return Math.Max(stroke, spine) * 0.8f;
        }

        public override bool Path(PathKind kind, ref Px p, out PathLook look)
        {
            if (!PathOwn(kind, out look)) return false;
            // The same paper as the sheet's base colour.
            look.Halo = Paper;
            look.HaloA = 0.85f;
            return true;
        }
        private static bool PathOwn(PathKind kind, out PathLook look)
        {
            switch (kind)
            {
                case PathKind.Dirt:
                    look = PathLook.Of(Rgb.Hex(0xE0C69A), 0.95f, InkC, 0.85f);       // warm trodden sheet, ink edge
                    return true;
                case PathKind.Paved:
                    look = PathLook.Of(Rgb.Hex(0xB3AFA6), 0.95f, InkC, 0.95f);       // grey stone slab, ink seams
                    return true;
                case PathKind.Cultivated:
                    look = PathLook.Of(Rgb.Hex(0xDDA552), 0.75f, Rgb.Hex(0x6B5A35), 0.8f);   // ochre tilled sheet
                    look.Furrows = 1.2f;                       // the tilled lines, drawn in ink
                    look.FurrowInk = Rgb.Hex(0x5E4A2C); look.FurrowA = 0.55f;
                    return true;
                default: look = new PathLook(); return false;
            }
        }

        public override Rgb FogPaint(ref Px p)
        {
            // The same paper as the land itself, a shade lighter.
            return PaperAt(ref p).Scale(1.03f);
        }

        // ── The region edge and the margin ────────────────────────────────────────────────

        public override float Frame(ref Px p, out Rgb color)
        {
            color = InkC;
            float c = (p.WorldR - Painter.WorldEdge) / p.MetersPerPx;
            float line = MathX.Line(MathX.Abs(c), 1.6f);
            // A second, fainter rule a little outside it — the margin double-ruled.
            float inner = MathX.Line(MathX.Abs(c - 5f), 0.8f) * 0.8f;
            return Math.Max(line, inner) * 0.85f;
        }

        public override Rgb Margin(ref Px p)
        {
            // The paper darkens gently with distance beyond the world edge, with a compass
            // drawn near one corner.
            float t = MathX.Clamp01((p.WorldR - Painter.WorldEdge) / 2500f);
            Rgb wash = PaperAt(ref p).Scale(0.97f - 0.12f * t);
            Rgb northColor;
            float compass = Ink.Compass(ref p, -9900f, -9900f, 1500f, out northColor,
                InkC, Rgb.Hex(0xB23A2A));
            if (compass <= 0f) return wash;
            return wash.Over(northColor, compass);
        }
    }
}
