using System;
using HostStub;
using PeldeBex.Cartographer.Render;
using UnityEngine;
using Xunit;

namespace PeldeBex.Cartographer.Tests
{
    public class StylerTests
    {
        static void Settle(string style)
        {
            Assert.True(CartographerControl.SetStyle(style));
            Assert.True(Boot.WaitFor(() => CartographerControl.Bound && CartographerControl.Settled), style + " never settled");
        }

        // the share of texels of two RGBA32 level-0 images that differ visibly
        static float Differ(byte[] a, byte[] b, int n)
        {
            int d = 0;
            for (int i = 0; i < n * n; i++)
                if (Math.Abs(a[i * 4] - b[i * 4]) + Math.Abs(a[i * 4 + 1] - b[i * 4 + 1]) + Math.Abs(a[i * 4 + 2] - b[i * 4 + 2]) > 12) d++;
            return d / (float)(n * n);
        }

        static int Texel(float w) => (int)(w / Boot.Map.m_pixelSize + Boot.Map.m_textureSize / 2);

        static Color32 At(byte[] raw, float wx, float wz)
        {
            int i = (Texel(wz) * Boot.Map.m_textureSize + Texel(wx)) * 4;
            return new Color32(raw[i], raw[i + 1], raw[i + 2], 255);
        }

        [Fact]
        public void EachStylePaintsItsOwnMapWithLandSeaAndFogOnBothImages()
        {
            Boot.Start();
            // the sea beyond the shore, seen once
            Boot.Player.transform.position = new Vector3(1250f, 30f, 0f);
            Boot.Frames(2);
            Boot.Player.transform.position = Vector3.zero;
            int n = Boot.Map.m_textureSize;
            var shots = new[] { Boot.Map.m_mapTexture.GetRawTextureData() };
            foreach (var style in new[] { "Topographic", "Parchment", "Atlas", "Night" })
            {
                Settle(style);
                var tex = CartographerControl.BaseTexture;
                Assert.Same(tex, Boot.Map.m_mapImageLarge.texture);
                Assert.Same(tex, Boot.Map.m_mapImageSmall.texture);
                var raw = tex.GetRawTextureData();
                foreach (var other in shots) Assert.True(Differ(raw, other, n) > 0.2f, style + " is too like another map");
                Color32 land = At(raw, 0f, 0f), sea = At(raw, 1250f, 0f), fog = At(raw, -900f, -900f);
                Assert.NotEqual(land, sea);
                Assert.NotEqual(land, fog);
                Assert.NotEqual(sea, fog);
                Array.Resize(ref shots, shots.Length + 1);
                shots[shots.Length - 1] = raw;
            }
        }

        [Fact]
        public void ZoomedInTheLargeMapShowsTilesWithDetailAndFogAsExplored()
        {
            Boot.Start("[Style]\nCurrent = Topographic\n");
            Settle("Topographic");
            Boot.OpenLargeMap(0.25f);
            var styler = Plugin.Styler;
            Assert.True(Boot.WaitFor(() => CartographerControl.LargeTilesShown > 0 && styler.LargeTileAt(Vector3.zero)?.Revealed == true));
            Assert.Equal(0, CartographerControl.ForeignTilesShown);
            var tile = styler.LargeTileAt(Vector3.zero);
            var px = tile.Tex.GetRawTextureData();
            // Within one texel of the whole map the tile still changes from pixel to pixel.
            int per = 1 << tile.Level, changes = 0, pairs = 0;
            for (int y = 0; y < 256; y++)
                for (int x = 0; x + 1 < 256; x++)
                {
                    if ((x + 1) % per == 0) continue;
                    int i = (y * 256 + x) * 4;
                    pairs++;
                    if (px[i] != px[i + 4] || px[i + 1] != px[i + 5] || px[i + 2] != px[i + 6]) changes++;
                }
            Assert.True(changes > pairs / 5, changes + " of " + pairs);
            Assert.True(CartographerControl.CountTileFogMismatches() == 0, CartographerControl.LastTileFogDetails);
            Assert.True(CartographerControl.LastTileFogSampled > 0);
        }

        [Fact]
        public void ExploredGroundIsStyledSoonWithNoFogLeakAndVanillaPutsTheGamesMapBack()
        {
            Boot.Start("[Style]\nCurrent = Atlas\n");
            var large = Boot.Map.m_mapImageLarge.material;
            var small = Boot.Map.m_mapImageSmall.material;
            Settle("Atlas");
            int regions = CartographerControl.RegionRenders;
            Boot.Walk(new Vector3(0f, 40f, 80f));
            Assert.True(Boot.WaitFor(() => CartographerControl.CountFogLeaks() == 0, 1.5f), CartographerControl.CountFogLeaks() + " leaks");
            Assert.True(CartographerControl.LastFogChecked > 0);
            Assert.True(CartographerControl.RegionRenders > regions);
            Settle("Vanilla");
            Assert.Same(Boot.Map.m_mapTexture, Boot.Map.m_mapImageLarge.texture);
            Assert.Same(Boot.Map.m_mapTexture, Boot.Map.m_mapImageSmall.texture);
            Assert.Same(large, Boot.Map.m_mapImageLarge.material);
            Assert.Same(small, Boot.Map.m_mapImageSmall.material);
            Assert.Equal(0, CartographerControl.CountFogLeaks());
            Assert.Equal(0, CartographerControl.LastFogChecked);
        }

        [Fact]
        public void ASwitchLandsOnlyWhenItsRenderIsDone()
        {
            Boot.Start("[Style]\nCurrent = Topographic\n");
            Settle("Topographic");
            var styler = Plugin.Styler;
            var old = styler.BaseTexture;
            int full = styler.FullRenders;
            bool busy = false;
            CartographerControl.SetStyle("Night");
            Assert.True(Boot.WaitFor(() =>
            {
                var shown = Boot.Map.m_mapImageLarge.texture;
                if (styler.Active == MapStyle.Topographic) { Assert.Same(old, shown); busy |= styler.Busy; }
                else { Assert.Same(styler.BaseTexture, shown); Assert.Equal(full + 1, styler.FullRenders); }
                return CartographerControl.Settled;
            }));
            Assert.True(busy);
            Assert.Equal(MapStyle.Night, styler.Active);
        }

        [Fact]
        public void ShutdownTwicePutsTheGamesMapBackAndTheNextFrameOrANewMapBindsAgain()
        {
            Boot.Start("[Style]\nCurrent = Parchment\n");
            var material = Boot.Map.m_mapImageLarge.material;
            Settle("Parchment");
            Plugin.Styler.Shutdown();
            Plugin.Styler.Shutdown();
            Assert.Same(Boot.Map.m_mapTexture, Boot.Map.m_mapImageLarge.texture);
            Assert.Same(material, Boot.Map.m_mapImageLarge.material);
            Assert.Null(CartographerControl.BaseTexture);
            Settle("Parchment");
            Assert.Same(CartographerControl.BaseTexture, Boot.Map.m_mapImageLarge.texture);
            // a new world brings a new map, which is bound and styled again
            Boot.Enter();
            Boot.Frames(1);
            Settle("Parchment");
            Assert.Same(CartographerControl.BaseTexture, Boot.Map.m_mapImageLarge.texture);
        }

        [Fact]
        public void ABindThatThrowsFailsTheStylerAndLeavesTheGamesMap()
        {
            Boot.Start("[Style]\nCurrent = Night\n", enter: false);
            Boot.Enter();
            Boot.Map.m_heightTexture = new Texture2D(8, 8, TextureFormat.RFloat, false);
            Assert.True(Boot.WaitFor(() => CartographerControl.Failed));
            Boot.Frames(10);
            Assert.True(Plugin.Active);
            Assert.Contains("128 x 128", CartographerControl.Failure);
            Assert.Equal("Vanilla", CartographerControl.ActiveStyle);
            Assert.Same(Boot.Map.m_mapTexture, Boot.Map.m_mapImageLarge.texture);
            Assert.Single(Host.Log, l => l.Contains("Cartographer hit an error"));
        }
    }
}
