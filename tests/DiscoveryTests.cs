/*
 * Drives the running mod through the host and its console to check discovery markers: which
 * deposits and places a walk marks, how a marker is judged gone, how markers are saved per world
 * and legends per character, how a damaged file is moved aside, and how failures and quitting put
 * the game's map back. Each host fact starts with Boot.Start, sets up the world through GameWorld,
 * then runs frames with Host.Frame or the Boot helpers before reading state through
 * CartographerControl, so most assertions hold only after enough frames have run. The last facts
 * call MarkerSet, MarkerFile, Grouping and Kinds directly, without the host.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HostStub;
using PeldeBex.Cartographer.Discovery;
using PeldeBex.Cartographer.Ui;
using UnityEngine;
using Xunit;
using CC = PeldeBex.Cartographer.CartographerControl;

namespace PeldeBex.Cartographer.Tests
{
    public class DiscoveryTests
    {
        /// <summary>
        /// Puts a point at height 40 so each test gives a spot by its x and z alone; every object,
        /// location and walk target shares that height.
        /// </summary>
        static Vector3 At(float x, float z) => new Vector3(x, 40f, z);

        // Frames without the worker waits of Boot.WaitFor: only the layer's own clock matters here.
        static void FramesUntil(Func<bool> done, int most)
        {
            // Stops at the first frame where done holds, or after most frames. It never fails on
            // its own, so the caller must assert the outcome afterwards.
            for (int n = 0; n < most && !done(); n++) Host.Frame();
        }

        [Fact]
        public void WalkingMarksWhatIsNearOnExploredGroundOnceAndDropsDepositsFoundGone()
        {
            Boot.Start(enter: false);
            Boot.Enter();
            // Explored ground is a strip along the walk; a patch far off was explored before.
            Boot.Map.m_exploreRadius = 25f;
            Boot.Map.Explore(At(130, 0), 30f);
            var copper = GameWorld.AddObject("rock4_copper", At(10, 10));
            var iron = GameWorld.AddObject("mudpile", At(45, -10));
            GameWorld.AddObject("MineRock_Tin", At(50, 10));
            GameWorld.AddLocation("TarPit1", At(-10, -15));
            // The picked tar beside the first pit makes that pit's marker dim in the list below;
            // the second pit's tar is unpicked, so its marker is bright.
            GameWorld.AddObject("Pickable_Tar", At(-8, -15)).Set(ZDOVars.s_picked, true);
            GameWorld.AddLocation("TarPit2", At(30, 15));
            GameWorld.AddObject("Pickable_Tar", At(32, 15));
            GameWorld.AddLocation("Crypt2", At(20, 15));
            GameWorld.AddLocation("Eikthyrnir", At(40, -15));
            GameWorld.AddLocation("Vendor_BlackForest", At(60, -5));
            // Silver lies on ground explored earlier but at least 90 m from any point of the walk,
            // and the meteorite at z 50 lies off the 25 m strip, so neither is marked.
            GameWorld.AddObject("silvervein", At(130, 0));
            GameWorld.AddObject("MineRock_Meteorite", At(20, 50));

            Boot.Walk(At(40, 0));
            foreach (var k in new[] { "Copper", "Iron", "Tin", "Dungeon", "BossAltar", "Trader" })
                Assert.Equal(1, CC.CountOf(k));
            Assert.Equal(0, CC.CountOf("Silver") + CC.CountOf("Flametal"));
            // Eight markers: one each for the six kinds plus the two tar pits, listed with one
            // decimal and a dim flag on the picked one.
            Assert.Equal(8, CC.MarkerCount);
            Assert.Contains("Tar -10.0 -15.0 dim", CC.ListMarkers());
            Assert.Contains("Tar 30.0 15.0", CC.ListMarkers());

            // Both deposits go; only the player's own zone stays loaded, which holds the iron.
            GameWorld.RemoveObject(iron);
            GameWorld.RemoveObject(copper);
            // With no active area around the player, only the player's zone stays loaded, so the
            // copper's zone can't be checked and its marker must stay.
            ZoneSystem.instance.m_activeArea = 0;
            Host.Frame();
            int scans = CC.Scans;
            FramesUntil(() => CC.CountOf("Iron") == 0, 900);
            // The iron goes after exactly three scans that miss it, the same count of misses in a
            // row that MarkerSet.Judge needs in its own fact below.
            Assert.Equal(3, CC.Scans - scans);
            Assert.Equal(1, CC.CountOf("Copper"));
            Assert.Equal(1, CC.CountOf("Tin"));
        }

        [Fact]
        public void MarkersAndLegendAreKeptPerCharacterAndWorldAndADamagedFileIsMovedAside()
        {
            Boot.Start();
            string dir = Path.Combine(Paths.ConfigPath, "PeldeBex.Cartographer");
            // The file name joins the world's name, the low 16 bits of its stable hash and the
            // player number; legend-8 after entering as player 8 shows the trailing 7 is that
            // number.
            string file = Path.Combine(dir, "Isle-" + ("Isle".GetStableHashCode() & 0xFFFF) + "-7.markers");
            Assert.Equal(file, CC.MarkerFilePath);
            Assert.Equal(Path.Combine(dir, "legend-7.txt"), CC.LegendFilePath);
            CC.AddMarkerForTest("Silver", At(5, 5));
            CC.SetKindShown("Tin", false);
            Boot.Frames(100);
            // After 100 frames the legend change is on disk but the marker is not; the marker
            // reaches its file within 30 more frames, so marker saves wait longer than legend
            // saves.
            Assert.False(File.Exists(file));
            Assert.Contains("hide\tTin", File.ReadAllLines(CC.LegendFilePath));
            Boot.Frames(30);
            // A marker line is tab-separated: m, the kind, x, z, and a last field of 0 for this
            // marker, which is not dim.
            Assert.Contains("m\tSilver\t5\t5\t0", File.ReadAllLines(file));

            var before = CC.ListMarkers();
            GameWorld.Leave();
            Host.Frame();
            Boot.Enter();
            Host.Frame();
            // Leaving and entering again reloads from the file exactly the list shown before.
            Assert.Equal(before, CC.LoadedMarkers());
            Assert.Equal("Loaded 1 markers.", CC.LastLoadNote);

            Boot.Enter("Fjord");
            Host.Frame();
            Assert.Contains("Fjord-", CC.MarkerFilePath);
            Assert.Equal(0, CC.MarkerCount);
            // The legend belongs to the character, not the world, so Tin stays hidden in another
            // world; a new player number brings its own legend with every kind shown.
            Assert.False(CC.IsKindShown("Tin"));
            Boot.Enter(player: 8);
            Host.Frame();
            Assert.Equal(Path.Combine(dir, "legend-8.txt"), CC.LegendFilePath);
            Assert.Equal("No markers yet.", CC.LastLoadNote);
            Assert.True(CC.IsKindShown("Tin"));

            // Writes the default world's file without its end line, which makes it damaged.
            File.WriteAllText(file, MarkerFile.Header + " markers 1\nm\tSilver\t5\t5\t0\n");
            Boot.Enter();
            Host.Frame();
            Assert.Equal(0, CC.MarkerCount);
            // The damaged file is renamed with a .bad- suffix instead of being deleted, and the
            // load starts from no markers.
            Assert.StartsWith("The marker file was damaged (The file has no end line; it was cut short.) and was moved to " + file + ".bad-", CC.LastLoadNote);
            Assert.False(File.Exists(file));
            Assert.Single(Directory.GetFiles(dir, "*.markers.bad-*"));
        }

        [Fact]
        public void TheConsoleAnswersFromTheRunningMod()
        {
            // Range comes from the config text; the calls below answer from the live mod with no
            // frames run in between.
            Boot.Start("[Discovery]\nRange = 45\n");
            Assert.Equal(45f, CC.Range);
            Assert.True(CC.AddMarkerForTest("Iron", At(10, 0)));
            // A second Iron 2 m from the first is refused, and so is Rust, which is no kind.
            Assert.False(CC.AddMarkerForTest("Iron", At(12, 0)));
            Assert.False(CC.AddMarkerForTest("Rust", At(30, 0)));
            Assert.Equal(new[] { "Iron 10.0 0.0" }, CC.ListMarkers());
            Assert.Equal(1, CC.CountOf("Iron"));
            // The point (13, 4) lies exactly 5 m from (10, 0), a 3-4-5 triangle, so a 5 m search
            // still finds the Iron and the nearest distance is 5.
            Assert.True(CC.HasMarkerNear("Iron", At(13, 4), 5f));
            Assert.False(CC.HasMarkerNear("Tin", At(13, 4), 5f));
            Assert.Equal(5f, CC.NearestMarker(At(13, 4)), 3);
            int scans = CC.Scans;
            CC.Scan();
            Assert.Equal(scans + 1, CC.Scans);
            // Style names match in any case, and stepping forward from Night wraps round to
            // Vanilla.
            Assert.True(CC.SetStyle("night"));
            CC.CycleStyle(1);
            Assert.Equal("Vanilla", CC.Style);
            Assert.Equal("none yet", CC.LastRightClickNote);
            // Forgetting writes the file at once: a header line and an end line that counts zero
            // markers.
            Assert.Equal(1, CC.ForgetMarkersNearForTest(At(10, 0), 1f));
            Assert.Equal(new[] { MarkerFile.Header + " markers 1", "end 0" }, File.ReadAllLines(CC.MarkerFilePath));
        }

        [Fact]
        public void TheConsoleGivesNeutralValuesWhenTheModIsOff()
        {
            // With the mod off in config, every console value is neutral: zero counts, empty
            // lists, -1 for distances and points, null for paths and text, and no config folder
            // made.
            Boot.Start("[General]\nEnabled = false\n");
            Boot.Frames(2);
            Assert.False(Plugin.Active);
            Assert.False(CC.AddMarkerForTest("Iron", At(0, 0)));
            Assert.Equal(0, CC.MarkerCount + CC.CountOf("Iron") + CC.Scans + CC.LargeGroupsShown);
            Assert.Empty(CC.ListMarkers());
            Assert.Empty(CC.LoadedMarkers());
            Assert.Equal(-1f, CC.NearestMarker(At(0, 0)));
            Assert.Equal(-1, CC.CountFogLeaks());
            Assert.Equal("Vanilla", CC.ActiveStyle);
            Assert.True(CC.Settled);
            Assert.False(CC.LayerShown || CC.IsKindShown("Iron") || CC.LegendVisible || CC.Busy);
            Assert.Null(CC.MarkerFilePath ?? CC.LastLoadNote ?? CC.HoverText ?? (object)CC.BaseTexture);
            Assert.Equal(new Vector2(-1f, -1f), CC.GroupScreenPoint("Iron"));
            Assert.Equal("off", CC.LastRightClickNote);
            Assert.Equal("0 0 0", CC.PathCounts);
            Assert.False(Directory.Exists(Path.Combine(Paths.ConfigPath, "PeldeBex.Cartographer")));
        }

        [Fact]
        public void FiveFailingFramesInARowTurnTheModOffAndPutTheGamesMapBack()
        {
            Boot.Start("[Style]\nCurrent = Atlas\n");
            Assert.True(Boot.WaitFor(() => CC.ActiveStyle == "Atlas" && CC.Settled));
            Assert.NotSame(Boot.Map.m_mapTexture, Boot.Map.m_mapImageLarge.texture);
            // The game's session object is made anew and has no player profile yet: every frame throws.
            var game = Game.instance;
            var broken = new GameObject("game").AddComponent<Game>();
            Game.instance = broken;
            // Four failing frames, one good frame, then four more leave the mod running, because a
            // frame that works starts the count of failures in a row again.
            Boot.Frames(4);
            Game.instance = game;
            Host.Frame();
            Game.instance = broken;
            Boot.Frames(4);
            Assert.True(Plugin.Active);
            // The fifth failing frame in a row turns the mod off and puts the game's texture back
            // on the large map.
            Host.Frame();
            Assert.False(Plugin.Active);
            Assert.Same(Boot.Map.m_mapTexture, Boot.Map.m_mapImageLarge.texture);
            Assert.Contains("Center: Cartographer hit an error and turned itself off. The map is the game's own until you restart.", Boot.Player.Messages);
            // The exception is logged once, followed by a single line saying that further ones are
            // not logged.
            Assert.Single(Host.Log, l => l.Contains("NullReferenceException"));
            Assert.Single(Host.Log, l => l.StartsWith("Error: Cartographer hit an error; further ones are not logged."));
        }

        [Fact]
        public void LeavingOrQuittingSavesWhatIsPendingAndQuittingPutsTheGamesMapBackAndRemovesTheModsUi()
        {
            Boot.Start("[Style]\nCurrent = Night\n");
            string file = CC.MarkerFilePath;
            CC.AddMarkerForTest("Tin", At(3, 3));
            Host.Frame();
            // One frame is too soon for the pending marker to be saved; leaving the world saves it
            // on the next frame.
            Assert.False(File.Exists(file));
            GameWorld.Leave();
            Host.Frame();
            Assert.Contains("m\tTin\t3\t3\t0", File.ReadAllLines(file));

            Boot.Enter();
            var images = new[] { Boot.Map.m_mapImageLarge, Boot.Map.m_mapImageSmall };
            var materials = images.Select(i => i.material).ToArray();
            Assert.True(Boot.WaitFor(() => CC.ActiveStyle == "Night" && CC.Settled));
            CC.AddMarkerForTest("Copper", At(6, 3));
            Boot.OpenLargeMap();
            Host.Frame();
            Assert.NotSame(Boot.Map.m_mapTexture, images[0].texture);
            // Every object the mod made for its interface, plus a UiKit icon, must exist before
            // quitting.
            var made = new UnityEngine.Object[] { Plugin.Layer.LargeView.Root, Plugin.Layer.SmallView.Root, Plugin.Layer.Legend.Root, UiKit.Icon(Kind.Tin) };
            Assert.All(made, o => Assert.True(o != null));
            var texture = Boot.Map.m_mapTexture;
            Host.Quit();
            Host.Frame();
            Assert.Contains("m\tCopper\t6\t3\t0", File.ReadAllLines(file));
            // These are compared through UnityEngine.Object's equality, so destroyed objects read
            // as null.
            Assert.All(made, o => Assert.True(o == null));
            // Both map images get back the game's texture and their own earlier materials.
            Assert.All(images, i => Assert.Same(texture, i.texture));
            Assert.Equal(materials, images.Select(i => i.material));
        }

        [Fact]
        public void AMarkerFileIsRefusedUnlessWholeAndSmall()
        {
            var set = new MarkerSet();
            var m = new Marker { Kind = Kind.Iron, X = -1234.56f, Z = 0.1f, Dim = true };
            // Two identical markers parse into one; the listed line rounds to one decimal while
            // the stored x keeps its full value.
            Assert.True(MarkerFile.TryParseMarkers(MarkerFile.SerializeMarkers(new[] { m, m }), set, out _));
            Assert.Equal("Iron -1234.6 0.1 dim", DiscoveryLayer.Line(set.All.Single()));
            Assert.Equal(-1234.56f, set.All[0].X);
            string head = MarkerFile.Header + " markers 1\n", line = "m\tTin\t1\t2\t0\n";
            // Each text breaks one rule: a first line that isn't the expected header, an end count
            // that disagrees, an unknown kind, text after the end line, or no end line at all.
            foreach (var (text, why) in new[] {
                (MarkerFile.Header + " markers 2\n" + line + "end 1\n", "The first line is not"),
                (head + line + "end 2\n", "The end line says 2 markers, the file has 1."),
                (head + "m\tCobalt\t1\t2\t0\nend 1\n", "Line 2 is not a marker."),
                (head + line + "end 1\nm\n", "Text after the end line (line 4)."),
                (head + line, "The file has no end line") })
            {
                Assert.False(MarkerFile.TryParseMarkers(text, set, out string error));
                Assert.StartsWith(why, error);
            }

            string path = Path.Combine(Path.GetTempPath(), "cartographer-tests", Guid.NewGuid().ToString("N") + ".markers");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A file one byte over MaxBytes is refused before any reading: the parse callback
            // never runs, and the file is moved aside with the given suffix.
            using (var f = File.Create(path)) f.SetLength(MarkerFile.MaxBytes + 1);
            bool parsed = false;
            Assert.Equal(FileStatus.Corrupt, MarkerFile.Load(path, "s", t => { parsed = true; return null; }, out string err, out string aside));
            Assert.False(parsed);
            Assert.Equal("The file is far larger than any marker list.", err);
            Assert.Equal(path + ".bad-s", aside);
            Assert.True(File.Exists(aside) && !File.Exists(path));
            File.Delete(aside);
        }

        [Fact]
        public void AMarkerIsOnePerSpotAndGoesAfterThreeMissesInARow()
        {
            var set = new MarkerSet();
            Assert.True(set.Add(Kind.Iron, 0, 0));
            // The same kind closer than 4 m is refused, exactly 4 m is allowed, and another kind
            // may share the spot.
            Assert.False(set.Add(Kind.Iron, 3.9f, 0));
            Assert.True(set.Add(Kind.Iron, 4, 0));
            Assert.True(set.Add(Kind.Tin, 1, 0));
            var m = set.All[0];
            // A sighting between misses starts the count again, so two misses, a sighting and two
            // more misses never remove the marker.
            foreach (bool seen in new[] { false, false, true, false, false })
                Assert.False(set.Judge(m, seen));
            // This add is refused, being 1.4 m from m, yet it resets m's misses. The next two
            // misses still keep m, and only the third removes it.
            set.Add(Kind.Iron, 1, 1);
            Assert.False(set.Judge(m, false) || set.Judge(m, false));
            Assert.True(set.Judge(m, false));
            Assert.Equal(1, set.CountOf(Kind.Iron));
            Assert.DoesNotContain(m, set.All);
        }

        [Fact]
        public void GroupsTakeTheNearestGroupAndTheKindMostMembersAre()
        {
            var kinds = new[] { Kind.Tin, Kind.Copper, Kind.Tin, Kind.Tin, Kind.Copper, Kind.Iron, Kind.Tin, Kind.Copper, Kind.Tin, Kind.Copper };
            var xs = new float[] { 0, 16, 9, 12, -3, 100, 101, 102, 103, 104 };
            var marks = kinds.Select((k, i) => new Marker { Kind = k, Dim = i >= 4 }).ToList();
            // With a 10 m reach on x alone, x 0 and x 16 start the first two groups. x 9 is in
            // reach of both and joins the nearer one at 16, x 12 joins 16, x -3 joins 0, and x 100
            // to 104 form a third group.
            var groups = Grouping.Build(marks, xs, new float[10], 10f);
            // Tin and Copper tie: the first member's kind. Tin outnumbers Copper. Copper and Tin tie
            // ahead of the first member's Iron: the lower kind.
            Assert.Equal(new[] { Kind.Tin, Kind.Tin, Kind.Copper }, groups.Select(g => g.Kind));
            Assert.Equal(new[] { 2, 3, 5 }, groups.Select(g => g.Members.Count));
            // A group sits where its first member is, not at its members' mean, which would be
            // 12.33.
            Assert.Equal(16f, groups[1].X);
            // Only the third group, whose members are all dim, is dim; the first group has a
            // bright first member and a dim second one.
            Assert.Equal(new[] { false, false, true }, groups.Select(g => g.Dim));
            // Describe gives the leading kind with its count first, then the other kind in the
            // same wording Kinds.Hover uses for one.
            Assert.Equal("Tin (2), Copper deposit", groups[1].Describe());
        }

        [Fact]
        public void KindsParseTheExactNameAndWordTheCount()
        {
            foreach (Kind k in Enum.GetValues(typeof(Kind)))
                Assert.True(Kinds.TryParse(k.ToString(), out var back) && back == k);
            // Parsing is exact: wrong case, the name Other and null all fail.
            Assert.False(Kinds.TryParse("bossaltar", out _) || Kinds.TryParse("Other", out _) || Kinds.TryParse(null, out _));
            Assert.Equal("Silver vein", Kinds.Hover(Kind.Silver, 1));
            Assert.Equal("Silver veins (4)", Kinds.Hover(Kind.Silver, 4));
        }
    }
}
