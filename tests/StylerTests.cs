/*
 * Checks the map styler. Each style paints its own base texture onto both map images, zoomed tiles
 * add detail and follow the fog, and new exploration is restyled by region renders. A style switch
 * shows only when its render is done, and Vanilla, shutdown or a failing bind leave the game's own
 * texture and materials. Settle switches style and waits until the styler is bound and settled,
 * while Differ, Texel and At read the raw RGBA32 bytes of the map texture by world position.
 */
using System;
using System.Threading;
using HostStub;
using PeldeBex.Cartographer.Render;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PeldeBex.Cartographer.Tests
{
    public class StylerTests
    {
        static void Settle(string style)
        {
            Assert.True(CartographerControl.SetStyle(style));
            // Bound and Settled together mean the chosen style's texture is in place, not just
            // requested.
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

        /// <summary>
        /// Turns world metres into a texel index by dividing by metres per texel and shifting by
        /// half the texture, so world 0 falls on the map's centre.
        /// </summary>
        static int Texel(float w) => (int)(w / Boot.Map.m_pixelSize + Boot.Map.m_textureSize / 2);

        static Color32 At(byte[] raw, float wx, float wz)
        {
            // Rows follow z and columns follow x; alpha is fixed at 255 so colours compare by red,
            // green and blue only.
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
                // Each style must differ in more than a fifth of its texels from the vanilla
                // texture and from every style before it.
                foreach (var other in shots) Assert.True(Differ(raw, other, n) > 0.2f, style + " is too like another map");
                Color32 land = At(raw, 0f, 0f), sea = At(raw, 1250f, 0f), fog = At(raw, -900f, -900f);
                Assert.NotEqual(land, sea);
                Assert.NotEqual(land, fog);
                Assert.NotEqual(sea, fog);
                Array.Resize(ref shots, shots.Length + 1);
                shots[shots.Length - 1] = raw;
            }
        }

        // The topmost active image of the large map's tile layer over the map's centre, where the player is.
        static RawImage TileOverPlayer()
        {
            var map = Boot.Map.m_mapImageLarge.rectTransform;
            RawImage top = null;
            for (int i = 0; i < map.childCount; i++)
            {
                var layer = map.GetChild(i);
                // Only the active large tile layer counts, and the last child that covers the
                // centre wins, since later siblings in Unity UI draw above earlier ones.
                if (layer.name != "Cartographer Tiles Large" || !layer.gameObject.activeSelf) continue;
                for (int j = 0; j < layer.childCount; j++)
                {
                    var img = layer.GetChild(j).GetComponent<RawImage>();
                    if (img.gameObject.activeSelf && RectTransformUtility.RectangleContainsScreenPoint(img.rectTransform, map.position)) top = img;
                }
            }
            return top;
        }

        [Fact]
        public void ZoomedInTheLargeMapShowsSharperTilesWithDetailAndFogAsExplored()
        {
            Boot.Start("[Style]\nCurrent = Topographic\n");
            var at = new Vector3(5f, 40f, 5f);
            Boot.Player.transform.position = at;
            Settle("Topographic");
            Boot.OpenLargeMap(0.25f);
            var styler = Plugin.Styler;
            // The tile counts as shown once the image over the player carries the styler's texture
            // at full alpha.
            Assert.True(Boot.WaitFor(() => TileOverPlayer() is { } shown && shown.texture == styler.LargeTileAt(at)?.Tex && shown.color.a == 1f));
            var tile = styler.LargeTileAt(at);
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

            // A step closer, with the painting slowed: the coarser tile stays until the sharper one has landed.
            int level = styler.LargeTiles.Level;
            // Painting is slowed so a frame with no tile would set gap; the coarser tile must stay
            // until the next level's tile replaces it.
            CartographerControl.TileDelayMsForTest = 30;
            Boot.Map.m_largeZoom = 0.125f;
            bool gap = false;
            bool sharp = Boot.WaitFor(() =>
            {
                var shown = TileOverPlayer();
                gap |= shown?.texture == null;
                return styler.LargeTiles.Level == level + 1 && shown?.texture == styler.LargeTileAt(at)?.Tex;
            });
            CartographerControl.TileDelayMsForTest = 0;
            Assert.True(sharp && !gap);

            // Another style while zoomed in: no tile of the one before is shown again.
            Assert.True(CartographerControl.SetStyle("Night"));
            Assert.True(Boot.WaitFor(() =>
            {
                // Checked on every frame: no tile painted for the earlier style may be shown.
                Assert.Equal(0, CartographerControl.ForeignTilesShown);
                return CartographerControl.Settled && TileOverPlayer()?.texture == styler.LargeTileAt(at)?.Tex;
            }));
        }

        [Fact]
        public void NewlyExploredGroundIsStyledWithinASecondAndVanillaPutsTheGamesMapBack()
        {
            Boot.Start("[Style]\nCurrent = Atlas\n");
            var large = Boot.Map.m_mapImageLarge.material;
            var small = Boot.Map.m_mapImageSmall.material;
            Settle("Atlas");
            int regions = CartographerControl.RegionRenders;
            var fogged = At(CartographerControl.BaseTexture.GetRawTextureData(), 250f, 0f);
            // Counted from the frame that explores it, with the worker given time.
            Boot.Player.transform.position = new Vector3(250f, 40f, 0f);
            int frames = 0;
            // Runs up to 60 frames of at least 10 ms each and stops once the colour at 250, 0
            // differs from the fog.
            while (frames < 60 && At(CartographerControl.BaseTexture.GetRawTextureData(), 250f, 0f).Equals(fogged))
            {
                Host.Frame();
                Thread.Sleep(10);
                frames++;
            }
            var styled = At(CartographerControl.BaseTexture.GetRawTextureData(), 250f, 0f);
            Assert.True(frames < 60, "still fog after a second");
            // A region render brought the change, and the fog check looked at some texels and
            // found no leaks.
            Assert.True(CartographerControl.RegionRenders > regions);
            Assert.Equal(0, CartographerControl.CountFogLeaks());
            Assert.True(CartographerControl.LastFogChecked > 0);
            // A whole render of the map as explored now paints the same land there.
            Settle("Night");
            Settle("Atlas");
            // A full render after switching away and back gives the same colour the region render
            // did.
            Assert.Equal(styled, At(CartographerControl.BaseTexture.GetRawTextureData(), 250f, 0f));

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
                // While the old style is still active, its texture stays on screen; once the
                // switch lands, the new texture shows with exactly one more full render.
                if (styler.Active == MapStyle.Topographic) { Assert.Same(old, shown); busy |= styler.Busy; }
                else { Assert.Same(styler.BaseTexture, shown); Assert.Equal(full + 1, styler.FullRenders); }
                return CartographerControl.Settled;
            }));
            // The styler must have been seen busy while the old texture was still shown.
            Assert.True(busy);
            Assert.Equal(MapStyle.Night, styler.Active);
        }

        [Fact]
        public void ShutdownTwicePutsTheGamesMapBackAndTheNextFrameOrANewMapBindsAgain()
        {
            Boot.Start("[Style]\nCurrent = Parchment\n");
            var material = Boot.Map.m_mapImageLarge.material;
            Settle("Parchment");
            // A second Shutdown is harmless; after both, the game's texture and material are back
            // and no base texture is held.
            Plugin.Styler.Shutdown();
            Plugin.Styler.Shutdown();
            Assert.Same(Boot.Map.m_mapTexture, Boot.Map.m_mapImageLarge.texture);
            Assert.Same(material, Boot.Map.m_mapImageLarge.material);
            Assert.Null(CartographerControl.BaseTexture);
            // Settling again binds once more, without any restart.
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
            // An 8 by 8 height texture makes the bind throw IndexOutOfRangeException. The styler
            // fails, but the mod stays active, shows Vanilla, keeps the game's texture and logs
            // the error once.
            Boot.Map.m_heightTexture = new Texture2D(8, 8, TextureFormat.RFloat, false);
            Assert.True(Boot.WaitFor(() => CartographerControl.Failed));
            Boot.Frames(10);
            Assert.True(Plugin.Active);
            Assert.StartsWith("IndexOutOfRangeException", CartographerControl.Failure);
            Assert.Equal("Vanilla", CartographerControl.ActiveStyle);
            Assert.Same(Boot.Map.m_mapTexture, Boot.Map.m_mapImageLarge.texture);
            Assert.Single(Host.Log, l => l.Contains("Cartographer hit an error"));
        }
    }
}
