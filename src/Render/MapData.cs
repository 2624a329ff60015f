using System;

namespace PeldeBex.Cartographer.Render
{
    /// <summary>
    /// The decoded map masks, resampled to the same size and smoothed, with the samplers the
    /// renderer reads them through.
    /// </summary>
    internal sealed class MapData
    {
        /// <summary>
        /// Biome bytes at or above this count add nothing to the window blend in SmoothBiomes.
        /// </summary>
        public const int BiomeCount = 9;
        /// <summary>The waterline height.</summary>
        public const float WaterLevel = 30f;

        /// <summary>The height floor: heights below it are raised to it.</summary>
        public const float ReliefFloor = 12f;

        /// <summary>
        /// Width and height in texels. Every per-texel array holds Size*Size entries in y*Size + x
        /// order.
        /// </summary>
        public readonly int Size;
        public readonly float PixelSize;

        /// <summary>Height &gt;= 12, smoothed sigma 0.75.</summary>
        public readonly float[] Relief;
        /// <summary>Height capped at 40 and smoothed sigma 1.6.</summary>
        public readonly float[] Bathy;

        /// <summary>The primary biome index, one byte each.</summary>
        public readonly byte[] Biome;
        /// <summary>The boundary biome to show it against; == Biome in the interior.</summary>
        public readonly byte[] Biome2;
        /// <summary>Where the boundary runs: 255 inside a biome, 0 dead on the line.</summary>
        public readonly byte[] Lead;

        public readonly byte[] Forest;
        public readonly byte[] Mist;
        public readonly byte[] Ash;

        /// <summary>Texels to the nearest shore, below the waterline, quantized to 1/64.
        /// Land stays 0. Capped at 40.</summary>
        public readonly ushort[] Coast;
        /// <summary>
        /// Stored distance is texels * 64, rounded. For example, 2.5 texels is stored as 160, and
        /// the cap of 40 is stored as 2560, which fits a ushort.
        /// </summary>
        public const float CoastScale = 64f;
        public const float CoastCap = 40f;

        private MapData(int size, float pixelSize, float[] relief, float[] bathy,
            byte[] biome, byte[] biome2, byte[] lead, byte[] forest, byte[] mist, byte[] ash, ushort[] coast)
        {
            Size = size;
            PixelSize = pixelSize;
            Relief = relief;
            Bathy = bathy;
            Biome = biome;
            Biome2 = biome2;
            Lead = lead;
            Forest = forest;
            Mist = mist;
            Ash = ash;
            Coast = coast;
        }

        /// <summary>Half the map's width in texels.</summary>
        public float HalfSize
        {
            get { return Size * 0.5f; }
        }

        /// <summary>
        /// Build from the already-decoded masks. Index order is y*size + x throughout.
        /// </summary>
        public static MapData Build(int size, float pixelSize, float[] height,
            byte[] biome, byte[] forest, byte[] mist, byte[] ash)
        {
            int n = size * size;
            if (height == null || height.Length != n) throw new ArgumentException("height has the wrong length");
            if (biome == null || biome.Length != n || forest == null || forest.Length != n
                || mist == null || mist.Length != n || ash == null || ash.Length != n)
                throw new ArgumentException("a mask has the wrong length");

            // Height, in two fields: relief (floored at 12), then bathymetry (capped at 40)
            float[] floored = new float[n];
            float[] capped = new float[n];
            for (int i = 0; i < n; i++)
            {
                float h = height[i];
                // Relief is floored at 12 and bathymetry is capped at 40. Heights above 40
                // therefore add no more than 40 to the smoothed bathymetry near the shore.
                floored[i] = h < ReliefFloor ? ReliefFloor : h;
                capped[i] = h > CoastCap ? CoastCap : h;
            }
            // Scratch space shared by every smoothing pass. Each pass writes all of it before
            // reading, so reuse between calls is harmless.
            float[] tmp = new float[n];
            Smooth(floored, tmp, size, ReliefKernel);
            // Both fields are smoothed in place, so from here on floored and capped hold the
            // smoothed values.
            Smooth(capped, tmp, size, BathyKernel);

            SmoothBiomes(biome, size, out byte[] primary, out byte[] second, out byte[] lead);
            byte[] forestB = BlurBytes(forest, tmp, size, MaskKernel);
            byte[] mistB = BlurBytes(mist, tmp, size, MaskKernel);
            byte[] ashB = BlurBytes(ash, tmp, size, MaskKernel);
            // Must run after the relief smoothing: the coast distance is measured on the smoothed
            // relief, not the raw heights.
            ushort[] coast = CoastDistance(floored, size);
            return new MapData(size, pixelSize, floored, capped, primary, second, lead, forestB, mistB, ashB, coast);
        }

        private static byte[] BlurBytes(byte[] src, float[] tmp, int size, float[] k)
        {
            float[] a = new float[src.Length];
            for (int i = 0; i < src.Length; i++) a[i] = src[i];
            Smooth(a, tmp, size, k);
            byte[] outv = new byte[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                // Adding 0.5 before the cast rounds to nearest. The kernel sums to 1, so the clamp
                // only guards float drift.
                float v = a[i] + 0.5f;
                outv[i] = v <= 0f ? (byte)0 : (v >= 255f ? (byte)255 : (byte)v);
            }
            return outv;
        }

        /// <summary>
        /// Where two biomes meet, and how much of each? Around every texel near a boundary an 11x11
        /// Gaussian window is read; the two heaviest biomes are the answer. Only texels within five
        /// texels of a boundary are computed; the rest keep their own biome with a full lead.
        /// </summary>
        public static void SmoothBiomes(byte[] src, int size, out byte[] primary, out byte[] second, out byte[] lead)
        {
            int n = size * size;
            // Texels that are never blended keep their own biome in both outputs, with lead 255.
            primary = (byte[])src.Clone();
            second = (byte[])src.Clone();
            lead = new byte[n];
            for (int i = 0; i < n; i++) lead[i] = 255;

            // The window's weights, sigma 2.2, independent of position: computed once
            float[] w = new float[121];
            float total = 0f;
            for (int dy = -5; dy <= 5; dy++)
                for (int dx = -5; dx <= 5; dx++)
                {
                    // Weight at offset (dx,dy) is exp(-(dx²+dy²)/9.68). The corner (5,5) gets
                    // about 0.0057 of the centre's weight.
                    float v = (float)Math.Exp(-(dx * dx + dy * dy) / (2.0 * 2.2 * 2.2));
                    w[(dy + 5) * 11 + dx + 5] = v;
                    total += v;
                }
            // The weights are normalized to sum 1. With valid indices, s1 - s2 then stays in 0..1.
            for (int i = 0; i < w.Length; i++) w[i] /= total;

            // Which texels need it.
            byte[] need = new byte[n];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int i = y * size + x;
                    byte c = src[i];
                    // A texel is on a boundary when one of its four neighbours has a different
                    // biome.
                    if ((x > 0 && src[i - 1] != c) || (x < size - 1 && src[i + 1] != c)
                        || (y > 0 && src[i - size] != c) || (y < size - 1 && src[i + size] != c))
                        need[i] = 1;
                }
            }
            // Dilating by 5 matches the reach of the 11x11 window. Any texel whose window holds a
            // second biome lies within 5 texels of a boundary texel. The texels left out would
            // blend to their own biome with lead 255 anyway.
            Grow(need, size, 5);

            // The blend, where needed.
            float[] acc = new float[BiomeCount];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int i = y * size + x;
                    if (need[i] == 0) continue;

                    Array.Clear(acc, 0, acc.Length);
                    for (int dy = -5; dy <= 5; dy++)
                    {
                        int yy = y + dy;
                        // Rows and columns past the edge repeat the border texel.
                        if (yy < 0) yy = 0; else if (yy >= size) yy = size - 1;
                        int row = yy * size;
                        int wrow = (dy + 5) * 11 + 5;
                        for (int dx = -5; dx <= 5; dx++)
                        {
                            int xx = x + dx;
                            if (xx < 0) xx = 0; else if (xx >= size) xx = size - 1;
                            int c = src[row + xx];
                            if (c >= BiomeCount) continue; // indices outside the biome table add nothing
                            acc[c] += w[wrow + dx];
                        }
                    }

                    // The two heaviest biomes; with nothing in second place the runner-up is the primary.
                    int b1 = src[i], b2 = src[i];
                    float s1 = -1f, s2 = -1f;
                    for (int c = 0; c < BiomeCount; c++)
                    {
                        float v = acc[c];
                        // The comparison is strict, so on equal weight the lower biome index ranks
                        // first.
                        if (v > s1) { b2 = b1; s2 = s1; b1 = c; s1 = v; }
                        else if (v > s2) { b2 = c; s2 = v; }
                    }
                    if (s2 <= 0f) { b2 = b1; s2 = 0f; }

                    primary[i] = (byte)b1;
                    second[i] = (byte)b2;
                    // Lead is the primary's margin over the runner-up. For example, weights 0.6
                    // and 0.3 give 0.3, stored as 77.
                    lead[i] = (byte)(MathX.Clamp01(s1 - s2) * 255f + 0.5f);
                }
            }
        }

        /// <summary>Dilates a mask in place: a texel is marked if a marked one lies within r texels in x and y.</summary>
        private static void Grow(byte[] m, int size, int r)
        {
            // Dilation is done in two passes: rows into o, then columns back into m. The result is
            // a square neighbourhood, so one marked texel with r = 5 becomes an 11x11 block.
            byte[] o = new byte[m.Length];
            for (int y = 0; y < size; y++)
            {
                // near is the last marked column seen in the scan. The backward pass then picks up
                // marks to the right.
                int near = -1;
                for (int x = 0; x < size; x++)
                {
                    if (m[y * size + x] != 0) near = x;
                    o[y * size + x] = (byte)(near >= 0 && x - near <= r ? 1 : 0);
                }
                near = -1;
                for (int x = size - 1; x >= 0; x--)
                {
                    if (m[y * size + x] != 0) near = x;
                    if (near >= 0 && near - x <= r) o[y * size + x] = 1;
                }
            }
            for (int x = 0; x < size; x++)
            {
                int near = -1;
                for (int y = 0; y < size; y++)
                {
                    if (o[y * size + x] != 0) near = y;
                    m[y * size + x] = (byte)(near >= 0 && y - near <= r ? 1 : 0);
                }
                near = -1;
                for (int y = size - 1; y >= 0; y--)
                {
                    if (o[y * size + x] != 0) near = y;
                    if (near >= 0 && near - y <= r) m[y * size + x] = 1;
                }
            }
        }

        /// <summary>
        /// Distance from every submerged texel to the nearest shore. Submerged texels next to land
        /// seed the scan with the shoreline crossing, moved along the relief gradient by
        /// (30 - relief) / |gradient|; two sweeps then carry the nearest crossing to the rest.
        /// </summary>
        public static ushort[] CoastDistance(float[] relief, int size)
        {
            int n = size * size;
            float[] px = new float[n], py = new float[n]; // nearest shore, refined to the crossing
            bool[] has = new bool[n];

            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                int i = y * size + x;
                float h = relief[i];
                // Land texels get no distance and stay 0.
                if (h >= WaterLevel) continue;
                float l = relief[y * size + (x > 0 ? x - 1 : x)];
                float r = relief[y * size + (x < size - 1 ? x + 1 : x)];
                float u = relief[(y > 0 ? y - 1 : y) * size + x];
                float d = relief[(y < size - 1 ? y + 1 : y) * size + x];
                // Only submerged texels with a land neighbour seed the scan. At the map edge the
                // clamped neighbour is the texel itself, which is submerged.
                if (l < WaterLevel && r < WaterLevel && u < WaterLevel && d < WaterLevel) continue;

                // pixel centers throughout, so the gradient's sense survives
                float gx = (r - l) * 0.5f;
                float gy = (d - u) * 0.5f;
                float mag = (float)Math.Sqrt(gx * gx + gy * gy);
                float crx = x + 0.5f, cry = y + 0.5f;
                if (mag > 0.001f)
                {
                    // The gradient points uphill, toward land. For example, h = 28 with |g| = 4
                    // moves the seed 0.5 texel toward the crossing.
                    float t = (WaterLevel - h) / mag; // how far the surface has to travel to cross 30
                    // For example, h = 20 with |g| = 2 would give 5 texels; the move is held at
                    // 1.5.
                    if (t > 1.5f) t = 1.5f;           // a near-zero gradient; don't fling it away
                    crx += gx / mag * t;
                    cry += gy / mag * t;
                }
                px[i] = crx; py[i] = cry; has[i] = true;
            }

            // Each texel takes the nearest crossing among neighbours its pass has already visited,
            // first top-left to bottom-right, then the reverse. Land texels never hold a crossing,
            // so shores only travel through water.
            Sweep(relief, size, px, py, has, forward: true);
            Sweep(relief, size, px, py, has, forward: false);

            ushort[] outv = new ushort[n];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                int i = y * size + x;
                if (relief[i] >= WaterLevel) continue;
                // Water that no crossing reached, such as a map with no land, gets the cap: 40,
                // stored as 2560.
                float d = CoastCap;
                if (has[i])
                {
                    float dx = px[i] - (x + 0.5f), dy = py[i] - (y + 0.5f);
                    d = (float)Math.Sqrt(dx * dx + dy * dy);
                    if (d > CoastCap) d = CoastCap;
                }
                outv[i] = (ushort)(d * CoastScale + 0.5f);
            }
            return outv;
        }

        private static void Sweep(float[] relief, int size, float[] px, float[] py, bool[] has, bool forward)
        {
            int y0 = forward ? 0 : size - 1, y1 = forward ? size : -1, dy = forward ? 1 : -1;
            for (int y = y0; y != y1; y += dy)
            {
                int x0 = forward ? 0 : size - 1, x1 = forward ? size : -1, dx = forward ? 1 : -1;
                for (int x = x0; x != x1; x += dx)
                {
                    int i = y * size + x;
                    if (relief[i] >= WaterLevel) continue;
                    float cx = x + 0.5f, cy = y + 0.5f;
                    float best = has[i] ? Sq(px[i] - cx, py[i] - cy) : float.MaxValue;
                    // the neighbours this pass has already visited
                    Try(size, x - dx, y, cx, cy, px, py, has, ref best, i);
                    Try(size, x, y - dy, cx, cy, px, py, has, ref best, i);
                    Try(size, x - dx, y - dy, cx, cy, px, py, has, ref best, i);
                    Try(size, x + dx, y - dy, cx, cy, px, py, has, ref best, i);
                }
                // back along the same row, so a shore can travel against the sweep direction
                for (int x = x1 - dx; x != x0 - dx; x -= dx)
                {
                    int i = y * size + x;
                    if (relief[i] >= WaterLevel) continue;
                    float cx = x + 0.5f, cy = y + 0.5f;
                    float best = has[i] ? Sq(px[i] - cx, py[i] - cy) : float.MaxValue;
                    Try(size, x + dx, y, cx, cy, px, py, has, ref best, i);
                }
            }
        }

        private static float Sq(float a, float b) { return a * a + b * b; }

        private static void Try(int size, int x, int y, float cx, float cy,
            float[] px, float[] py, bool[] has, ref float best, int i)
        {
            if (x < 0 || y < 0 || x >= size || y >= size) return;
            int n = y * size + x;
            if (!has[n]) return;
            float d = Sq(px[n] - cx, py[n] - cy);
            // The neighbour's crossing point is copied, not its distance, so the distance is
            // always measured from this texel's own centre.
            if (d < best) { best = d; px[i] = px[n]; py[i] = py[n]; has[i] = true; }
        }

        /// <summary>
        /// The coast distance in texels, sampled with a Catmull-Rom cubic so it is smooth rather
        /// than block-shaped.
        /// </summary>
        public float SampleCoast(float tx, float ty)
        {
            int size = Size;
            float fx = tx - 0.5f, fy = ty - 0.5f; // texel centers at the integers
            int x0 = MathX.Floor(fx), y0 = MathX.Floor(fy);
            float tux = fx - x0, tvy = fy - y0;

            float a0, a1, a2, a3, b0, b1, b2, b3, c0, c1, c2, c3;
            Weights(tux, out a0, out a1, out a2, out a3, out b0, out b1, out b2, out b3);
            Weights(tvy, out c0, out c1, out c2, out c3, out b0, out b1, out b2, out b3);

            // Indices are clamped, so sampling past the edge extends the border texels outward.
            int xa = Clp(x0 - 1, size), xb = Clp(x0, size), xc = Clp(x0 + 1, size), xd = Clp(x0 + 2, size);
            float s = 0f;
            for (int j = 0; j < 4; j++)
            {
                int row = Clp(y0 - 1 + j, size) * size;
                float h =
                    Coast[row + xa] * a0 + Coast[row + xb] * a1 + Coast[row + xc] * a2 + Coast[row + xd] * a3;
                s += h * (j == 0 ? c0 : j == 1 ? c1 : j == 2 ? c2 : c3);
            }
            // Undoes the 64x quantization, giving texels.
            s /= CoastScale;
            return s < 0f ? 0f : s; // the filter rings negative at the edge of a steep shore
        }

        /// <summary>
        /// Gradient of a per-texel field, by differentiating the cubic B-spline over the 4x4
        /// neighbourhood.
        /// </summary>
        public void SmoothGradient(float[] f, float tx, float ty, out float gx, out float gy)
        {
            // The result is in field units per texel of (tx, ty). B-spline weights are never
            // negative, so this gradient does not ring the way a Catmull-Rom one can.
            int size = Size;
            float fx = tx - 0.5f, fy = ty - 0.5f;
            int x0 = MathX.Floor(fx), y0 = MathX.Floor(fy);
            float tux = fx - x0, tvy = fy - y0;

            float a0, a1, a2, a3, da0, da1, da2, da3, b0, b1, b2, b3, db0, db1, db2, db3;
            BSplineD(tux, out a0, out a1, out a2, out a3, out da0, out da1, out da2, out da3);
            BSplineD(tvy, out b0, out b1, out b2, out b3, out db0, out db1, out db2, out db3);

            int xa = Clp(x0 - 1, size), xb = Clp(x0, size), xc = Clp(x0 + 1, size), xd = Clp(x0 + 2, size);
            float du = 0f, dv = 0f;
            for (int j = 0; j < 4; j++)
            {
                int row = Clp(y0 - 1 + j, size) * size;
                float p = f[row + xa], q = f[row + xb], r = f[row + xc], s = f[row + xd];
                float rowVal = p * a0 + q * a1 + r * a2 + s * a3;
                float rowDer = p * da0 + q * da1 + r * da2 + s * da3;
                float w = j == 0 ? b0 : j == 1 ? b1 : j == 2 ? b2 : b3;
                float wd = j == 0 ? db0 : j == 1 ? db1 : j == 2 ? db2 : db3;
                du += rowDer * w; // d/dx : the x-spline derivative times the y-spline value
                dv += rowVal * wd; // d/dy : the x-spline value   times the y-spline derivative
            }
            gx = du; gy = dv;
        }

        /// <summary>
        /// The cubic B-spline weights and their derivatives in one pass. d0..d3 are dw0..dw3/dt.
        /// </summary>
        private static void BSplineD(float t, out float w0, out float w1, out float w2, out float w3,
            out float d0, out float d1, out float d2, out float d3)
        {
            // The weights sum to 1 and the derivatives sum to 0 for t in 0..1. At t = 0 the
            // weights are 1/6, 4/6, 1/6, 0.
            float t2 = t * t, t3 = t2 * t, u = 1f - t;
            w0 = u * u * u / 6f;
            w1 = (3f * t3 - 6f * t2 + 4f) / 6f;
            w2 = (-3f * t3 + 3f * t2 + 3f * t + 1f) / 6f;
            w3 = t3 / 6f;
            d0 = -u * u * 0.5f; // d(w0)/dt
            d1 = (9f * t2 - 12f * t) / 6f; // d(w1)/dt
            d2 = (-9f * t2 + 6f * t + 3f) / 6f; // d(w2)/dt
            d3 = t2 * 0.5f; // d(w3)/dt
        }

        /// <summary>
        /// Normalized so a constant field stays constant. For sigma 1 and radius 2 the weights are
        /// about 0.054, 0.244, 0.403, 0.244, 0.054.
        /// </summary>
        private static float[] Gaussian(float sigma, int radius)
        {
            float[] k = new float[radius * 2 + 1];
            float sum = 0;
            for (int i = -radius; i <= radius; i++)
            {
                float v = (float)Math.Exp(-(i * i) / (2.0 * sigma * sigma));
                k[i + radius] = v; sum += v;
            }
            for (int i = 0; i < k.Length; i++) k[i] /= sum;
            return k;
        }

        /// <summary>
        /// Separable blur: rows go into tmp, then columns come back into a. tmp must hold size*size
        /// entries. Edges clamp to the border texel.
        /// </summary>
        private static void Smooth(float[] a, float[] tmp, int size, float[] k)
        {
            int r = k.Length / 2;
            for (int y = 0; y < size; y++)
            {
                int row = y * size;
                for (int x = 0; x < size; x++)
                {
                    float s = 0;
                    for (int t = -r; t <= r; t++)
                    {
                        int xx = x + t; if (xx < 0) xx = 0; else if (xx >= size) xx = size - 1;
                        s += a[row + xx] * k[t + r];
                    }
                    tmp[row + x] = s;
                }
            }
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float s = 0;
                    for (int t = -r; t <= r; t++)
                    {
                        int yy = y + t; if (yy < 0) yy = 0; else if (yy >= size) yy = size - 1;
                        s += tmp[yy * size + x] * k[t + r];
                    }
                    a[y * size + x] = s;
                }
        }

        /// <summary>
        /// Sample a per-texel float field at a continuous texel coordinate (texel centres at
        /// i + 0.5) with a Catmull-Rom cubic over the 4x4 neighbourhood. Returns the value and its
        /// analytic gradient d(value)/d(tx,ty).
        /// </summary>
        public void Sample(float[] f, float tx, float ty, out float v, out float gx, out float gy)
        {
            // Catmull-Rom passes through the texel values at centres: at t = 0 the weights are 0,
            // 1, 0, 0. Between centres it can overshoot its neighbours.
            int size = Size;
            float fx = tx - 0.5f, fy = ty - 0.5f;
            int x0 = MathX.Floor(fx), y0 = MathX.Floor(fy);
            float tux = fx - x0, tvy = fy - y0;

            float a0, a1, a2, a3, da0, da1, da2, da3, b0, b1, b2, b3, db0, db1, db2, db3;
            Weights(tux, out a0, out a1, out a2, out a3, out da0, out da1, out da2, out da3);
            Weights(tvy, out b0, out b1, out b2, out b3, out db0, out db1, out db2, out db3);

            int xa = Clp(x0 - 1, size), xb = Clp(x0, size), xc = Clp(x0 + 1, size), xd = Clp(x0 + 2, size);
            float val = 0f, du = 0f, dv = 0f;
            for (int j = 0; j < 4; j++)
            {
                int row = Clp(y0 - 1 + j, size) * size;
                float p = f[row + xa], q = f[row + xb], r = f[row + xc], s = f[row + xd];
                float rowVal = p * a0 + q * a1 + r * a2 + s * a3;
                float rowDer = p * da0 + q * da1 + r * da2 + s * da3;
                float w = j == 0 ? b0 : j == 1 ? b1 : j == 2 ? b2 : b3;
                float wd = j == 0 ? db0 : j == 1 ? db1 : j == 2 ? db2 : db3;
                val += rowVal * w;
                du += rowDer * w;
                dv += rowVal * wd;
            }
            v = val;
            gx = du;
            gy = dv;
        }

        private static int Clp(int i, int n) { return i < 0 ? 0 : (i >= n ? n - 1 : i); }

        /// <summary>
        /// The Catmull-Rom weights and their derivatives in one pass. d0..d3 are dw0..dw3/dt.
        /// </summary>
        private static void Weights(float t, out float w0, out float w1, out float w2, out float w3,
            out float d0, out float d1, out float d2, out float d3)
        {
            // The weights sum to 1 and the derivatives sum to 0 for any t.
            float t2 = t * t, t3 = t2 * t;
            w0 = 0.5f * (-t + 2f * t2 - t3);
            w1 = 0.5f * (2f - 5f * t2 + 3f * t3);
            w2 = 0.5f * (t + 4f * t2 - 3f * t3);
            w3 = 0.5f * (-t2 + t3);
            d0 = 0.5f * (-1f + 4f * t - 3f * t2);
            d1 = 0.5f * (-10f * t + 9f * t2);
            d2 = 0.5f * (1f + 8f * t - 9f * t2);
            d3 = 0.5f * (-2f * t + 3f * t2);
        }

        // masks: sigma 1.
        private static readonly float[] MaskKernel = Gaussian(1.0f, 2);
        // relief: sigma 0.75.
        private static readonly float[] ReliefKernel = Gaussian(0.75f, 2);
        // bathymetry: sigma 1.6, radius 4.
        private static readonly float[] BathyKernel = Gaussian(1.6f, 4);

        /// <summary>A mask sampled bilinearly, as 0..1.</summary>
        public float SampleByte(byte[] m, float tx, float ty)
        {
            int size = Size;
            float fx = tx - 0.5f, fy = ty - 0.5f;
            int x0 = MathX.Floor(fx), y0 = MathX.Floor(fy);
            float tux = fx - x0, tvy = fy - y0;
            int x1 = Clp(x0 + 1, size), y1 = Clp(y0 + 1, size);
            int x0c = Clp(x0, size), y0c = Clp(y0, size);
            int r0 = y0c * size, r1 = y1 * size;
            float m00 = m[r0 + x0c], m10 = m[r0 + x1];
            float m01 = m[r1 + x0c], m11 = m[r1 + x1];
            float mx0 = m00 + (m10 - m00) * tux, mx1 = m01 + (m11 - m01) * tux;
            // Bytes are scaled to 0..1 only after interpolation, so 255 maps to exactly 1.
            return (mx0 + (mx1 - mx0) * tvy) * (1f / 255f);
        }

        /// <summary>
        /// Which biome a point is, and by how much: each texel of the 4x4 neighbourhood votes with
        /// its cubic B-spline weight, split between its biome and its boundary biome by its lead.
        /// The two heaviest biomes are the answer; lead is the primary's margin over the runner-up.
        /// Inside a single biome's interior the texel's own biome is returned with a lead of 1.
        /// </summary>
        public void SampleBiome(float tx, float ty, out int b1, out int b2, out float lead)
        {
            int size = Size;
            float fx = tx - 0.5f, fy = ty - 0.5f; // texel centers
            int x0 = MathX.Floor(fx), y0 = MathX.Floor(fy);
            float tux = fx - x0, tvy = fy - y0;

            int xa = Clp(x0 - 1, size), xb = Clp(x0, size), xc = Clp(x0 + 1, size), xd = Clp(x0 + 2, size);
            // The texel at or left of and above the point decides the shortcut.
            int own = Biome[Clp(y0, size) * size + xb];

            // Shortcut for when all 16 texels are interior texels of that same biome.
            bool uniform = true;
            for (int j = -1; j <= 2 && uniform; j++)
            {
                int row = Clp(y0 + j, size) * size;
                if (Lead[row + xa] != 255 || Lead[row + xb] != 255 || Lead[row + xc] != 255
                    || Lead[row + xd] != 255 || Biome[row + xa] != own
                    || Biome[row + xb] != own || Biome[row + xc] != own || Biome[row + xd] != own)
                    uniform = false;
            }
            if (uniform) { b1 = b2 = own; lead = 1f; return; }

            float wx0, wx1, wx2, wx3, wy0, wy1, wy2, wy3;
            BSpline(tux, out wx0, out wx1, out wx2, out wx3);
            BSpline(tvy, out wy0, out wy1, out wy2, out wy3);

            float s0 = 0f, s1 = 0f, s2 = 0f, s3 = 0f;
            int k0 = -1, k1 = -1, k2 = -1, k3 = -1;
            for (int j = 0; j < 4; j++)
            {
                int row = Clp(y0 - 1 + j, size) * size;
                float ws = j == 0 ? wy0 : j == 1 ? wy1 : j == 2 ? wy2 : wy3;
                Share(row + xa, wx0 * ws, ref k0, ref s0, ref k1, ref s1, ref k2, ref s2, ref k3, ref s3);
                Share(row + xb, wx1 * ws, ref k0, ref s0, ref k1, ref s1, ref k2, ref s2, ref k3, ref s3);
                Share(row + xc, wx2 * ws, ref k0, ref s0, ref k1, ref s1, ref k2, ref s2, ref k3, ref s3);
                Share(row + xd, wx3 * ws, ref k0, ref s0, ref k1, ref s1, ref k2, ref s2, ref k3, ref s3);
            }

            int bestK = -1, secK = -1;
            float best = -1f, sec = 0f;
            Rank(k0, s0, ref bestK, ref best, ref secK, ref sec);
            Rank(k1, s1, ref bestK, ref best, ref secK, ref sec);
            Rank(k2, s2, ref bestK, ref best, ref secK, ref sec);
            Rank(k3, s3, ref bestK, ref best, ref secK, ref sec);
            b1 = bestK;
            // A runner-up needs weight above 0. With none, b2 is b1 and lead is the whole weight,
            // 1 for a full neighbourhood.
            b2 = secK < 0 ? bestK : secK;
            lead = best - sec;
        }

        /// <summary>One texel's vote: its weight split between its biome and its boundary biome by its lead.</summary>
        private void Share(int i, float w, ref int k0, ref float s0, ref int k1, ref float s1,
            ref int k2, ref float s2, ref int k3, ref float s3)
        {
            float l = Lead[i] * (1f / 255f);
            int b = Biome[i];
            int c = Biome2[i];
            // Lead 1 gives the whole weight to the biome, lead 0 splits it in half. For example, l
            // = 0.5 gives 0.75 and 0.25.
            Vote(b, w * (1f + l) * 0.5f, ref k0, ref s0, ref k1, ref s1, ref k2, ref s2, ref k3, ref s3);
            Vote(c, w * (1f - l) * 0.5f, ref k0, ref s0, ref k1, ref s1, ref k2, ref s2, ref k3, ref s3);
        }

        private static void BSpline(float t, out float w0, out float w1, out float w2, out float w3)
        {
            float t2 = t * t, t3 = t2 * t, u = 1f - t;
            w0 = u * u * u / 6f;
            w1 = (3f * t3 - 6f * t2 + 4f) / 6f;
            w2 = (-3f * t3 + 3f * t2 + 3f * t + 1f) / 6f;
            w3 = t3 / 6f;
        }

        /// <summary>Adds a weight to a biome's slot, taking the first free slot for a new biome.</summary>
        private static void Vote(int c, float w, ref int k0, ref float s0, ref int k1, ref float s1,
            ref int k2, ref float s2, ref int k3, ref float s3)
        {
            // There are only four slots. If more than four distinct biomes vote, the later ones
            // are dropped.
            if (c == k0) { s0 += w; return; }
            if (c == k1) { s1 += w; return; }
            if (c == k2) { s2 += w; return; }
            if (c == k3) { s3 += w; return; }
            if (k0 < 0) { k0 = c; s0 = w; return; }
            if (k1 < 0) { k1 = c; s1 = w; return; }
            if (k2 < 0) { k2 = c; s2 = w; return; }
            if (k3 < 0) { k3 = c; s3 = w; }
        }

        private static void Rank(int k, float s, ref int bestK, ref float best, ref int secK, ref float sec)
        {
            if (k < 0) return;
            if (bestK < 0) { bestK = k; best = s; return; }
            // Ties keep the earlier slot as the best.
            if (s > best) { secK = bestK; sec = best; bestK = k; best = s; return; }
            if (s > sec) { secK = k; sec = s; }
        }
    }
}
