/*
 * Checks how the mod starts through the host: the load line in the log and the style taken from
 * config, how the style key steps styles and when it is ignored, and the three cases where the mod
 * stays off and leaves the game's map texture and material untouched.
 */
using System.Linq;
using HostStub;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace PeldeBex.Cartographer.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadedThroughTheHostTheModStartsAndLogs()
        {
            Boot.Start("[Style]\nCurrent = Atlas\n");
            Assert.True(Plugin.Active);
            Assert.Contains(Host.Log, l => l.Contains("PeldeBex Cartographer 1.0.0 loaded. Map style Atlas."));
            Assert.Equal("Atlas", CartographerControl.Style);
        }

        [Fact]
        public void TheStyleKeyStepsTheStyleWithTheLargeMapOpenAndNoTyping()
        {
            Boot.Start();
            // With the large map closed, and again while the map's text input is active, the key
            // changes nothing.
            Host.Press(KeyCode.Quote);
            Boot.Frames(1);
            Assert.Equal("Vanilla", CartographerControl.Style);
            Boot.OpenLargeMap();
            Minimap.SetTextInput(true);
            Host.Press(KeyCode.Quote);
            Boot.Frames(1);
            Minimap.SetTextInput(false);
            Assert.Equal("Vanilla", CartographerControl.Style);

            Host.Press(KeyCode.Quote);
            Assert.True(Boot.WaitFor(() => CartographerControl.ActiveStyle == "Topographic" && CartographerControl.Settled));
            Assert.Same(CartographerControl.BaseTexture, Boot.Map.m_mapImageLarge.texture);
            Assert.Same(CartographerControl.BaseTexture, Boot.Map.m_mapImageSmall.texture);
            // Shift steps back, and from Vanilla back wraps to the last style.
            Host.Hold(KeyCode.LeftShift, true);
            Host.Press(KeyCode.Quote);
            Boot.Frames(1);
            Assert.Equal("Vanilla", CartographerControl.Style);
            Host.Press(KeyCode.Quote);
            Boot.Frames(1);
            Host.Hold(KeyCode.LeftShift, false);
            Assert.Equal("Night", CartographerControl.Style);
        }

        [Theory]
        [InlineData("off")]
        [InlineData("batch")]
        [InlineData("nodevice")]
        public void OffInConfigBatchModeOrWithoutGraphicsTheMapStaysTheGames(string why)
        {
            // The batch-mode and graphics-device values are static, so the finally block restores
            // them for later tests.
            Application.isBatchMode = why == "batch";
            SystemInfo.graphicsDeviceType = why == "nodevice" ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
            try
            {
                Boot.Start("[General]\nEnabled = " + (why == "off" ? "false" : "true") + "\n[Style]\nCurrent = Night\n");
                var material = Boot.Map.m_mapImageLarge.material;
                // Thirty frames are run so a late bind would show up; the mod still must not touch
                // the texture or the material.
                Boot.Frames(30);
                Assert.False(Plugin.Active);
                Assert.Null(CartographerControl.BaseTexture);
                Assert.Same(Boot.Map.m_mapTexture, Boot.Map.m_mapImageLarge.texture);
                Assert.Same(material, Boot.Map.m_mapImageLarge.material);
                Assert.DoesNotContain(Host.Log, l => l.Contains("loaded."));
            }
            finally
            {
                Application.isBatchMode = false;
                SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            }
        }
    }
}
