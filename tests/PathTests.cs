/*
 * Checks path recording. Ground painted in the game is read into a grid of dirt, paved and
 * cultivated cells as the player explores. Distances to each kind are worked out off the main
 * thread and published as snapshots, and the grid is saved beside the marker file. The first fact
 * runs the whole mod through the host. The others drive PathGrid and PathRecorder directly,
 * calling Pump to let the distance work go on and PublishCells or Publish to make changes visible
 * in Snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using HostStub;
using PeldeBex.Cartographer.Map;
using PeldeBex.Cartographer.Render;
using UnityEngine;
using Xunit;

namespace PeldeBex.Cartographer.Tests
{
    public class PathTests
    {
        [Fact]
        public void WalkRecordsSeenPaintAndKeepsItAcrossReentry()
        {
            Boot.Start("[Style]\nCurrent = Topographic\n", enter: false);
            Boot.Enter();
            Boot.Map.m_exploreRadius = 30f;
            // Red paint is read as dirt, green as cultivated and the blue one as paved, as the
            // counts and PathAt below show.
            for (int x = 0; x <= 40; x += 2) GameWorld.PaintDisc(new Vector3(x, 0f, 0f), 1.5f, new Color(1f, 0f, 0f));
            GameWorld.PaintDisc(new Vector3(20f, 0f, -10f), 3f, new Color(0f, 0.8f, 0f));
            GameWorld.PaintDisc(new Vector3(35f, 0f, 8f), 2f, new Color(0.2f, 0f, 0.9f));
            // Within the scan range, but on a map texel the walk never explores.
            GameWorld.PaintDisc(new Vector3(20f, 0f, 50f), 3f, new Color(1f, 0f, 0f));
            Boot.Walk(new Vector3(40f, 40f, 0f));

            // Dirt: 21 discs of 9 cells 2 m apart along x, 43 x 3 cells in all; paving 13 cells, the field 29.
            string counts = CartographerControl.PathCounts;
            // Paving 13 and field 29 are the whole-metre spots within 2 m and 3 m of their discs'
            // centres.
            Assert.Equal("129 13 29", counts);
            Assert.Equal("Cultivated", CartographerControl.PathAt(new Vector3(20f, 0f, -10f)));
            Assert.Equal("Paved", CartographerControl.PathAt(new Vector3(35f, 0f, 8f)));
            Assert.Equal(0, CartographerControl.PathCellsNear(new Vector3(20f, 0f, 50f), 4f));
            // Distance planes are applied some frames after the cells, so the test waits for them
            // before drawing tiles.
            Assert.True(Boot.WaitFor(() => CartographerControl.PathDistancesAppliedFrame > 0));

            // The zoomed tile over the path, drawn with the paths and then without.
            Boot.OpenLargeMap(0.05f);
            var at = new Vector3(20f, 0f, 0f);
            byte[] with = Tile(at), without;
            CartographerControl.PathsShown = false;
            Host.Frame();
            without = Tile(at);
            // The pixels that differ lie within 1.5 m of a recorded cell, where the styles draw a path's edge.
            var tile = Plugin.Styler.LargeTileAt(at);
            // A tile at level L spans 256 >> L map texels, so pixel i maps back to a texel
            // position and then to metres from the map's centre; at level 2, each tile pixel is a
            // quarter of a texel.
            float step = 256 >> tile.Level, size = Boot.Map.m_textureSize, metres = Boot.Map.m_pixelSize;
            int differ = 0;
            for (int i = 0; i < 256 * 256; i++)
            {
                if (with[i * 4] == without[i * 4] && with[i * 4 + 1] == without[i * 4 + 1] && with[i * 4 + 2] == without[i * 4 + 2]) continue;
                differ++;
                var world = new Vector3((tile.X * step + (i % 256 + 0.5f) * step / 256 - size / 2) * metres, 0f,
                    (tile.Y * step + (i / 256 + 0.5f) * step / 256 - size / 2) * metres);
                Assert.True(CartographerControl.PathCellsNear(world, 1.5f) > 0, "a change at " + world);
            }
            // More than four tile rows' worth of pixels must change, so hiding paths visibly
            // alters the tile.
            Assert.True(differ > 256 * 4, differ + " pixels differ");

            GameWorld.Leave();
            Host.Frame();
            Boot.Enter();
            Host.Frame();
            // The counts loaded from the file on entering again equal the counts recorded before
            // leaving.
            Assert.Equal(counts, CartographerControl.LoadedPathCounts);
        }

        [Fact]
        public void ZonesSplitNegativeCoordinatesByFloorAndCountsFollowEachCell()
        {
            // Zones are 64 cells wide and split by floor: cell -1 lies in zone -1 at 63, -64 in
            // zone -1 at 0, and 64 starts zone 1 at 0.
            PathGrid.Split(-1, -64, out int gx, out int gz, out int fx, out int fz);
            Assert.Equal((-1, -1, 63, 0), (gx, gz, fx, fz));
            PathGrid.Split(64, 63, out gx, out gz, out fx, out fz);
            Assert.Equal((1, 0, 0, 63), (gx, gz, fx, fz));
            PathGrid.Unkey(PathGrid.Key(-3, -70000), out gx, out gz);
            Assert.Equal((-3, -70000), (gx, gz));
            // Unkey gives back large negative zone numbers, and keys keep (-1, 0) and (0, -1)
            // apart.
            Assert.NotEqual(PathGrid.Key(-1, 0), PathGrid.Key(0, -1));

            var grid = new PathGrid();
            grid.Set(-1, -1, PathKind.Dirt);
            grid.Set(0, 0, PathKind.Dirt);
            // A second Set replaces the cell's kind, so the counts show one paved cell and no dirt
            // there.
            grid.Set(0, 0, PathKind.Paved);
            grid.Set(5, -1, PathKind.Cultivated);
            grid.Count(out int d, out int p, out int f);
            // Three zones hold cells: (-1, -1), (0, 0) and (0, -1).
            Assert.Equal((1, 1, 1, 3), (d, p, f, grid.ZoneCount));
            Assert.Equal(PathKind.Dirt, grid.Get(-1, -1));
            Assert.Equal(PathKind.None, grid.Get(-1, 0));
            // A zone left empty is dropped.
            grid.Set(-1, -1, PathKind.None);
            grid.Set(5, -1, PathKind.None);
            grid.Count(out d, out p, out f);
            Assert.Equal((0, 1, 0, 1), (d, p, f, grid.ZoneCount));
        }

        [Fact]
        public void DistancesFollowOffThreadAndReachAcrossZoneBorders()
        {
            var rec = new PathRecorder();
            rec.Grid.Set(63, 10, PathKind.Dirt);
            rec.Grid.Set(0, 0, PathKind.Paved);
            rec.Grid.PublishCells();
            var cur = new PathCursor();
            Assert.Equal(PathKind.Dirt, rec.Grid.Snapshot.At(63, 10, ref cur));
            // PublishCells makes the cell readable at once, but before the worker has run, a point
            // one zone east still reads the 31.875 m cap.
            Assert.Equal(31.875f, Dist(rec.Grid.Snapshot, 66, 10)[0]);

            // Pumps until the published snapshot reaches zone (1, 0), giving up after 500 tries.
            for (int i = 0; i < 500 && !rec.Grid.Snapshot.Touches(66, 10, 66, 10); i++) { rec.Pump(); Thread.Sleep(2); }
            var snap = rec.Grid.Snapshot;
            Assert.Equal(3f, Dist(snap, 66, 10)[0]);       // one zone east
            Assert.Equal(0f, Dist(snap, 63, 10)[0]);
            Assert.Equal(31.875f, Dist(snap, 20, 10)[0]);  // past the cap
            Assert.Equal(7.125f, Dist(snap, -5, -5)[2]);   // diagonal zone: 7.07 m to the nearest step
            // No cultivated cells exist, so that distance stays at the cap.
            Assert.Equal(31.875f, Dist(snap, -5, -5)[1]);
            var changed = new List<long>();
            rec.Grid.TakeChangedZones(changed);
            // Empty zones next to painted ones are reported as changed, since they received
            // distance planes.
            Assert.Contains(PathGrid.Key(1, 0), changed);
            Assert.Contains(PathGrid.Key(-1, -1), changed);

            // Planes computed from cells since cleared are never published.
            rec.Grid.Set(100, 100, PathKind.Dirt);
            rec.Grid.PublishCells();
            rec.Pump();
            // Clearing after the worker has taken the new cell, then publishing, must leave
            // nothing in the snapshot however long pumping goes on.
            rec.Grid.Clear();
            rec.Grid.Publish();
            for (int i = 0; i < 50; i++) { rec.Pump(); Thread.Sleep(2); }
            Assert.False(rec.Grid.Snapshot.Touches(-100, -100, 200, 200));
        }

        [Fact]
        public void FileRoundTripsAndADamagedOneIsMovedAside()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cartographer-tests", Guid.NewGuid().ToString("N"));
            string markers = Path.Combine(dir, "Isle-1-7.markers");
            var rec = new PathRecorder();
            // The paths file sits beside the marker file with its extension swapped; the second
            // argument is the suffix given to a file moved aside.
            rec.Load(markers, "s1");
            Assert.Equal(Path.Combine(dir, "Isle-1-7.paths"), rec.FilePath);
            rec.Grid.Set(-70, 3, PathKind.Dirt);
            rec.Grid.Set(-70, 4, PathKind.Cultivated);
            rec.Grid.Set(200, -129, PathKind.Paved);
            // At 10 s no save is due yet; by 12 s one has been written.
            rec.SaveIfDue(10f);
            Assert.False(File.Exists(rec.FilePath));
            rec.SaveIfDue(12f);
            Assert.True(File.Exists(rec.FilePath));

            var again = new PathRecorder();
            again.Load(markers, "s2");
            Assert.Equal("1 1 1", again.LoadedCounts);
            Assert.Equal(PathKind.Paved, again.Grid.Get(200, -129));
            Assert.Equal(PathKind.Cultivated, again.Grid.Get(-70, 4));

            string text = File.ReadAllText(rec.FilePath);
            // Cutting the text before its end line makes the file damaged.
            File.WriteAllText(rec.FilePath, text.Substring(0, text.IndexOf("end ", StringComparison.Ordinal)));
            again.Load(markers, "s3");
            Assert.Equal("0 0 0", again.LoadedCounts);
            Assert.Contains("damaged", again.LastLoadNote);
            Assert.Contains("moved to " + rec.FilePath + ".bad-s3", again.LastLoadNote);
            Assert.False(File.Exists(rec.FilePath));
            Assert.True(File.Exists(rec.FilePath + ".bad-s3"));
        }

        private static byte[] Tile(Vector3 at)
        {
            // Waits for a tile that is ready, not stale and not being painted, so its pixels
            // reflect the present settings.
            Assert.True(Boot.WaitFor(() => Plugin.Styler.LargeTileAt(at) is { Ready: true, Stale: false, InFlight: false }));
            return (byte[])Plugin.Styler.LargeTileAt(at).Tex.GetRawTextureData().Clone();
        }

        private static float[] Dist(PathSnapshot snap, float x, float z)
        {
            // Uses a fresh cursor for each query and returns the distances to dirt, cultivated and
            // paved cells, in that order.
            var cur = new PathCursor();
            snap.Distance(x, z, ref cur, out float d, out float c, out float p);
            return new[] { d, c, p };
        }
    }
}
