using PeldeBex.Cartographer.Map;

namespace PeldeBex.Cartographer.Render;

/// <summary>
/// The night map style: a dark ground over the biome tints, hill shading, contour lines,
/// glowing lava and a bright shore halo; the water is a depth gradient with faint depth lines.
/// </summary>
internal sealed class Night : Style
{
    public override MapStyle Id => MapStyle.Night;

    /// <summary>The ground plate under the biome tints.</summary>
    private static readonly Rgb Ground = Rgb.Hex(0x10141B);
    /// <summary>The biome tints keyed over the ground.</summary>
    private static readonly Rgb[] Tint = Styles.Palette(
        0x2E2C24, 0x26332A, 0x1A2A22, 0x2B2C20, 0x454B54, 0x3B3526,
        0x2F2938, 0x3E211C, 0x4D555E);
    private static readonly Rgb DeepSea = Rgb.Hex(0x081220);
    private static readonly Rgb ShallowSea = Rgb.Hex(0x10233A);
    /// <summary>The shore halo, on the water and the land side alike.</summary>
    private static readonly Rgb Glow = Rgb.Hex(0x6FE7FF);
    private static readonly Rgb ContourC = Rgb.Hex(0x3FA7A8);
    private static readonly Rgb LavaC = Rgb.Hex(0xFF7A2A);
    private static readonly Rgb FogC = Rgb.Hex(0x020305);
    private static readonly Rgb Star = Rgb.Hex(0x3A4250);
    /// <summary>The 1000 m world grid.</summary>
    private static readonly Rgb GridC = Rgb.Hex(0x1E2A38);
    /// <summary>The ring where the fog starts, at 10500 m.</summary>
    private static readonly Rgb Ring = Rgb.Hex(0x3C6E82);
    /// <summary>The margin plate.</summary>
    private static readonly Rgb MarginC = Rgb.Hex(0x080A0F);

    public override Rgb Land(ref Px p)
    {
        Rgb land;
        if (p.Water)
        {
            // Shallow to deep over the first 50 m.
            var c = Rgb.Lerp(ShallowSea, DeepSea, MathX.SmoothStep(0, 50, p.Depth));
            // dc and fw both divide by DepthGrad, so a near-flat bottom skips the depth lines
            // instead of dividing by almost zero.
            if (p.DepthGrad > 0.001f)
            {
                // Depth lines every 10 m, faded out where they would crowd.
                float seam = p.Depth / 10f;
                // Distance from the nearest 10 m depth line, turned into screen distance through
                // the depth gradient and step. At 23 m depth the seam is 2.3, its nearest whole is
                // 2, so the gap is 0.3 × 10 = 3 m of depth.
                float dc = MathX.Abs(seam - MathX.Floor(seam + 0.5f)) * 10f / p.DepthGrad / p.Step;
                // Screen spacing between neighbouring depth lines: lines closer than 3 get no
                // weight, and they reach full weight from 6 up.
                float fw = 10f / p.DepthGrad / p.Step;
                c = c.Over(ContourC, MathX.Line(dc, 0.6f) * 0.12f * MathX.SmoothStep(3f, 6f, fw));
            }

            // The shore halo: a tight pool at the waterline and a wider, softer reach beneath.
            float k = MathX.Exp(-p.CoastPx * p.CoastPx / 18f) * 0.35f + MathX.Exp(-p.CoastM / 90f) * 0.12f;
            // k is largest at the waterline, 0.35 + 0.12 = 0.47, so the halo adds at most 0.235 of
            // Glow.
            c = c.Add(Glow, k * 0.5f);
            land = c;
        }
        else
        {
            // The ground plate over the biome stamp, the forest tint, then the hill shade.
            land = Ground.Over(Ink.Biome(Tint, ref p), 0.85f);
            land = land.Over(Rgb.Hex(0x0E1E14), p.Forest * 0.35f);
            // The clamp keeps the hill shade between 0.55 and 1.5, whatever Shade returns.
            land = land.Scale(MathX.Clamp(Ink.Shade(ref p, 0.55f, 1.8f), 0.55f, 1.5f));

            // Contours every 10 m, the major ones stronger.
            float cw = Ink.Contour(ref p, p.H, p.Slope * 12f, 10f, 5, 0.7f, 1.2f, out bool major);
            if (cw > 0f) land = land.Over(ContourC, cw * (major ? 0.7f : 0.32f));
            // Finer contour lines, lighter.
            float cw2 = Ink.HalfContour(ref p, 10f, 0.65f);
            if (cw2 > 0f) land = land.Over(ContourC, cw2 * 0.22f);

            // Lava: keyed in, then lit additively.
            if (p.Lava > 0.3f)
            {
                // The gate at 0.3 sits below the fade's start at 0.35, so lava between them gives
                // f = 0 and the ramp begins at 0.35.
                float f = MathX.SmoothStep(0.35f, 0.75f, p.Lava);
                land = land.Over(LavaC, f * 0.9f);
                // The additive pass comes after the keying, so fully keyed lava still lights up
                // past LavaC.
                land = land.Add(LavaC, f * 0.15f);
            }
        }

        // The shore line, drawn over both sides of the coast.
        float halo = MathX.Line(p.CoastPx, 1.3f);
        // This sits after both branches, so the same line crosses the coast from the water and the
        // land side.
        if (halo > 0f) land = land.Over(Glow, halo * 0.85f);
        return land;
    }

    public override bool Path(PathKind kind, ref Px p, out PathLook look)
    {
        if (!PathOwn(kind, out look)) return false;
        // The halo matches the Ground plate.
        look.Halo = Ground;
        look.HaloA = 0.75f;
        return true;
    }

    /// <summary>The dirt, paved and cultivated hues — all night values.</summary>
    private static bool PathOwn(PathKind kind, out PathLook look)
    {
        switch (kind)
        {
            case PathKind.Dirt:
                look = PathLook.Of(Rgb.Hex(0x5A4128), 0.55f, Rgb.Hex(0xE0A060), 0.5f); return true;
            case PathKind.Paved:
                look = PathLook.Of(Rgb.Hex(0x3A4250), 0.8f, Rgb.Hex(0xA8C8D8), 0.7f); return true;
            case PathKind.Cultivated:
                look = PathLook.Of(Rgb.Hex(0x2E3A1E), 0.6f, Rgb.Hex(0x7FA050), 0.35f);
                look.Furrows = 1.2f; look.FurrowInk = Rgb.Hex(0x4A5A30); look.FurrowA = 0.35f;
                return true;
            default:
                // An out value is required even when nothing matches; false tells the caller this
                // style has no look for the kind.
                look = default;
                return false;
        }
    }

    public override Rgb FogPaint(ref Px p)
    {
        // The fog's paper, speckled with stars where the nearest scattered point rolls high.
        float d = Ink.NearestPoint(ref p, 11f, 97, out float starX, out float starZ, out float roll);
        // Only rolls above 0.82 give a star, and the weight grows with the excess: a roll of 0.92
        // gives half the line strength.
        float star = roll > 0.82f ? MathX.Line(d, 1.1f) * (roll - 0.82f) * 5f : 0f;
        return Rgb.Lerp(Ink.Paper(ref p, Rgb.Hex(0x05070B), Rgb.Hex(0x0B0E15), 0.9f, 71), Star, MathX.Clamp01(star));
    }

    public override float Frame(ref Px p, out Rgb color)
    {
        // The 1000 m world grid inside the fog's edge, and the ring where the fog starts.
        color = GridC;
        float a = 0;
        // Screen distance to the nearest 1000 m grid line. Wx = 2300 is 300 m off the 2000 m line,
        // divided by MetersPerPx.
        float gx = MathX.Abs(p.Wx / 1000f - MathX.Floor(p.Wx / 1000f + .5f)) * 1000f / p.MetersPerPx;
        float gz = MathX.Abs(p.Wz / 1000f - MathX.Floor(p.Wz / 1000f + .5f)) * 1000f / p.MetersPerPx;
        if (p.WorldR < Painter.WorldEdge)
        {
            // The grid fades in as its lines go from 8 to 20 px apart, so zoomed out it vanishes.
            a = MathX.Line(System.Math.Min(gx, gz), .7f) * .5f * MathX.SmoothStep(8, 20, 1000f / p.MetersPerPx);
        }

        // The ring is drawn on both sides of 10500 m, including beyond the grid's cut-off.
        float wr = MathX.Line(MathX.Abs(p.WorldR - Painter.WorldEdge) / p.MetersPerPx, 1.3f);
        if (wr > a)
        {
            color = Ring;
            return wr;
        }

        return a;
    }

    public override Rgb Margin(ref Px p) => MarginC;

    public override float FogRim(float fog, float step, out Rgb color)
    {
        color = Ring;
        // Written as a negation so a NaN fog also returns 0.
        if (!(fog > 0.05f && fog < 1f)) return 0f;
        // Zero at 0.05 and at 1, rising to 0.5 where the two smoothsteps meet at 0.7.
        return MathX.SmoothStep(0.05f, 0.7f, fog) * (1f - MathX.SmoothStep(0.7f, 1f, fog)) * 0.5f;
    }
}
