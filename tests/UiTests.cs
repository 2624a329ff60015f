/*
 * Drives the marker layer's interface through a simulated host. Markers are either found by
 * walking near world objects or added directly through a test hook. The large map is then opened,
 * and frames are stepped before the tests read group counts, hover text, badges, legend rows and
 * the saved marker file. OpenWith installs the game's own right-click handler before the first
 * frame so the layer wraps it. Row reads legend rows by child name and takes each row's last child
 * as its value text.
 */
using System;
using System.IO;
using System.Linq;
using HostStub;
using UnityEngine;
using Xunit;
using C = PeldeBex.Cartographer.CartographerControl;

namespace PeldeBex.Cartographer.Tests
{
    public class UiTests
    {
        // Markers put straight into the layer, the large map open on them; the game's own
        // right-click handler is on the map before the mod hooks it.
        static void OpenWith(Action<UIInputHandler> game, params (string kind, float x, float z)[] marks)
        {
            Boot.Start(enter: false);
            Boot.Enter();
            Boot.Map.m_mapImageLarge.GetComponent<UIInputHandler>().m_onRightClick = game;
            Host.Frame();
            // Asserting on each add makes a rejected kind fail here rather than show up later as a
            // wrong count.
            foreach (var m in marks) Assert.True(C.AddMarkerForTest(m.kind, new Vector3(m.x, 0f, m.z)));
            Boot.OpenLargeMap(0.3f);
            // The tests read group screen points straight after this, so frames are stepped once
            // the map is open.
            Boot.Frames(2);
        }

        [Fact]
        public void FoundMarkersShowAsGroupedIconsWithABadgeAndTheHoverCardNamesThem()
        {
            Boot.Start();
            GameWorld.AddObject("MineRock_Copper", new Vector3(20f, 40f, 10f));
            // The two copper rocks are 10 units apart (dx 8, dz 6) and form one group, while the
            // distant tar pit forms its own: 3 markers in 2 groups.
            GameWorld.AddObject("MineRock_Copper", new Vector3(28f, 40f, 16f));
            GameWorld.AddLocation("TarPit1", new Vector3(-30f, 40f, -25f));
            Boot.Walk(new Vector3(5f, 40f, 5f));
            // Discovery happens over frames, so the test polls until the count settles.
            Assert.True(Boot.WaitFor(() => C.MarkerCount == 3));
            Assert.Equal(2, C.SmallGroupsShown);

            Boot.OpenLargeMap(0.3f);
            Boot.Frames(1);
            Assert.Equal(2, C.LargeGroupsShown);
            // Each group reports its kind and count, and sorting makes the check independent of
            // draw order.
            Assert.Equal(new[] { "Copper 2", "Tar 1" }, C.LargeGroupKinds().OrderBy(k => k));
            // Each icon's first child is its count badge, shown only on a group of more than one.
            var root = Plugin.Layer.LargeView.Root;
            var badges = Enumerable.Range(0, C.LargeGroupsShown).Select(i => root.GetChild(i).GetChild(0));
            // Only the copper group holds more than one marker, so the single active badge reads
            // "2".
            Assert.Equal(new[] { "2" }, badges.Where(b => b.gameObject.activeSelf).Select(b => b.GetChild(0).GetComponent<TMPro.TextMeshProUGUI>().text));

            ZInput.pointerPosition = C.GroupScreenPoint("Copper");
            Boot.Frames(1);
            Assert.Equal("Copper deposits (2)", C.HoverText);
            ZInput.pointerPosition = C.GroupScreenPoint("Tar");
            Boot.Frames(1);
            Assert.Equal("Tar pit", C.HoverText);
        }

        [Fact]
        public void ARightClickRemovesTheGroupAndSavesUnlessAGamePinIsThereOrThePlayerTypes()
        {
            int gameClicks = 0;
            // The three kinds sit far apart, so each forms its own group and can be clicked alone.
            OpenWith(_ => gameClicks++, ("Copper", 20f, 10f), ("Tin", -30f, -20f), ("Iron", 60f, -60f));
            Assert.True(Host.RightClick(C.GroupScreenPoint("Copper")));
            Assert.Equal(0, C.CountOf("Copper"));
            // The game's handler still runs once even though the layer removed the group.
            Assert.Equal(1, gameClicks);
            // The removal is written to the marker file at once.
            var saved = File.ReadAllText(C.MarkerFilePath);
            Assert.DoesNotContain("Copper", saved);
            Assert.Contains("Tin", saved);

            Boot.Frames(1);
            // The pin is one unit from the tin marker on each axis, so the click falls on both and
            // the marker is kept.
            Boot.Map.AddPin(new Vector3(-31f, 0f, -21f), Minimap.PinType.Icon0, "camp");
            Host.RightClick(C.GroupScreenPoint("Tin"));
            Assert.Equal(1, C.CountOf("Tin"));
            Assert.StartsWith("left to the game", C.LastRightClickNote);

            // A visible console counts as typing; finally hides it again so later tests are not
            // affected.
            Console.Visible = true;
            try
            {
                Host.RightClick(C.GroupScreenPoint("Iron"));
                Assert.Equal(1, C.CountOf("Iron"));
                Assert.StartsWith("ignored: typing", C.LastRightClickNote);
            }
            finally
            {
                Console.Visible = false;
            }
        }

        [Fact]
        public void TheLayerKeyAndTheLegendsClicksSwitchMarkersAndStyleAndKeepThatAcrossAReturn()
        {
            OpenWith(null, ("Copper", 20f, 10f), ("Tin", -30f, -20f));
            // The slash key toggles the whole layer, and a second press brings both groups back.
            Host.Press(KeyCode.Slash);
            Boot.Frames(1);
            Assert.False(C.LayerShown);
            Assert.Equal(0, C.LargeGroupsShown);
            Host.Press(KeyCode.Slash);
            Boot.Frames(1);
            Assert.Equal(2, C.LargeGroupsShown);

            Assert.True(Host.Click(C.LegendRowPoint("Copper")));
            Boot.Frames(1);
            Assert.False(C.IsKindShown("Copper"));
            Assert.Equal(new[] { "Tin 1" }, C.LargeGroupKinds());
            // A hidden kind keeps its count of "1" but is drawn dimmed.
            Assert.True(Row("Copper", out float dim) == "1" && dim < 1f);
            Assert.True(Row("Tin", out float lit) == "1" && lit == 1f);
            // These clicks turn the layer off and switch the style, and the same state is checked
            // again after leaving and re-entering.
            Assert.True(Host.Click(C.LegendMasterPoint));
            Assert.True(Host.Click(C.LegendStylePoint));
            Boot.Frames(1);
            AssertOffAndTopographic();

            GameWorld.Leave();
            Boot.Frames(2);
            Boot.Enter();
            Boot.Frames(2);
            Boot.OpenLargeMap(0.3f);
            Boot.Frames(1);
            Assert.True(C.LegendVisible);
            Assert.False(C.IsKindShown("Copper"));
            Assert.True(C.IsKindShown("Tin"));
            AssertOffAndTopographic();
        }

        // The layer off dims every kind row, the hidden one too.
        static void AssertOffAndTopographic()
        {
            Assert.False(C.LayerShown);
            Assert.Equal("Topographic", C.Style);
            Assert.Equal("off", Row("All markers", out _));
            Assert.Equal("Topographic", Row("Map style", out _));
            Assert.True(Row("Tin", out float a) == "1" && a < 1f);
        }

        // A legend row's value on the right, and how opaque it is drawn.
        static string Row(string label, out float alpha)
        {
            var root = Plugin.Layer.Legend.Root;
            for (int i = 0; i < root.childCount; i++)
            {
                var row = root.GetChild(i);
                if (row.name != label) continue;
                // The last child is the value text; an unmatched label gives null and alpha -1, so
                // the callers' comparisons fail instead of throwing.
                var value = row.GetChild(row.childCount - 1).GetComponent<TMPro.TextMeshProUGUI>();
                alpha = value.color.a;
                return value.text;
            }
            alpha = -1f;
            return null;
        }
    }
}
