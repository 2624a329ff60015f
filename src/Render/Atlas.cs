using System;
using PeldeBex.Cartographer.Map;

namespace PeldeBex.Cartographer.Render
{
    /// <summary>
    /// A modern plate: flat fields, one muted hue per biome, hairline ink, small symbols.
    /// </summary>
    internal sealed class Atlas : Style
    {
        // By biome index: Ocean, Meadows, Black Forest, Swamp, Mountain, Plains, Mistlands, Ashlands, Deep North.
        private static readonly Rgb[] Fill = Styles.Palette(
            0xE3D6A8, 0x9CC46A, 0x4E7A4A, 0x7C7A4A, 0xD9DCE0,
            0xE6C76A, 0x8A7FA6, 0xA9483A, 0xF2F6FA);

        private static readonly Rgb Shelf    = Rgb.Hex(0x9CCBE8);
        private static readonly Rgb Sea      = Rgb.Hex(0x5E9BCF);
        private static readonly Rgb CoastC   = Rgb.Hex(0x1E3E66);
        private static readonly Rgb LavaC    = Rgb.Hex(0xF2732E);
        private static readonly Rgb FogC     = Rgb.Hex(0xB9BCC0);
        private static readonly Rgb FogDot   = Rgb.Hex(0xA9ACB1);
        private static readonly Rgb MarginC  = Rgb.Hex(0xF5F3EE);
        private static readonly Rgb PlateLight = Rgb.Hex(0xEDEAE2);
        private static readonly Rgb PlateDark  = Rgb.Hex(0xDEDAD0);

        public override MapStyle Id { get { return MapStyle.Atlas; } }

        /// <summary>
        /// Land reads DepthGrad to place the shelf edge.
        /// </summary>
        public override bool WantsDepthGradient { get { return true; } }

        public override Rgb Land(ref Px p)
        {
            Rgb rgb;

            if (p.Water)
            {
                // Two flat fills, shelf and open sea, split at 18 m of depth.
                rgb = Rgb.Lerp(Shelf, Sea, MathX.Clamp01((p.Depth - 18f) / Math.Max(p.DepthGrad, 0.001f) / p.Step + 0.5f));

                // A darker tint along the shore.
                rgb = rgb.Over(CoastC, 0.18f * MathX.Exp(-p.CoastM / 30f));

                // Two pale soundings lines off the shore, only when zoomed in.
                if (p.MetersPerPx < 8f)
                {
                    // Full strength at 4.5 m per texel or finer and gone by 9, so the 8 m gate
                    // only saves work.
                    float line = MathX.Line(MathX.Abs(p.CoastM - 18f) / p.MetersPerPx, 0.8f);
                    float outer = MathX.Line(MathX.Abs(p.CoastM - 40f) / p.MetersPerPx, 0.7f) * 0.6f;
                    rgb = rgb.Over(Rgb.Hex(0xF4F9FC), Math.Max(line, outer) * 0.55f
                        * MathX.SmoothStep(2f, 4f, 18f / p.MetersPerPx));
                }
            }
            else
            {
                rgb = Ink.Biome(Fill, ref p);

                if (p.Lava > 0.3f)
                    rgb = rgb.Over(LavaC, MathX.SmoothStep(0.45f, 0.6f, p.Lava));

                // A pale band just inside the coastline. No shading, no relief.
                rgb = rgb.Over(Rgb.Hex(0xF2E6C2), MathX.Line(p.CoastPx - 1.6f, 1.6f) * 0.8f);

                // Flat symbols, only at fine steps.
                if (p.Step < 0.5f) rgb = rgb.Over(SymbolInk(ref p), Symbols(ref p));

                // Where one biome meets another, a thin band in the darker of the two fills,
                // darkened further — so the two colours read as touching rather than as one
                // field with nothing between them.
                float edge = Ink.BiomeEdge(ref p, 1.1f);
                if (edge > 0f)
                {
                    Rgb a = Fill[p.B1], b = Fill[p.B2];
                    // The darker fill is picked by its channel sum, then darkened to 72%.
                    Rgb dark = (a.R + a.G + a.B < b.R + b.G + b.B ? a : b).Scale(0.72f);
                    rgb = rgb.Over(dark, edge * 0.85f);
                }
            }

            float coast = MathX.Line(p.CoastPx, 1f);
            if (coast > 0f) rgb = rgb.Over(CoastC, coast);
            return rgb;
        }

        private static Rgb SymbolInk(ref Px p)
        {
            Rgb fill = Fill[p.B1];
            return fill.Scale(0.62f);
        }

        // A small symbol around the nearest scattered point, chosen by biome.
        private static float Symbols(ref Px p)
        {
            float ax, az, value;
            Ink.NearestPoint(ref p, 30f, 91, out ax, out az, out value);
            float dx = (p.Wx - ax) / p.MetersPerPx / 1.5f, dz = (p.Wz - az) / p.MetersPerPx / 1.5f;

            const float h = 6f;            // half-size of the symbol square, in texels
            if (MathX.Abs(dx) > h || MathX.Abs(dz) > h) return 0f;

            int biome = p.B1;
            // Biomes 4 and 8 draw firs, only on slopes of 0.5 and up and for points whose value is
            // at most 0.35.
            if (biome == 4 || biome == 8)
            {
                // A fir, on steeper ground only.
                if (p.Slope < 0.5f || value > 0.35f) return 0f;
                float across = MathX.Abs(dx);
                const float height = 4f;
                float side = height - across * 1.2f;
                // Beyond the height the fir's sides have no width left.
                if (across >= height) return 0f;
                return MathX.Line(MathX.Abs(dz - side) * 0.7f * 1.5f, 1.4f) * 0.85f;
            }

            if (biome == 3)
            {
                // Three strokes fanning out by k, with a short base line under them.
                if (value > 0.6f) return 0f;
                float v = 0f;
                if (dz > -0.5f && dz < 3.5f)
                    for (int k = -1; k <= 1; k++)
                        v = Math.Max(v, MathX.Line(MathX.Abs(dx - k * 2.2f - dz * k * 0.35f) * 1.5f, 1.2f));
                v = Math.Max(v, MathX.Abs(dx) < 4f ? MathX.Line(MathX.Abs(dz + 0.6f) * 1.5f, 1.2f) : 0f);
                return v * 0.7f;
            }

            // A low clubbed tree, on the dense fields: a broad crown over a plain stem.
            if (p.Forest > 0.55f || biome == 2)
            {
                if (value > 0.45f) return 0f;
                float up = dz + 2f;
                float cw = MathX.Clamp((6f - up) * 0.38f, 0f, 2.2f);
                float arms = up > 0f && up < 6f ? MathX.Line(MathX.Abs(MathX.Abs(dx) - cw) * 1.5f, 1.3f) : 0f;
                float cap = up > -1.5f && up < 0.2f ? MathX.Line(MathX.Abs(dx) * 1.5f, 1.2f) : 0f;
                float stem = up > -0.4f && up < 0.4f && MathX.Abs(dx) < 2.2f
                    ? MathX.Line(MathX.Abs(up) * 1.5f, 1.2f) : 0f;
                float tree = Math.Max(arms, Math.Max(cap, stem));
                return tree * 0.8f;
            }
            return 0f;
        }

        public override bool Path(PathKind kind, ref Px p, out PathLook look)
        {
            if (!PathOwn(kind, out look)) return false;
            look.Halo = Rgb.Hex(0xF5F3EE);     // a pale band so paths read clear of the fields
            look.HaloA = 0.6f;
            return true;
        }
        private static bool PathOwn(PathKind kind, out PathLook look)
        {
            switch (kind)
            {
                case PathKind.Dirt:
                    look = PathLook.Of(Rgb.Hex(0xD8B98A), 0.9f, Rgb.Hex(0x9C7A4E), 0.6f);    // muted worn-path sheet on flat hues
                    return true;
                case PathKind.Paved:
                    look = PathLook.Of(Rgb.Hex(0xFFFFFF), 0.95f, Rgb.Hex(0x6A6E75), 0.9f);   // white, steel seams: reads clear of every field
                    return true;
                case PathKind.Cultivated:
                    look = PathLook.Of(Rgb.Hex(0xE9DF9E), 0.85f, Rgb.Hex(0xBFAF60), 0.4f); // pale field, hairline edge
                    return true;
                default: look = new PathLook(); return false;
            }
        }

        // ── The region edge and the fog ───────────────────────────────────────────────────

        public override Rgb FogPaint(ref Px p)
        {
            // Plate paper with one small muted dot at every cell of a seven-pixel grid.
            Rgb bg = Ink.Paper(ref p, PlateLight, PlateDark, 0.7f, 57);
            float pitch = 7f;
            float gx = p.Wx / (p.MetersPerPx * pitch);
            float gz = p.Wz / (p.MetersPerPx * pitch);
            // Offsets from the cell centre in texels, each within -3.5 to 3.5.
            float cx = (gx - MathX.Floor(gx) - 0.5f) * pitch;
            float cz = (gz - MathX.Floor(gz) - 0.5f) * pitch;
            float dist = MathX.Sqrt(cx * cx + cz * cz);
            return bg.Over(FogDot, MathX.Line(dist, 1.2f) * 0.5f);
        }

        public override float Frame(ref Px p, out Rgb color)
        {
            // The world edge as a hairline in the coastline ink.
            color = CoastC;
            return MathX.Line(MathX.Abs(p.WorldR - Painter.WorldEdge) / p.MetersPerPx, 1.2f) * 0.8f;
        }

        /// <summary>
        /// A flat colour, with no grain.
        /// </summary>
        public override Rgb Margin(ref Px p) { return MarginC; }

        public override float FogAmount(float open, float step)
        {
            // A soft fade instead of a hard edge.
            return MathX.Clamp01((0.8f - open) / Math.Max(0.35f * step, 0.01f) + 0.5f);
        }

        public override float FogNear(float distTexels, float step)
        {
            // A soft fade into the fog edge.
            return MathX.Clamp01((0.3f - distTexels) / Math.Max(step, 0.01f) + 0.5f);
        }

        public override float FogRim(float fog, float step, out Rgb color)
        {
            // A line that peaks where the fog is half drawn.
            color = Rgb.Hex(0x8E939A);
            if (fog <= 0f || fog >= 1f) return 0f;
            // A triangle, 0.6 at fog 0.5 and falling to zero at both ends.
            return (1f - MathX.Abs(fog - 0.5f) * 2f) * 0.6f;
        }
    }
}
