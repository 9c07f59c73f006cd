/*
 * Checks the CSD X bridge from start to finish. A renderer plays the host under the CSD X key and
 * feeds it LED colours and a brightness. The plug-in's own tick opens the device and writes turned
 * JPEG frames and a leds.txt file into the folder that CSDWIDE_BRIDGE_DIR names. The test then
 * shows that a repeated frame and a frame of another size add no file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using SimHub;
using SimHub.Plugins;
using Xunit;

namespace Syvatia.Plugin.Tests
{
    public class CsdWideBridgeTests
    {
        /// <summary>
        /// The renderer is created under this fixed key, and the test expects the plug-in's tick to
        /// find the CSD X there with no further setup.
        /// </summary>
        private const string CsdXKey = "d1d5be82-1d3b-4834-89ed-39de77ec9d97";

        [Fact]
        public void TheTickOpensTheCsdXAndEachNewFrameArrivesTurnedWithLedsAndBrightness()
        {
            string folder = TestHost.EnterEmptyFolder();
            string bridgeFolder = Directory.CreateDirectory(Path.Combine(folder, "bridge")).FullName;
            // The bridge folder comes from the environment, so the finally block clears the
            // variable again and later tests never write here.
            Environment.SetEnvironmentVariable("CSDWIDE_BRIDGE_DIR", bridgeFolder);
            PluginManager pluginManager = new PluginManager();
            SyvatiaPlugin plugin = new SyvatiaPlugin { PluginManager = pluginManager };
            try
            {
                using (DashMmfRenderer host = new DashMmfRenderer(CsdXKey))
                {
                    // Sixty bytes of 0, 4, 8, 12 and so on make twenty RGB colours whose hex form
                    // is easy to predict.
                    host.LedColors = Enumerable.Range(0, 60).Select(i => (byte)(i * 4)).ToArray();
                    host.Brightness = 65;
                    host.Start();
                    plugin.Init(pluginManager);
                    string firstFrame = Path.Combine(bridgeFolder, "frame-000001.jpg");
                    string leds = Path.Combine(bridgeFolder, "leds.txt");

                    // Nothing is awaited directly, so this polls for up to five seconds until the
                    // status, the first frame and an LED file that already carries the brightness
                    // all exist.
                    Assert.True(TestHost.WaitUntil(() => plugin.CsdWideStatus == "ENABLED" && File.Exists(firstFrame) && File.Exists(leds) && File.ReadAllText(leds).Contains("screen_brightness=65"), 5000));
                    using (Bitmap image = new Bitmap(new MemoryStream(File.ReadAllBytes(firstFrame))))
                    {
                        // The saved frame is portrait, 600 wide and 1600 tall, which shows it was
                        // turned before encoding.
                        Assert.Equal(600, image.Width);
                        Assert.Equal(1600, image.Height);
                        // The host's red top-left block is at the bottom-left after the turn.
                        Assert.True(image.GetPixel(20, 1580).R > 200);
                        // The top-right stays dark. JPEG is lossy, so both checks use wide
                        // thresholds and not exact colours.
                        Assert.True(image.GetPixel(580, 20).R < 50);
                    }
                    string ledText = File.ReadAllText(leds);
                    Assert.Contains("led_brightness=255", ledText);
                    // The LED bytes are written three at a time as hex. Bytes 0, 4, 8 give 000408
                    // and bytes 12, 16, 20 give 0C1014.
                    Assert.Contains("colors=000408,0C1014,", ledText);

                    // The same frame again, then a frame of another size: neither is sent.
                    System.Threading.Thread.Sleep(400);
                    // Each sleep gives the tick time to run. An unchanged frame is skipped, and a
                    // frame 800 wide is not the CSD X size.
                    host.FrameWidth = 800;
                    System.Threading.Thread.Sleep(400);
                    // Only frame-000001.jpg exists, so neither later frame was written.
                    Assert.Single(Directory.GetFiles(bridgeFolder, "*.jpg"));
                }
            }
            finally
            {
                // End and the variable reset run even when an assertion fails, so the plug-in's
                // loop and the environment never leak into the next test.
                TestHost.End(plugin, pluginManager);
                Environment.SetEnvironmentVariable("CSDWIDE_BRIDGE_DIR", null);
            }
        }
    }
}
