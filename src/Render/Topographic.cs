using PeldeBex.Cartographer.Map;

namespace PeldeBex.Cartographer.Render
{
    /// <summary>
    /// A relief chart: pale paper tints per biome, the relief drawn as slope contours, and
    /// the sea in stepped depth bands, each with its own line.  Snow carries a darker line.
    /// </summary>
    internal sealed class Topographic : Style
    {
        // By biome index: Ocean, Meadows, Black Forest, Swamp, Mountain, Plains, Mistlands, Ashlands, Deep North.
        private static readonly Rgb[] Tint = Styles.Palette(
            0xE8E0C8, 0xE6EBCF, 0xDCE3C8, 0xDAD8BC, 0xEDEBE6,
            0xF1E7C4, 0xE1DCE6, 0xE6D3CA, 0xF2F6F8);
        private static readonly Rgb Wood     = Rgb.Hex(0xBFD6A6);
        private static readonly Rgb MistWood = Rgb.Hex(0xC9C3D6);
        private static readonly Rgb Contour     = Rgb.Hex(0x9A6A3E);
        private static readonly Rgb SnowContour = Rgb.Hex(0x7F9FB8);
        private static readonly Rgb Lava        = Rgb.Hex(0xE0663A);
        private static readonly Rgb Shallow  = Rgb.Hex(0xCFE4EE);
        private static readonly Rgb Deep     = Rgb.Hex(0x7FA9C8);
        private static readonly Rgb DepthLine= Rgb.Hex(0x6E9CBF);
        private static readonly Rgb Coast    = Rgb.Hex(0x2F5B86);
        private static readonly Rgb FogA     = Rgb.Hex(0xDCDCDA);
        private static readonly Rgb FogB     = Rgb.Hex(0xCFD0D0);
        private static readonly Rgb Grid     = Rgb.Hex(0x4D6B8A);
        private static readonly Rgb MarginC  = Rgb.Hex(0xF4F1EA);
        private static readonly Rgb Neat     = Rgb.Hex(0x3B4A5A);

        // The paper sheet under the fog, and the hatch drawn over it.
        private static readonly Rgb SheetLight = Rgb.Hex(0xF1ECDF);
        private static readonly Rgb SheetDark  = Rgb.Hex(0xE2DACA);
        private static readonly Rgb Hatch      = Rgb.Hex(0xBDB4A3);

        public override MapStyle Id { get { return MapStyle.Topographic; } }

        public override Rgb Land(ref Px p)
        {
            Rgb rgb;
            if (p.Water)
            {
                // Depth is drawn in steps rather than a continuous gradient: fixed bands
                // every 8 m between two blues, each with its own contour line.
                float steps = p.Depth / 8f;            // one "step" = 8 m of depth
                // Depth 20 m gives steps = 2.5 and band 2.
                int band = MathX.Floor(steps);         // which band we are in
                // Flat bands, with a narrow fade just below the next.
                float f = MathX.Clamp01(band / 7f);
                // Over the last 15% of a band the colour eases toward the next band's; past band 7
                // it is off because f is already 1.
                float soft = MathX.SmoothStep(0.85f, 1f, steps - band) * (band < 7 ? 1f : 0f);
                rgb = Rgb.Lerp(Shallow, Deep, MathX.Clamp01(f + soft / 7f));

                // Each band's contour — only where the steps are wide enough on screen.
                if (p.DepthGrad > 0.001f && band < 8)
                {
                    // Distance from the nearest 8 m boundary, turned through the depth gradient
                    // and the step into on-screen units.
                    float dist = MathX.Abs(steps - MathX.Floor(steps + 0.5f)) * 8f / p.DepthGrad / p.Step;
                    float line = 8f / p.DepthGrad / p.Step;        // px per step
                    // The lines fade out when neighbouring boundaries fall less than 3 to 6 units
                    // apart, so they never crowd into a solid tone.
                    rgb = rgb.Over(DepthLine, MathX.Line(dist, 0.6f) * 0.35f * MathX.SmoothStep(3f, 6f, line));
                }
            }
            else
            {
                rgb = Ink.Biome(Tint, ref p);

                // The woods are carried as tones over the biome tint.
                bool snowy = p.B1 == 4 || p.B1 == 8;
                rgb = rgb.Over(Wood,     Crisp(p.Forest, p.Step) * 0.8f);
                rgb = rgb.Over(MistWood, Crisp(p.Mist, p.Step) * 0.6f);

                if (p.Lava > 0.3f)
                {
                    rgb = rgb.Over(Lava, MathX.SmoothStep(0.35f, 0.75f, p.Lava) * 0.85f);
                }

                rgb = rgb.Scale(Ink.Shade(ref p, snowy ? 0.20f : 0.32f, 1.6f));

                // The slope contours: the major lines draw strongest, and snow carries a
                // darker line.
                float contour = Ink.Contour(ref p, p.H, p.Slope * 12f, 10f, 5, 0.75f, 1.35f, out bool major);
                if (contour > 0f)
                {
                    rgb = rgb.Over(snowy ? SnowContour : Contour, contour * (major ? 0.9f : snowy ? 0.7f : 0.55f));
                }

                // A fainter half-contour between the main ones.
                float edge = Ink.HalfContour(ref p, 10f, 0.7f);
                if (edge > 0f) rgb = rgb.Over(snowy ? SnowContour : Contour, edge * 0.5f);
            }

            // The coastline — its own stroke along the waterline.
            float coast = MathX.Line(p.CoastPx, 1.25f);
            // Drawn after both branches, so the coast stroke lies over land and sea alike.
            if (coast > 0f) rgb = rgb.Over(Coast, coast * 0.95f);

            return rgb;
        }

        /// <summary>A crisp tree mask from a coverage amount, softened by the step size.</summary>
        private static float Crisp(float m, float step)
        {
            // The ramp spans width around m = 0.5; at step 0.5 the width is 0.3, so m = 0.65
            // already gives the full mask.
            float width = MathX.Clamp(step * 0.6f, 0.04f, 0.5f);
            return MathX.Clamp01((m - 0.5f) / width + 0.5f);
        }

        public override bool Path(PathKind kind, ref Px p, out PathLook look)
        {
            if (!PathOwn(kind, out look)) return false;
            // Same paper as SheetLight, so the strip reads as bare sheet around the path.
            look.Halo = SheetLight;     // the trodden strip lies on the sheet's own light paper
            look.HaloA = 0.75f;
            return true;
        }
        private static bool PathOwn(PathKind kind, out PathLook look)
        {
            switch (kind)
            {
                case PathKind.Dirt:
                    look = PathLook.Of(Rgb.Hex(0xC8A27A), 0.65f, Rgb.Hex(0x8A5A30), 0.8f);   // worn brown path, darker edge
                    return true;
                case PathKind.Paved:
                    look = PathLook.Of(Rgb.Hex(0xDEDBD3), 0.95f, Rgb.Hex(0x3B4A5A), 0.9f);   // pale paving, slate seams
                    return true;
                case PathKind.Cultivated:
                    look = PathLook.Of(Rgb.Hex(0xE6DDA8), 0.65f, Rgb.Hex(0xA89A5A), 0.5f); // warm field, faint edge
                    look.Furrows = 1.2f; look.FurrowInk = Rgb.Hex(0xB3A46A); look.FurrowA = 0.5f;
                    return true;
                default: look = new PathLook(); return false;
            }
        }

        public override Rgb FogPaint(ref Px p)
        {
            // The fogged region is plain paper with a faint diagonal hatch.
            Rgb paper = Ink.Paper(ref p, SheetLight, SheetDark, 0.8f, 41);
            // Wx + Wz is constant along 45° lines; one period is 9 texels of that sum.
            float diag = (p.Wx + p.Wz) / (p.MetersPerPx * 9f);
            // Dividing by √2 turns that into perpendicular distance, so the hatch lines sit about
            // 6.4 texels apart.
            float dist = MathX.Abs(diag - MathX.Floor(diag + 0.5f)) * 9f / 1.41421f;
            return paper.Over(Hatch, MathX.Line(dist, 0.7f) * 0.35f);
        }

        // ── The region edge and the grid ──────────────────────────────────────────────────

        // A faint kilometre graticule inside the world's edge, fading out where the lines
        // would crowd together or spread too far apart.
        public override float Frame(ref Px p, out Rgb color)
        {
            color = Grid;
            float line = 0f;
            // The graticule is drawn only inside the 10 500 m world edge.
            if (p.WorldR < Painter.WorldEdge)
            {
                float gx = MathX.Abs(p.Wx / 1000f - MathX.Floor(p.Wx / 1000f + 0.5f)) * 1000f / p.MetersPerPx;
                float gz = MathX.Abs(p.Wz / 1000f - MathX.Floor(p.Wz / 1000f + 0.5f)) * 1000f / p.MetersPerPx;
                // Fully shown between 20 and 900 texels per km; faded out below 8 and above 1800.
                float lineW = 1000f / p.MetersPerPx;                 // one km, in texels
                line = MathX.Line(System.Math.Min(gx, gz), 0.7f) * 0.22f
                     * MathX.SmoothStep(8f, 20f, lineW) * (1f - MathX.SmoothStep(900f, 1800f, lineW));
            }

            // The world edge: one neat ink circle.
            float edge = MathX.Line(MathX.Abs(p.WorldR - Painter.WorldEdge) / p.MetersPerPx, 1.4f);
            // Where the edge circle is the stronger of the two it takes over both colour and
            // strength.
            if (edge > line) { color = Neat; return edge * 0.9f; }
            return line;
        }

        public override Rgb Margin(ref Px p)
        {
            // Outside the world edge, plain paper.
            return Ink.Paper(ref p, MarginC, SheetDark, 0.5f, 43);
        }

        // ── The inked halo at the mask's soft boundary ────────────────────────────────────

        // A thin darker rim where the fog is partial, so the region edge reads as a line
        // rather than a smudge.
        public override float FogRim(float fog, float step, out Rgb color)
        {
            color = Rgb.Hex(0xA49A86);
            // Zero at fog 0.05 or less and at 1 or more; the two ramps meet at 0.6, where the rim
            // reaches its 0.45 peak.
            if (fog <= 0.05f || fog >= 1f) return 0f;
            return MathX.SmoothStep(0.05f, 0.6f, fog) * (1f - MathX.SmoothStep(0.6f, 1f, fog)) * 0.45f;
        }
    }
}
