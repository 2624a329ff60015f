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

        [Theory]
        [InlineData("off")]
        [InlineData("batch")]
        [InlineData("nodevice")]
        public void OffInConfigBatchModeOrWithoutGraphicsTheMapStaysTheGames(string why)
        {
            Application.isBatchMode = why == "batch";
            SystemInfo.graphicsDeviceType = why == "nodevice" ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
            try
            {
                Boot.Start("[General]\nEnabled = " + (why == "off" ? "false" : "true") + "\n[Style]\nCurrent = Night\n");
                var material = Boot.Map.m_mapImageLarge.material;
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
