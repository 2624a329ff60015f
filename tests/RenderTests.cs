/*
 * Checks the painter against one synthetic 64 by 64 texel map. Each test fills a PaintJob through
 * Paint, which colours Rgba and Fog for a square window starting at X0, Y0 in texels, at Step
 * texels a pixel. The tests then read pixels back with At and compare colours with Diff. The map
 * and the explored masks are built once and shared, so every test sees the same terrain. The cases
 * are the margin beyond the world's edge, the fall-off of thin lines, the fog rule on whole maps
 * and zoomed tiles, paths drawn only when a snapshot is given, and the pool matching the
 * OldWayForTest painting byte for byte.
 */
using System;
using System.Linq;
using PeldeBex.Cartographer.Map;
using PeldeBex.Cartographer.Render;
using Xunit;

namespace PeldeBex.Cartographer.Tests
{
    public class RenderTests
    {
        /// <summary>
        /// This is the side of the map in texels and, by default, of every painted image in pixels,
        /// and At and Rule index with it.
        /// </summary>
        private const int N = 64;
        private static readonly MapStyle[] All = { MapStyle.Topographic, MapStyle.Parchment, MapStyle.Atlas, MapStyle.Night };

        // Land in the west (meadows to the south, dark forest to the north), sea in the east; 300 m
        // a texel puts the world's edge 35 texels out, so the corners are margin.
        private static readonly MapData Map = BuildMap();

        private static MapData BuildMap()
        {
            int n = N * N;
            var h = new float[n];
            byte[] biome = new byte[n], forest = new byte[n], none = new byte[n];
            for (int i = 0; i < n; i++)
            {
                int x = i % N, y = i / N;
                bool land = x < 32;
                // Land rises 0.4 m a row from 60 m with a ripple of ±3 m along x, so it never
                // sinks below 57 m, well above the sea's flat 5 m.
                h[i] = land ? 60f + 0.4f * y + 3f * (float)Math.Sin(x * 0.7) : 5f;
                // Biome 1 is land south of row 32, biome 2 is land north of it, and 0 is sea.
                // Forest covers only land from row 40 on.
                biome[i] = (byte)(land ? (y < 32 ? 1 : 2) : 0);
                forest[i] = (byte)(land && y >= 40 ? 255 : 0);
            }
            return MapData.Build(N, 300f, h, biome, forest, none, none);
        }

        // Unexplored: the north strip and scattered texels, some alone, some in clusters.
        private static byte[] Scattered()
        {
            var open = new byte[N * N];
            for (int i = 0; i < open.Length; i++)
                open[i] = (byte)(i / N >= 50 || (i % N * 7 + i / N * 13) % 11 < 3 ? 0 : 255);
            return open;
        }

        private static byte[] Explored() => Enumerable.Repeat((byte)255, N * N).ToArray();

        private static PaintJob Paint(MapStyle id, byte[] open, float x0 = 0, float y0 = 0, float step = 1f,
            PathSnapshot paths = null, int size = N)
        {
            var job = new PaintJob
            {
                Map = Map, Open = open, Style = Styles.Get(id), Paths = paths,
                Width = size, Height = size, X0 = x0, Y0 = y0, Step = step,
                Rgba = new byte[size * size * 4], Fog = new byte[size * size],
            };
            Painter.Paint(job);
            return job;
        }

        private static int[] At(PaintJob job, int x, int y)
        {
            int o = (y * job.Width + x) * 4;
            return new int[] { job.Rgba[o], job.Rgba[o + 1], job.Rgba[o + 2] };
        }

        /// <summary>
        /// This is the sum of absolute channel differences, so a threshold of 20 bounds the total
        /// drift over all three channels.
        /// </summary>
        private static int Diff(int[] a, int[] b) => Math.Abs(a[0] - b[0]) + Math.Abs(a[1] - b[1]) + Math.Abs(a[2] - b[2]);

        [Fact]
        public void BeyondTheWorldsEdgeEachStylePaintsItsMarginOverLandAndFog()
        {
            byte[] none = new byte[N * N];
            foreach (MapStyle id in All)
            {
                PaintJob seen = Paint(id, Explored()), unseen = Paint(id, none);
                // Pixel (1, 1) lies 31 texels from the centre on both axes, about 44 texels out
                // and beyond the edge at 35. Its colour must not change between all and nothing
                // explored, so the margin takes no fog.
                Assert.Equal(At(seen, 1, 1), At(unseen, 1, 1));
                // Pixel (16, 24) is meadow without forest, about 18 texels from the centre, inside
                // the world.
                Assert.True(Diff(At(seen, 1, 1), At(seen, 16, 24)) > 20, id + " paints its margin like land");
            }
        }

        [Fact]
        public void AThinLineFadesWithoutAStepTowardsItsEdge()
        {
            // Width 0.5: full coverage 0.5 out to 0.25 px, then falling with the distance to 0 at 0.75 px.
            Assert.Equal(0.5f, MathX.Line(0f, 0.5f));
            // Steps of 0.01 px from 0.2 to 0.8 cross both bends at 0.25 and 0.75. The fall has
            // slope 1, so a change above 0.011 between neighbouring samples means a jump.
            for (float d = 0.2f; d < 0.8f; d += 0.01f)
                Assert.True(MathX.Abs(MathX.Line(d + 0.01f, 0.5f) - MathX.Line(d, 0.5f)) <= 0.011f, "step at " + d);
        }

        [Fact]
        public void FogFollowsTheExploredStateOnTheWholeMapAndOnTiles()
        {
            byte[] open = Scattered();
            foreach (MapStyle id in All)
            {
                // Whole map: unexplored fogged, explored amid explored clear.
                PaintJob whole = Paint(id, open);
                for (int y = 0; y < N; y++)
                    for (int x = 0; x < N; x++)
                    {
                        int rule = Rule(open, x, y, true);
                        // A fog value of 128 or more counts as fogged, and a rule of 0 leaves the
                        // texel free.
                        if (rule != 0) Assert.True(whole.Fog[y * N + x] >= 128 == rule > 0, id + " at " + x + "," + y);
                    }
                // A tile at a quarter texel a pixel: every pixel of a texel whose neighbourhood agrees.
                PaintJob tile = Paint(id, open, 20, 40, 0.25f);
                for (int j = 0; j < N; j++)
                    for (int i = 0; i < N; i++)
                    {
                        // With X0 20, Y0 40 and four pixels a texel, the tile covers texels 20 to
                        // 35 and rows 40 to 55, across the start of the north strip at row 50. For
                        // example, pixel (8, 44) maps to texel (22, 51), whose whole neighbourhood
                        // is unexplored, so it must be fogged.
                        int rule = Rule(open, 20 + i / 4, 40 + j / 4, false);
                        if (rule != 0) Assert.True(tile.Fog[j * N + i] >= 128 == rule > 0, id + " tile pixel " + i + "," + j);
                    }
            }
        }

        // +1 must be fogged, -1 must be clear, 0 free; off strict, unexplored needs unexplored around.
        private static int Rule(byte[] open, int x, int y, bool strict)
        {
            byte own = open[y * N + x];
            // On the whole map an unexplored texel must be fogged even when it stands alone.
            if (own == 0 && strict) return 1;
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    if (open[Math.Clamp(y + dy, 0, N - 1) * N + Math.Clamp(x + dx, 0, N - 1)] != own) return 0;
            return own == 0 ? 1 : -1;
        }

        [Fact]
        public void PathsShowOnZoomedTilesNearThemOnly()
        {
            // A dirt track three metres wide along world x at z = 0, 3000 m west of the centre (land).
            var grid = new PathGrid();
            // These are 41 by 3 cells centred on x = -3000. At 300 m a texel that is 10 texels
            // west of the centre, which is texel 22 on row 32.
            for (int x = -3020; x <= -2980; x++)
                for (int z = -1; z <= 1; z++)
                    grid.Set(x, z, PathKind.Dirt);
            grid.Publish();
            PathSnapshot paths = grid.Snapshot;
            byte[] open = Explored();
            // This is painted before the style loop, so anything left behind by painting the path
            // tiles would show in the comparison at the end.
            PaintJob wholeBefore = Paint(MapStyle.Atlas, open);
            // 1/512 texel a pixel is 0.59 m; the tile spans 37.5 m around the track.
            float step = 1f / 512, x0 = 22f - 32 * step, y0 = 32f - 32 * step;
            foreach (MapStyle id in All)
            {
                PaintJob plain = Paint(id, open, x0, y0, step);
                PaintJob drawn = Paint(id, open, x0, y0, step, paths);
                // The centre pixel sits on the track, while pixel (32, 5) is 27 pixels, about 16
                // m, away from it.
                Assert.True(Diff(At(plain, 32, 32), At(drawn, 32, 32)) > 20, id + " draws no track");
                Assert.Equal(At(plain, 32, 5), At(drawn, 32, 5));
                // Paths change only colour, so the fog must match with or without them.
                Assert.Equal(plain.Fog, drawn.Fog);
            }
            // The whole map with Paths null is untouched by what the grid holds.
            Assert.Equal(wholeBefore.Rgba, Paint(MapStyle.Atlas, open).Rgba);
        }

        [Fact]
        public void ThePoolPaintsWhatOneThreadPaints()
        {
            var grid = new PathGrid();
            for (int x = -3005; x <= -2995; x++) grid.Set(x, 0, PathKind.Cultivated);
            grid.Publish();
            byte[] open = Scattered();
            // ThreadsOverride and OldWayForTest are static, so the finally block restores both for
            // the tests that follow. Test parallelization is disabled for this assembly.
            int threads = PaintPool.ThreadsOverride;
            try
            {
                foreach (MapStyle id in All)
                {
                    PaintPool.OldWayForTest = true;
                    // The tile starts 0.1 texel south-west of texel (22, 32) and spans a quarter
                    // texel over the cultivated cells at z = 0.
                    PaintJob one = Paint(id, open, 21.9f, 31.9f, 1f / 256, grid.Snapshot);
                    PaintJob wholeOne = Paint(id, open);
                    PaintPool.OldWayForTest = false;
                    PaintPool.ThreadsOverride = 3;
                    // With OldWayForTest cleared and three threads, both the tile and the whole
                    // map must match the reference byte for byte.
                    Assert.Equal(one.Rgba, Paint(id, open, 21.9f, 31.9f, 1f / 256, grid.Snapshot).Rgba);
                    Assert.Equal(wholeOne.Rgba, Paint(id, open).Rgba);
                    Assert.Equal(wholeOne.Fog, Paint(id, open).Fog);
                }
            }
            finally
            {
                PaintPool.OldWayForTest = false;
                PaintPool.ThreadsOverride = threads;
            }
        }
    }
}
