using System;
using PeldeBex.Cartographer.Map;

namespace PeldeBex.Cartographer.Render
{
    /// <summary>
    /// One rectangle of output to paint; filled in by MapStyler, painted by Painter.Paint.
    /// </summary>
    internal sealed class PaintJob
    {
        public MapData Map;
        public byte[] Open;          // Map.Size * Map.Size, the game's explored state: 255 explored, 0 not
        public Style Style;
        public PathSnapshot Paths;   // null: draw no paths
        public int Width, Height;    // output pixels
        public float X0, Y0;         // texel coordinate of the output's lower-left corner
        public float Step;           // texels per output pixel (1 = whole map, < 1 zoomed tiles)
        public byte[] Rgba;          // Width*Height*4, row 0 at the bottom; written by Paint
        public byte[] Fog;           // Width*Height; written by Paint: how much fog was painted, 0..255
    }

    internal static class Painter
    {
        /// <summary>The world's edge, metres from its centre, where the styles draw their frame.</summary>
        public const float WorldEdge = 10500f;

        /// <summary>
        /// Texels from the biome line per unit of atanh(lead). The lead is the margin of one
        /// Gaussian share over the other, erf(d / (sigma * sqrt 2)) with sigma about 2.28 texels
        /// (the 2.2 window and the sampler's spline); atanh of it matches at the line, where the
        /// line is drawn, and runs on past the window's reach.
        /// </summary>
        private const float LeadTexels = 2.86f;

        /// <summary>A path cell covers the metre around its vertex, so a path's edge is half a metre out.</summary>
        private const float PathHalf = 0.5f;

        /// <summary>
        /// Paints the rows of the job across PaintPool. Pixel (i, j) samples texel coordinate
        /// (X0 + (i + 0.5) * Step, Y0 + (j + 0.5) * Step). Beyond the world's edge it paints the
        /// style's margin; inside it the ground, the paths when Paths is set, and the fog as the
        /// fog hooks shape it from Open; the frame goes on top of both. Fog gets the fog amount
        /// everywhere, the margin included.
        /// </summary>
        public static void Paint(PaintJob job)
        {
            MapData map = job.Map;
            int w = job.Width, h = job.Height;
            float half = map.HalfSize, ps = map.PixelSize;
            // The paths are read only when a zone of them lies near the rectangle.
            bool paths = job.Paths != null && job.Paths.Touches((job.X0 - half) * ps, (job.Y0 - half) * ps,
                (job.X0 + w * job.Step - half) * ps, (job.Y0 + h * job.Step - half) * ps);
            PaintPool.Rows(h, j => Row(job, j, paths));
        }

        private static void Row(PaintJob job, int j, bool paths)
        {
            MapData map = job.Map;
            Style style = job.Style;
            float step = job.Step, ps = map.PixelSize, half = map.HalfSize;
            float ty = job.Y0 + (j + 0.5f) * step;
            var cursor = new PathCursor();
            var p = new Px { Step = step, MetersPerPx = ps * step, Wz = (ty - half) * ps };
            byte[] rgba = job.Rgba;
            int o = j * job.Width;
            for (int i = 0; i < job.Width; i++, o++)
            {
                float tx = job.X0 + (i + 0.5f) * step;
                p.Wx = (tx - half) * ps;
                p.WorldR = MathX.Sqrt(p.Wx * p.Wx + p.Wz * p.Wz);

                float fog = MathX.Clamp01(Math.Max(style.FogAmount(map.SampleByte(job.Open, tx, ty), step),
                    style.FogNear(FogDistance(job.Open, map.Size, tx, ty), step)));
                // How much of the pixel lies beyond the world's edge.
                float outside = MathX.Clamp01((p.WorldR - WorldEdge) / p.MetersPerPx + 0.5f);
                Rgb rgb = default;
                if (outside < 1f)
                {
                    // Under full fog the ground is never seen, so it is not sampled either.
                    if (fog < 1f)
                    {
                        Sample(map, style, tx, ty, ref p);
                        rgb = style.Land(ref p);
                        if (paths) rgb = Path(job.Paths, style, ref p, ref cursor, rgb);
                    }
                    if (fog > 0f) rgb = rgb.Over(style.FogPaint(ref p), fog);
                    float rim = style.FogRim(fog, step, out Rgb rimColor);
                    if (rim > 0f) rgb = rgb.Over(rimColor, rim);
                }
                if (outside > 0f) rgb = outside >= 1f ? style.Margin(ref p) : rgb.Over(style.Margin(ref p), outside);
                float frame = style.Frame(ref p, out Rgb frameColor);
                if (frame > 0f) rgb = rgb.Over(frameColor, frame);

                rgba[o * 4] = MathX.ToByte(rgb.R);
                rgba[o * 4 + 1] = MathX.ToByte(rgb.G);
                rgba[o * 4 + 2] = MathX.ToByte(rgb.B);
                rgba[o * 4 + 3] = 255;
                job.Fog[o] = MathX.ToByte(fog);
            }
        }

        /// <summary>
        /// Texels from (tx, ty) to the nearest unexplored texel's square, 0 inside one. Only the
        /// 5 x 5 texels around are looked at, so 2 stands for 2 or more.
        /// </summary>
        private static float FogDistance(byte[] open, int size, float tx, float ty)
        {
            int cx = MathX.Floor(tx), cy = MathX.Floor(ty);
            float best = 4f;
            for (int y = Math.Max(0, cy - 2); y <= Math.Min(size - 1, cy + 2); y++)
            {
                float dy = ty < y ? y - ty : (ty > y + 1 ? ty - y - 1 : 0f);
                int row = y * size;
                for (int x = Math.Max(0, cx - 2); x <= Math.Min(size - 1, cx + 2); x++)
                {
                    if (open[row + x] >= 128) continue;
                    float dx = tx < x ? x - tx : (tx > x + 1 ? tx - x - 1 : 0f);
                    if (dx * dx + dy * dy < best) best = dx * dx + dy * dy;
                }
            }
            return MathX.Sqrt(best);
        }

        /// <summary>Fills the sampled fields of p at texel coordinate (tx, ty).</summary>
        private static void Sample(MapData map, Style style, float tx, float ty, ref Px p)
        {
            float ps = map.PixelSize;
            map.Sample(map.Relief, tx, ty, out p.H, out float gx, out float gz);
            float g = MathX.Sqrt(gx * gx + gz * gz);   // metres of height a texel
            p.Gx = gx / ps;
            p.Gz = gz / ps;
            p.Slope = g / ps;
            p.Water = p.H < MapData.WaterLevel;
            p.Depth = p.DepthGrad = 0f;

            // Texels to the relief's waterline, to first order: the shore on either side, where
            // it is near.
            float coast = g > 1e-4f ? Math.Min(MathX.Abs(p.H - MapData.WaterLevel) / g, MapData.CoastCap) : MapData.CoastCap;
            if (p.Water)
            {
                map.Sample(map.Bathy, tx, ty, out float bathy, out _, out _);
                p.Depth = Math.Max(0f, MapData.WaterLevel - bathy);
                if (style.WantsDepthGradient)
                {
                    map.SmoothGradient(map.Bathy, tx, ty, out float dx, out float dz);
                    p.DepthGrad = MathX.Sqrt(dx * dx + dz * dz);
                }
                // Out to sea the scanned distance; within a texel or two of the shore the
                // waterline's own, so the coast meets the land side without a step.
                coast = MathX.Lerp(coast, map.SampleCoast(tx, ty), MathX.SmoothStep(1f, 2f, coast));
            }
            p.CoastM = coast * ps;
            p.CoastPx = coast / p.Step;

            p.Forest = map.SampleByte(map.Forest, tx, ty);
            p.Mist = map.SampleByte(map.Mist, tx, ty);
            p.Lava = map.SampleByte(map.Ash, tx, ty);

            map.SampleBiome(tx, ty, out int b1, out int b2, out float lead);
            // An index past the palettes reads as the first biome.
            p.B1 = (uint)b1 < MapData.BiomeCount ? b1 : 0;
            p.B2 = (uint)b2 < MapData.BiomeCount ? b2 : p.B1;
            float l = MathX.Clamp(lead, 0f, 0.995f);
            p.BEdgePx = p.B1 == p.B2 ? 1e4f : LeadTexels * 0.5f * (float)Math.Log((1f + l) / (1f - l)) / p.Step;
        }

        /// <summary>
        /// The recorded paths over the ground. The kind whose cell holds the nearest vertex owns
        /// the pixel, else the nearest kind; the style's look is laid on as its halo, the fill,
        /// furrows on fields and the edge.
        /// </summary>
        private static Rgb Path(PathSnapshot paths, Style style, ref Px p, ref PathCursor cursor, Rgb rgb)
        {
            paths.Distance(p.Wx, p.Wz, ref cursor, out float dirt, out float field, out float paved);
            float m = p.MetersPerPx, perM = 1f / m;
            float halo = Math.Max(0.8f, 2f * m);   // the halo's reach past the edge, metres
            float near = Math.Min(dirt, Math.Min(field, paved));
            if (near > PathHalf + halo + m) return rgb;

            PathKind kind = paths.At(MathX.Floor(p.Wx + 0.5f), MathX.Floor(p.Wz + 0.5f), ref cursor);
            float d;
            if (kind == PathKind.Dirt) d = dirt;
            else if (kind == PathKind.Paved) d = paved;
            else if (kind == PathKind.Cultivated) d = field;
            else
            {
                // On a tie paving wins over fields, and fields over dirt.
                kind = paved <= near ? PathKind.Paved : field <= near ? PathKind.Cultivated : PathKind.Dirt;
                d = near;
            }
            if (!style.Path(kind, ref p, out PathLook look)) return rgb;

            rgb = rgb.Over(look.Halo, look.HaloA * (1f - MathX.SmoothStep(PathHalf, PathHalf + halo, d)));
            // A path narrower than a pixel fades by its width.
            float fill = MathX.Line(d * perM, 2f * PathHalf * perM);
            rgb = rgb.Over(look.Fill, look.FillA * fill);
            if (look.Furrows > 0f && fill > 0f)
            {
                // Furrows run along z side by side, each a groove darkest at its centre and
                // gone at Furrows metres either side; they fade out once closer than a few pixels.
                float period = 2f * look.Furrows, u = p.Wx / period;
                float across = MathX.Abs(u - MathX.Floor(u + 0.5f)) * period;
                float furrow = (1f - across / look.Furrows) * MathX.SmoothStep(3f, 6f, period * perM);
                rgb = rgb.Over(look.FurrowInk, look.FurrowA * furrow * fill);
            }
            // The rim shows once the path is a few pixels wide.
            float edge = MathX.Line(MathX.Abs(d - PathHalf) * perM, Math.Max(0.9f, 0.15f * perM)) * MathX.SmoothStep(2f, 6f, perM);
            return rgb.Over(look.Edge, look.EdgeA * edge);
        }
    }
}
