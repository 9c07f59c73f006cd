/*
 * Saving popup texts normalizes them and writes one JSON file per wheel, keyed "bandN l" and
 * "bandN r". A fresh plug-in's Init reads those files back unchanged. A save with the wrong count
 * of texts is refused before anything is written.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using Xunit;

namespace Syvatia.Plugin.Tests
{
    public class PopupTextTests
    {
        private static string[] Texts(int count)
        {
            // Texts hold lower case, a dash and a space, so normalizing has something to strip and
            // to upper-case.
            return Enumerable.Range(1, count).Select(i => "ab-" + i + " long").ToArray();
        }

        [Fact]
        public void SavedTextsAreNormalizedWrittenPerBandAndReadBackByTheNextInit()
        {
            string folder = TestHost.EnterEmptyFolder();
            SyvatiaPlugin saving = new SyvatiaPlugin();

            Assert.True(saving.SaveGt300PopupTexts(Texts(24)));
            Assert.True(saving.SaveMax01V2PopupTexts(Texts(24)));
            // The 280 FR takes 12 texts, half as many as the other two wheels.
            Assert.True(saving.SaveWheel280FrPopupTexts(Texts(12)));

            // 300 GT and 280 FR keep 4 characters; MAX 01R keeps A-Z and 0-9 of any length.
            JObject gt300 = JObject.Parse(File.ReadAllText(Path.Combine(folder, SyvatiaPlugin.Gt300ConfigPath)));
            // "ab-1 long" becomes "AB1LONG" and is cut to 4 characters. Texts go in pairs, so text
            // 24 is "band12 r".
            Assert.Equal("AB1L", (string)gt300["band1 l"]);
            Assert.Equal("AB24", (string)gt300["band12 r"]);
            JObject max01V2 = JObject.Parse(File.ReadAllText(Path.Combine(folder, SyvatiaPlugin.Max01V2ConfigPath)));
            Assert.Equal("AB24LONG", (string)max01V2["band12 r"]);
            JObject wheel280 = JObject.Parse(File.ReadAllText(Path.Combine(folder, SyvatiaPlugin.Wheel280FrConfigPath)));
            Assert.Equal(12, wheel280.Count);
            // With 12 texts, the last one, text 12, is "band6 r".
            Assert.Equal("AB12", (string)wheel280["band6 r"]);

            PluginManager pluginManager = new PluginManager();
            SyvatiaPlugin loading = new SyvatiaPlugin { PluginManager = pluginManager };
            // A second plug-in reads the files from the same current folder during Init.
            loading.Init(pluginManager);
            string[] gt300Texts = loading.GetGt300PopupTexts();
            string[] max01V2Texts = loading.GetMax01V2PopupTexts();
            string[] wheel280Texts = loading.GetWheel280FrPopupTexts();
            TestHost.End(loading, pluginManager);

            Assert.Equal(saving.GetGt300PopupTexts(), gt300Texts);
            Assert.Equal(saving.GetMax01V2PopupTexts(), max01V2Texts);
            Assert.Equal(saving.GetWheel280FrPopupTexts(), wheel280Texts);
            // Text 3, "ab-3 long", reads back as "AB3L".
            Assert.Equal("AB3L", gt300Texts[2]);
        }

        [Fact]
        public void SaveOfTheWrongNumberOfTextsIsRefusedAndWritesNothing()
        {
            string folder = TestHost.EnterEmptyFolder();
            SyvatiaPlugin plugin = new SyvatiaPlugin();

            Assert.False(plugin.SaveGt300PopupTexts(Texts(23)));
            Assert.False(plugin.SaveMax01V2PopupTexts(Texts(25)));
            // Each count is one off or wrong for its wheel: 23 and 25 where 24 are needed, and 24
            // where the 280 FR takes 12.
            Assert.False(plugin.SaveWheel280FrPopupTexts(Texts(24)));

            Assert.Empty(Directory.GetFiles(folder));
            // Nothing was saved and Init never ran, so every text stays null.
            Assert.All(plugin.GetGt300PopupTexts(), Assert.Null);
        }
    }
}
