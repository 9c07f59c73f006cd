/*
 * Drives the plug-in as the host would. Init in an empty folder registers the properties,
 * DataUpdate publishes them, and Init writes the MAX 01 file. Other tests check that the
 * background scan rereads that file after it changes and that every Bitmap resource loads.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GameReaderCommon;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using Xunit;

namespace Syvatia.Plugin.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void InitRegistersEveryWheelPublishesTheVersionAndWritesTheMax01File()
        {
            // An empty folder makes Init create the MAX 01 file itself and not read an old one.
            string folder = TestHost.EnterEmptyFolder();
            PluginManager pluginManager = new PluginManager();
            SyvatiaPlugin plugin = new SyvatiaPlugin { PluginManager = pluginManager };

            plugin.Init(pluginManager);
            // GetProperties returns a copy, so this snapshot keeps the registered defaults after
            // DataUpdate changes the values.
            IDictionary<string, object> registered = pluginManager.GetProperties();
            GameData data = new GameData();
            plugin.DataUpdate(pluginManager, ref data);
            IDictionary<string, object> published = pluginManager.GetProperties();
            // End runs before the asserts, so a failing assert cannot leave the plug-in running.
            TestHost.End(plugin, pluginManager);

            Assert.Equal("1.2.3", registered["Syvatia.Plugin.Version"]);
            foreach (string name in new[] { "Syvatia.300GT.BandLeft", "Syvatia.310APEX.BandLeft", "Syvatia.H.AO.BandLeft", "Syvatia.MAX01.BandUpLeft", "Syvatia.MAX01R.BandUpLeft", "Syvatia.290GPX.BandMiddle", "Syvatia.280FR.BandMiddle" })
            {
                // Registered as int 0; DataUpdate publishes the band as a byte.
                Assert.Equal(0, registered[name]);
                Assert.Equal((byte)0, published[name]);
            }
            Assert.Equal("", published["Syvatia.MAX01R.CurrentPopupLeftText"]);
            Assert.Equal(0, published["Syvatia.290GPX.EncoderRemapEnable"]);

            // Init writes the MAX 01 file with 24 entries, one for each side of 12 bands, all
            // empty.
            JObject max01 = JObject.Parse(File.ReadAllText(Path.Combine(folder, SyvatiaPlugin.Max01ConfigPath)));
            Assert.Equal(24, max01.Count);
            Assert.Equal("", (string)max01["band12 r"]);
        }

        [Fact]
        public void TheScanRereadsAChangedMax01File()
        {
            string folder = TestHost.EnterEmptyFolder();
            PluginManager pluginManager = new PluginManager();
            SyvatiaPlugin plugin = new SyvatiaPlugin { PluginManager = pluginManager };
            plugin.Init(pluginManager);
            JObject max01 = JObject.Parse(File.ReadAllText(Path.Combine(folder, SyvatiaPlugin.Max01ConfigPath)));
            max01["band1 l"] = "SCAN";
            File.WriteAllText(Path.Combine(folder, SyvatiaPlugin.Max01ConfigPath), max01.ToString());
            // Moving the write time a minute ahead gives the scan a time newer than the one it
            // saw, even within the file system's timestamp resolution.
            File.SetLastWriteTime(Path.Combine(folder, SyvatiaPlugin.Max01ConfigPath), System.DateTime.Now.AddMinutes(1));

            // Index 0 of the popup texts is "band1 l", so the new value shows once the scan has
            // reread the file.
            bool reread = TestHost.WaitUntil(() => plugin.GetMax01PopupTexts()[0] == "SCAN", 5000);
            TestHost.End(plugin, pluginManager);

            Assert.True(reread);
        }

        [Fact]
        public void EveryResourceTheDesignerReadsIsAnImage()
        {
            // The generated Resources class keeps its images in static non-public properties.
            foreach (PropertyInfo property in typeof(Properties.Resources).GetProperties(BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (property.PropertyType == typeof(System.Drawing.Bitmap))
                {
                    // Each Bitmap property must load, so a missing image shows here and not when
                    // the designer asks for it.
                    Assert.NotNull(property.GetValue(null));
                }
            }
        }
    }
}
