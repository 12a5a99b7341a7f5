using System.Collections.Generic;
using System.IO;
using Xunit;

namespace JalraRio.Tests
{
    public class AppConfigTests
    {
        [Fact]
        public void MissingFileGetsDefaultsAndSaveLoadRoundTrips()
        {
            string f = Path.Combine(TestUtil.TempDir(), "config.json");
            var c = AppConfig.Load(f);
            Assert.Equal("standard", c.mode);
            Assert.Equal("白哥侧身模版", c.skin);
            // With no file, the defaults apply: port 8765 and a 1000×1000 window.
            Assert.Equal(8765, c.GetNext("ui_port", 0));
            Assert.Equal(new[] { 1000, 1000 }, c.WindowSize());
            c.mode = "gamepad"; c.SetNext("sound_volume", 35);
            // Save takes no path and writes back to the file Load read.
            c.Save();
            var d = AppConfig.Load(f);
            Assert.Equal("gamepad", d.mode);
            Assert.Equal(35, d.GetNext("sound_volume", 0));
        }

        [Fact]
        public void SavedValuesWinAndOnlyAbsentOrNullKeysAreFilled()
        {
            string f = Path.Combine(TestUtil.TempDir(), "config.json");
            // The saved framerateLimit must survive. The explicit null bg_color counts as absent
            // and gets the default.
            File.WriteAllText(f, "{\"decoration\":{\"framerateLimit\":30,\"bg_color\":null},\"next\":{\"ui_port\":9000}}");
            var c = AppConfig.Load(f);
            Assert.Equal(30, c.GetDouble(c.decoration, "framerateLimit", 0));
            Assert.Equal("#00FF00", c.decoration["bg_color"]);
            Assert.Equal(9000, c.GetNext("ui_port", 0));
            // 有 next 时不再整体套默认 next，只补 FillDefaults 的几项
            Assert.False(c.next.ContainsKey("sound_volume"));
            Assert.Equal(80, c.GetNext("dm_sound_volume", 0));
        }

        [Theory]
        [InlineData("0", "keyboard")]
        [InlineData("2", "gamepad")]
        [InlineData("9", "standard")]
        [InlineData("\"tablet\"", "tablet")]
        public void NumericAndNamedModes(string json, string mode)
        {
            string f = Path.Combine(TestUtil.TempDir(), "config.json");
            File.WriteAllText(f, "{\"mode\":" + json + "}");
            Assert.Equal(mode, AppConfig.Load(f).mode);
        }

        [Fact]
        public void DecortationMergesWithoutOverwritingDecoration()
        {
            var c = new AppConfig();
            // The misspelled key is merged into decoration. Values already in decoration win, keys
            // found only in the misspelling are added, and the misspelled key is not written back.
            c.CopyFrom(new Dictionary<string, object> {
                { "decoration", new Dictionary<string, object> { { "topWindow", true } } },
                { "decortation", new Dictionary<string, object> { { "topWindow", false }, { "bg_solid", true } } } });
            Assert.True(c.GetBool(c.decoration, "topWindow", false));
            Assert.True(c.GetBool(c.decoration, "bg_solid", false));
            Assert.False(c.ToRoot().ContainsKey("decortation"));
        }
    }
}
