/*
 * Exposes the cartographer's state and controls as static members for console commands and tests.
 * Most members first check On and return a neutral value when it fails: 0, -1, null, an empty
 * string or array, or (-1,-1). Reads and writes pass straight through to Plugin.Cfg, Plugin.Styler
 * and Plugin.Layer, and the path members go to the layer's Trails recorder. Here a style change is
 * made only by writing the config entry. A few members wrap static figures on PathCost, FrameCost,
 * PaintPool and MapStyler, and these work even when the mod is off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PeldeBex.Cartographer.Discovery;
using PeldeBex.Cartographer.Map;
using PeldeBex.Cartographer.Render;

namespace PeldeBex.Cartographer
{
    // Console interface for the Cartographer

    public static class CartographerControl
    {
        /// <summary>
        /// True only after Plugin.Start built both Styler and Layer and set Active. After
        /// Plugin.Failed or OnDestroy, Active is false, so every guarded member below falls back to
        /// its neutral value.
        /// </summary>
        static bool On => Plugin.Active && Plugin.Styler != null && Plugin.Layer != null;

        /// <summary>
        /// Style is the configured choice, while ActiveStyle is what the styler currently has, so
        /// the two can differ while a switch is being applied. Without a config, or with the mod
        /// off, they report Vanilla.
        /// </summary>
        public static string Style => Plugin.Cfg != null ? Plugin.Cfg.Style.Value.ToString() : MapStyle.Vanilla.ToString();

        public static string ActiveStyle => On ? Plugin.Styler.Active.ToString() : MapStyle.Vanilla.ToString();

        public static string[] StyleNames => Enum.GetNames(typeof(MapStyle));

        // name must be one of StyleNames, anything else changes nothing
        public static bool SetStyle(string name)
        {
            // Returns false without a config. It returns true only after the entry was written.
            if (Plugin.Cfg == null) return false;
            MapStyle s;
            // Parsing ignores case. Null, empty or unknown names throw here and are caught, so the
            // setting stays as it was. Parse also takes numbers and comma lists, which name no style.
            try { s = (MapStyle)Enum.Parse(typeof(MapStyle), name, true); }
            catch (Exception) { return false; }
            // The trimmed name must also equal one of the declared names. A number such as 2, or a
            // comma list, gets through Parse above but is rejected here, while vanilla in any case
            // passes both checks and sets Vanilla.
            if (Array.FindIndex(StyleNames, n => n.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)) < 0) return false;
            Plugin.Cfg.Style.Value = s;
            return true;
        }

        // dir +1 next, -1 previous
        public static void CycleStyle(int dir)
        {
            if (Plugin.Cfg == null) return;
            // Styles are stepped as indices 0 to n-1, by casting the config value to int and back.
            int n = Enum.GetValues(typeof(MapStyle)).Length;
            var cur = (int)Plugin.Cfg.Style.Value;
            // The double modulo keeps the result in range when dir is negative. With n = 4 and cur
            // = 0, dir -1 gives (-1 % 4 + 4) % 4 = 3, the last style, and dir +1 from 3 wraps to
            // 0.
            int next = ((cur + dir) % n + n) % n;
            Plugin.Cfg.Style.Value = (MapStyle)next;
        }

        public static bool Busy => On && Plugin.Styler.Busy;
        /// <summary>
        /// True when the mod is off. Otherwise it is true when the styler's active style equals the
        /// configured one and the styler is not busy, so callers can poll it after SetStyle or
        /// CycleStyle.
        /// </summary>
        public static bool Settled => !On || (Plugin.Styler.Active == Plugin.Cfg.Style.Value && !Plugin.Styler.Busy);
        public static bool Bound => On && Plugin.Styler.Bound;
        public static bool Failed => On && Plugin.Styler.Failed;
        public static string Failure => On ? Plugin.Styler.Failure : null;
        public static Texture2D BaseTexture => On ? Plugin.Styler.BaseTexture : null;

        public static long LastFullMs => On ? Plugin.Styler.LastFullMs : 0;
        public static long LastBuildMs => On ? Plugin.Styler.LastBuildMs : 0;
        public static int FullRenders => On ? Plugin.Styler.FullRenders : 0;
        public static int RegionRenders => On ? Plugin.Styler.RegionRenders : 0;
        public static int FogUpdates => On ? Plugin.Styler.FogUpdates : 0;
        public static int TilesDrawn => On ? Plugin.Styler.TilesDrawn : 0;
        /// <summary>
        /// TilesCached counts every tile the styler's cache holds, while TilesReady counts only
        /// those the cache reports as ready.
        /// </summary>
        public static int TilesCached => On ? Plugin.Styler.Tiles.Count : 0;
        public static int TilesReady => On ? Plugin.Styler.Tiles.ReadyCount : 0;
        /// <summary>
        /// Either tile layer may be null, so each of these getters checks the layer as well as On.
        /// </summary>
        public static int LargeTileLevel => On && Plugin.Styler.LargeTiles != null ? Plugin.Styler.LargeTiles.Level : 0;
        public static int LargeTilesShown => On && Plugin.Styler.LargeTiles != null ? Plugin.Styler.LargeTiles.Shown : 0;
        public static int LargeTilesInView => On && Plugin.Styler.LargeTiles != null ? Plugin.Styler.LargeTiles.InView : 0;
        public static int LargeTilesHeld => On && Plugin.Styler.LargeTiles != null ? Plugin.Styler.LargeTiles.Held : 0;
        public static int LargeTileLandings => On && Plugin.Styler.LargeTiles != null ? Plugin.Styler.LargeTiles.Landings : 0;
        public static int LargeTileLastLandingCount => On && Plugin.Styler.LargeTiles != null ? Plugin.Styler.LargeTiles.LastLandingCount : 0;
        public static int SmallTileLevel => On && Plugin.Styler.SmallTiles != null ? Plugin.Styler.SmallTiles.Level : 0;

        // tiles from another style on screen right now
        public static int ForeignTilesShown
        {
            get
            {
                if (!On) return 0;
                // A tile counts as foreign when its entry in ShownStyles differs from the style
                // the styler reports as on screen. Both tile layers are summed, and a null layer
                // adds nothing.
                var cur = Plugin.Styler.OnScreen;
                int n = 0;
                foreach (var layer in new[] { Plugin.Styler.LargeTiles, Plugin.Styler.SmallTiles })
                    if (layer != null)
                        foreach (var s in layer.ShownStyles)
                            if (s != cur) n++;
                return n;
            }
        }

        // split by whether the explored veil hides them
        public static int VisibleForeignTiles => Foreign(out int v, out int h) ? v : 0;
        public static int HiddenForeignTiles => Foreign(out int v, out int h) ? h : 0;
        /// <summary>
        /// Returns false only when the mod is off, with both counts left at 0. Otherwise each
        /// non-null layer's CountForeign adds its visible and hidden shares.
        /// </summary>
        static bool Foreign(out int visible, out int hidden)
        {
            visible = hidden = 0;
            if (!On) return false;
            var cur = Plugin.Styler.OnScreen;
            foreach (var layer in new[] { Plugin.Styler.LargeTiles, Plugin.Styler.SmallTiles })
            {
                if (layer == null) continue;
                layer.CountForeign(cur, out int v, out int h);
                visible += v; hidden += h;
            }
            return true;
        }
        public static int SmallTilesShown => On && Plugin.Styler.SmallTiles != null ? Plugin.Styler.SmallTiles.Shown : 0;

        public static int CountFogLeaks()
        {
            int sampled = 0;
            // When off, this returns -1 and sets LastFogChecked to 0. CountTileFogMismatches
            // instead returns 0 and leaves LastTileFogSampled at its previous value.
            int r = On ? Plugin.Styler.CountFogLeaks(out sampled) : -1;
            LastFogChecked = sampled;
            return r;
        }

        public static int LastFogChecked { get; private set; }

        public static int CountTileFogMismatches()
        {
            if (!On) return 0;
            int sampled;
            int r = Plugin.Styler.CountTileFogMismatches(out sampled);
            LastTileFogSampled = sampled;
            return r;
        }

        public static int LastTileFogSampled { get; private set; }
        public static string LastTileFogDetails => On ? Plugin.Styler.LastTileFogDetails : "";

        public static int MarkerCount => On ? Plugin.Layer.Markers.Count : 0;

        public static int CountOf(string kind)
        {
            // An unknown kind name and the mod being off both give 0, the same result as a kind
            // with no markers.
            if (!On || !Kinds.TryParse(kind, out var k)) return 0;
            return Plugin.Layer.Markers.CountOf(k);
        }

        public static string[] KindNames => Enum.GetNames(typeof(Kind));

        public static string[] ListMarkers()
        {
            if (!On) return new string[0];
            var all = Plugin.Layer.Markers.All;
            var o = new string[all.Count];
            // One line per marker, formatted by DiscoveryLayer.Line, in the order Markers.All
            // holds them.
            for (int i = 0; i < all.Count; i++) o[i] = DiscoveryLayer.Line(all[i]);
            return o;
        }

        // what the load produced, not what is on disk
        public static string[] LoadedMarkers()
        {
            if (!On) return new string[0];
            // Clone hands back a new array, so a caller that changes entries leaves the layer's
            // LoadedLines as they were.
            return (string[])Plugin.Layer.LoadedLines.Clone();
        }

        // is there a marker of this kind within this distance of this point
        public static bool HasMarkerNear(string kind, Vector3 pos, float radius)
        {
            if (!On || !Kinds.TryParse(kind, out var k)) return false;
            foreach (var m in Plugin.Layer.Markers.All)
            {
                if (m.Kind != k) continue;
                // Distance uses X and Z only, ignoring height, and squared values are compared so
                // no square root is needed. The edge counts: a marker offset 3 by 4 from pos is
                // found with radius 5, since 25 <= 25.
                float dx = m.X - pos.x, dz = m.Z - pos.z;
                if (dx * dx + dz * dz <= radius * radius) return true;
            }
            return false;
        }

        // how far the nearest marker is, -1 if there is none
        public static float NearestMarker(Vector3 pos)
        {
            if (!On) return -1f;
            // -1 doubles as the mark for none found yet. The first marker always replaces it, and
            // later ones replace it only when closer. Distance is horizontal, as in HasMarkerNear.
            float best = -1f;
            foreach (var m in Plugin.Layer.Markers.All)
            {
                float dx = m.X - pos.x, dz = m.Z - pos.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (best < 0 || d < best) best = d;
            }
            return best;
        }

        public static void Scan()
        {
            // Scans around the local player's position, and nothing happens when there is no local
            // player.
            if (On && Player.m_localPlayer != null)
                Plugin.Layer.Scan(Player.m_localPlayer.transform.position);
        }

        public static int Scans => On ? Plugin.Layer.Scans : 0;
        public static float LastScanMs => On ? Plugin.Layer.LastScanMs : 0f;

        // how close something must be to be marked
        public static float Range => Plugin.Cfg != null ? Plugin.Cfg.RangeClamped : 60f;

        // all markers on one switch
        public static bool LayerShown => On && Plugin.Layer.LayerShown;
        /// <summary>
        /// Acts only when On; otherwise the call is dropped, not kept for later.
        /// </summary>
        public static void SetLayerShown(bool on) { if (On) Plugin.Layer.SetLayerShown(on); }

        /// <summary>
        /// Reads only the per-kind hidden flag, so a kind can report shown while LayerShown is
        /// false.
        /// </summary>
        public static bool IsKindShown(string kind) => On && Kinds.TryParse(kind, out var k) && !Plugin.Layer.IsHidden(k);

        public static void SetKindShown(string kind, bool shown)
        {
            // shown is stored inverted as the hidden flag, and an unknown kind does nothing.
            if (On && Kinds.TryParse(kind, out var k)) Plugin.Layer.SetHidden(k, !shown);
        }

        public static int LargeGroupsShown => On && Plugin.Layer.LargeView != null ? Plugin.Layer.LargeView.Shown : 0;
        public static int SmallGroupsShown => On && Plugin.Layer.SmallView != null ? Plugin.Layer.SmallView.Shown : 0;

        // kinds in the big view you can point at, in draw order
        public static string[] LargeGroupKinds()
        {
            if (!On || Plugin.Layer.LargeView == null) return new string[0];
            var groups = Plugin.Layer.LargeView.Groups;
            var list = new List<string>();
            // The loop is bounded by both Shown and Groups.Count, so a list longer than what is
            // shown adds nothing. PerKind is read at 0..Kinds.Count - 1, one slot a Kind value.
            // Each entry reads "Kind count".
            for (int i = 0; i < Plugin.Layer.LargeView.Shown && i < groups.Count; i++)
                for (int k = 0; k < Kinds.Count; k++)
                    if (groups[i].PerKind[k] > 0) list.Add(((Kind)k).ToString() + " " + groups[i].PerKind[k]);
            return list.ToArray();
        }

        // where that dot is on screen right now
        public static Vector2 GroupScreenPoint(string kind)
        {
            // Returns the first shown group of that kind only. (-1,-1) means the mod is off, there
            // is no large view, the kind is unknown, or no shown group has that kind.
            if (!On || Plugin.Layer.LargeView == null || !Kinds.TryParse(kind, out var k))
                return new Vector2(-1f, -1f);
            var v = Plugin.Layer.LargeView;
            var groups = v.Groups;
            for (int i = 0; i < v.Shown && i < groups.Count; i++)
            {
                if (groups[i].Kind != k) continue;
                var r = v.Root;
                // Group X and Y are offsets from the lower-left corner of Root's rect. Adding
                // rect.xMin and rect.yMin moves them into Root's local space, TransformPoint then
                // gives the world position, and z is dropped.
                var p = r.TransformPoint(new Vector3(groups[i].X + r.rect.xMin, groups[i].Y + r.rect.yMin, 0f));
                return new Vector2(p.x, p.y);
            }
            return new Vector2(-1f, -1f);
        }

        public static Vector2[] GroupScreenPoints(string kind)
        {
            if (!On || Plugin.Layer.LargeView == null || !Kinds.TryParse(kind, out var k))
                return new Vector2[0];
            var v = Plugin.Layer.LargeView;
            var groups = v.Groups;
            var r = v.Root;
            var list = new List<Vector2>();
            // Uses the same conversion as GroupScreenPoint but returns every shown group of the
            // kind, in draw order, or an empty array when there are none.
            for (int i = 0; i < v.Shown && i < groups.Count; i++)
            {
                if (groups[i].Kind != k) continue;
                var p = r.TransformPoint(new Vector3(groups[i].X + r.rect.xMin, groups[i].Y + r.rect.yMin, 0f));
                list.Add(new Vector2(p.x, p.y));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Reads off, not null, when the mod is inactive.
        /// </summary>
        public static string LastRightClickNote => On ? Plugin.Layer.LastRightClickNote : "off";

        // what the hover card says
        public static string HoverText => On && Plugin.Layer.Hovered != null ? Plugin.Layer.Hovered.Describe() : null;

        /// <summary>
        /// Needs the legend to exist, be Alive and be active in the hierarchy. The three legend
        /// point getters below return (-1,-1) whenever this is false.
        /// </summary>
        public static bool LegendVisible => On && Plugin.Layer.Legend != null
            && Plugin.Layer.Legend.Alive && Plugin.Layer.Legend.Root.gameObject.activeInHierarchy;

        // screen position of the row, where a click on it lands
        public static Vector2 LegendRowPoint(string kind)
        {
            if (!LegendVisible || !Kinds.TryParse(kind, out var k)) return new Vector2(-1f, -1f);
            return Plugin.Layer.Legend.RowScreenPoint(k);
        }

        // where the master switch is, and where the style switch is
        public static Vector2 LegendMasterPoint => LegendVisible ? Plugin.Layer.Legend.MasterScreenPoint() : new Vector2(-1f, -1f);
        public static Vector2 LegendStylePoint => LegendVisible ? Plugin.Layer.Legend.StyleScreenPoint() : new Vector2(-1f, -1f);

        public static string MarkerFilePath => On ? Plugin.Layer.MarkerPath : null;
        public static string LegendFilePath => On ? Plugin.Layer.LegendPath : null;
        public static string LastLoadNote => On ? Plugin.Layer.LastLoadNote : null;

        public static void SaveNow()
        {
            if (On) Plugin.Layer.SaveNow();
        }

        // test-only
        public static bool AddMarkerForTest(string kind, Vector3 pos)
        {
            // True only when the mod is on, the kind parses and Markers.Add reports the marker as
            // added.
            return On && Kinds.TryParse(kind, out var k) && Plugin.Layer.Markers.Add(k, pos.x, pos.z, false);
        }

        public static void ClearForTest()
        {
            if (!On) return;
            // The clear is followed by a save, so the stored marker file is emptied as well as
            // memory.
            Plugin.Layer.Markers.Clear();
            Plugin.Layer.SaveNow();
        }

        public static int ForgetMarkersNearForTest(Vector3 pos, float radius)
        {
            if (!On) return 0;
            var all = Plugin.Layer.Markers.All;
            int removed = 0;
            // Walks from the end, so the indices still to visit stay valid if Remove shrinks the
            // list that All returns. Only markers that Remove reports as removed are counted.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var m = all[i];
                float dx = m.X - pos.x, dz = m.Z - pos.z;
                if (dx * dx + dz * dz <= radius * radius && Plugin.Layer.Markers.Remove(m)) removed++;
            }
            // Saves only when at least one marker was removed.
            if (removed > 0) Plugin.Layer.SaveNow();
            return removed;
        }

        public static float SameSpot => MarkerSet.SameSpot;

        /// <summary>
        /// Re-evaluated on each access and null when the mod is off, which is why every path member
        /// checks it first.
        /// </summary>
        static PathRecorder Trails => On ? Plugin.Layer.Trails : null;

        // cells of each path kind
        public static string PathCounts
        {
            get
            {
                if (Trails == null) return "0 0 0";
                // The three grid counts, space separated, in the order Count returns them.
                Trails.Grid.Count(out int d, out int p, out int f);
                return d + " " + p + " " + f;
            }
        }

        // path cells near a point
        public static int PathCellsNear(Vector3 pos, float radius)
        {
            if (Trails == null) return 0;
            int n = 0;
            // Checks the (2r+1) by (2r+1) square around the rounded centre, keeping integer cells
            // within radius of the exact position. For example, radius 1.5 at (10, y, 10) gives r
            // = 2 and 25 candidates, of which the 9 with dx*dx + dz*dz <= 2.25 are checked against
            // the grid.
            int r = Mathf.CeilToInt(radius);
            int cx = Mathf.RoundToInt(pos.x), cz = Mathf.RoundToInt(pos.z);
            for (int z = cz - r; z <= cz + r; z++)
                for (int x = cx - r; x <= cx + r; x++)
                {
                    float dx = x - pos.x, dz = z - pos.z;
                    if (dx * dx + dz * dz <= radius * radius && Trails.Grid.Get(x, z) != PathKind.None) n++;
                }
            return n;
        }

        // the kind at one world position
        public static string PathAt(Vector3 pos)
        {
            // Cells are addressed by world coordinates rounded to the nearest whole number, so
            // (10.4, y, -3.6) reads cell (10, -4).
            return Trails != null ? Trails.Grid.Get(Mathf.RoundToInt(pos.x), Mathf.RoundToInt(pos.z)).ToString() : "None";
        }

        // what the load produced, not what is on disk
        public static string LoadedPathCounts => Trails != null ? Trails.LoadedCounts : "0 0 0";
        public static int PathZones => Trails != null ? Trails.Grid.ZoneCount : 0;
        public static double LastPathScanMs => Trails != null ? Trails.LastScanMs : 0.0;
        public static int LastPathScanCells => Trails != null ? Trails.LastScanCells : 0;
        public static int LastPathScanZones => Trails != null ? Trails.LastScanZones : 0;
        public static string PathFilePath => Trails != null ? Trails.FilePath : null;

        public static bool PathsShown
        {
            get { return Plugin.Cfg != null && Plugin.Cfg.ShowPaths.Value; }
            // Writes the config entry directly. Without a config the setter does nothing and the
            // getter reads false.
            set { if (Plugin.Cfg != null) Plugin.Cfg.ShowPaths.Value = value; }
        }

        // test only
        public static void ClearPathsForTest()
        {
            if (Trails == null) return;
            Trails.Grid.Clear();
            Trails.Grid.Publish();
            Trails.SaveNow();
        }

        // what path drawing has cost on the main thread
        public static double PathMainMaxMs => PathCost.MainMaxMs;

        // one line, enough to compare a build with the scan off and one with it on
        public static string PathCostSummary =>
            "main thread " + PathCost.MainTotalMs.ToString("F1") + " ms over " + PathCost.MainFrames
            + " frames, worst frame " + PathCost.MainMaxMs.ToString("F2") + " ms; " + PathCost.TileSummary();

        // start of a measured run, so nothing from before stays in it
        public static void ResetPathCost()
        {
            // Clears the static PathCost figures, whether or not the mod is on.
            PathCost.Reset();
        }

        // an extra delay in tile drawing, for tests
        public static int TileDelayMsForTest
        {
            // Stored as a static on MapStyler, so it can be set with the mod off.
            get { return MapStyler.TileDelayMsForTest; }
            set { MapStyler.TileDelayMsForTest = value; }
        }

        public static string LargeTileStateAt(Vector3 world)
        {
            if (!On) return "";
            // Four space-separated numbers: InFlight as 0 or 1, Deliveries, Stale as 0 or 1, and
            // DeliveredFrame, such as 1 3 0 1520. The string is empty when the mod is off or no
            // large tile is found at the point.
            var t = Plugin.Styler.LargeTileAt(world);
            if (t == null) return "";
            return (t.InFlight ? 1 : 0) + " " + t.Deliveries + " " + (t.Stale ? 1 : 0) + " " + t.DeliveredFrame;
        }

        // whether the finished distances have been given to the grid yet, on the main thread
        public static int PathDistancesAppliedFrame => Trails != null ? Trails.DistancesAppliedFrame : 0;

        // a disc of dirt at a point, without walking there
        public static void AddPathForTest(Vector3 at, float radius)
        {
            if (Trails == null) return;
            // Unlike PathCellsNear, distance is measured from the rounded centre, so radius 1
            // marks exactly 5 cells: the centre and its four neighbours. Every cell in the disc is
            // set to Dirt, whatever kind it held.
            int rr = Mathf.CeilToInt(radius);
            for (int dz = -rr; dz <= rr; dz++)
                for (int dx = -rr; dx <= rr; dx++)
                    if (dx * dx + dz * dz <= radius * radius)
                        Trails.Grid.Set(Mathf.RoundToInt(at.x) + dx, Mathf.RoundToInt(at.z) + dz, PathKind.Dirt);
            // PublishCells runs once after all cells are set, not once per cell.
            Trails.Grid.PublishCells();
        }

        // the paint pool, in the console
        public static int PaintThreads => PaintPool.CurrentThreads;
        /// <summary>
        /// PaintPool settings are static, so they can be read and written with the mod off.
        /// </summary>
        public static int PaintThreadsOverride
        {
            get { return PaintPool.ThreadsOverride; }
            set { PaintPool.ThreadsOverride = value; }
        }
        public static bool PaintOldWayForTest
        {
            get { return PaintPool.OldWayForTest; }
            set { PaintPool.OldWayForTest = value; }
        }
        // main thread cost of texture uploads
        public static double UploadMsThisFrame => FrameCost.UploadThisFrameMs;
        public static double UploadMaxMs => FrameCost.UploadMaxMs;
        public static double UploadTotalMs => FrameCost.UploadTotalMs;
        public static void ResetUploadCost() => FrameCost.Reset();

        // the mod's own cost this frame
        public static double ModMsThisFrame => FrameCost.ModThisFrameMs;

        public static void SavePathsNow()
        {
            // Does nothing when the mod is off or there is no path recorder.
            if (Trails != null) Trails.SaveNow();
        }
    }
}
