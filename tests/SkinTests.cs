using System.IO;
using Xunit;

namespace JalraRio.Tests
{
    public class SkinTests
    {
        [Fact]
        public void ListsOnlyFoldersWithImagesSorted()
        {
            string root = TestUtil.TempDir();
            Directory.CreateDirectory(Path.Combine(root, "乙", "img"));
            Directory.CreateDirectory(Path.Combine(root, "a", "img"));
            Directory.CreateDirectory(Path.Combine(root, "空皮肤"));
            // Only folders with an img subfolder count, so "空皮肤" is left out. The expected order
            // puts "a" before "乙".
            Assert.Equal(new[] { "a", "乙" }, Skin.ListSkins(root).ToArray());
            // A missing skins root yields an empty list rather than an exception.
            Assert.Empty(Skin.ListSkins(Path.Combine(root, "没有")));
            Assert.True(new Skin(Path.Combine(root, "a"), "a").Exists());
            Assert.False(new Skin(Path.Combine(root, "空皮肤"), "空皮肤").Exists());
        }

        [Fact]
        public void ModelJsonIsTheModel3FileUnderCatModel()
        {
            string root = TestUtil.TempDir();
            var s = new Skin(root, "x");
            Assert.False(s.HasModel("keyboard"));
            // Only files ending in .model3.json count, so readme.json alone gives no model.
            TestUtil.Touch(Path.Combine(root, "img", "keyboard", "cat_model", "readme.json"));
            Assert.Null(s.ModelJson("keyboard"));
            TestUtil.Touch(Path.Combine(root, "img", "keyboard", "cat_model", "b.model3.json"));
            TestUtil.Touch(Path.Combine(root, "img", "keyboard", "cat_model", "a.model3.json"));
            Assert.True(s.HasModel("keyboard"));
            // With two candidates, the first by name wins, and the bare file name is returned
            // rather than a path.
            Assert.Equal("a.model3.json", s.ModelJson("keyboard"));
            Assert.False(s.HasModel("standard"));
        }

        [Fact]
        public void SoundsAreTheModeFolderInOrderAndOutOfRangeIsNull()
        {
            string root = TestUtil.TempDir();
            var s = new Skin(root, "x");
            // note.txt is not audio and must be skipped. Indexes follow name order, so 1.mp3 comes
            // before 2.wav.
            foreach (string n in new[] { "2.wav", "1.mp3", "note.txt" }) TestUtil.Touch(Path.Combine(root, "sounds", "gamepad", n));
            Assert.Equal(2, s.SoundCount("gamepad"));
            Assert.Equal("1.mp3", Path.GetFileName(s.FindSound("gamepad", 0)));
            Assert.Equal("2.wav", Path.GetFileName(s.FindSound("gamepad", 1)));
            Assert.Null(s.FindSound("gamepad", 2));
            // Indexes on either side of the range give null instead of throwing.
            Assert.Null(s.FindSound("gamepad", -1));
            // A mode without a sounds folder counts as zero.
            Assert.Equal(0, s.SoundCount("keyboard"));
        }

        [Fact]
        public void ShippedDefaultSkinHasEveryDefaultSlotAndSounds()
        {
            // 默认皮肤随 exe 输出；每种模式的底图、角色、默认键位的键帽/手/表情图都在
            string skins = Path.Combine(TestUtil.RepoRoot(), "JalraRio", "skins");
            var s = new Skin(Path.Combine(skins, "白哥侧身模版"), "白哥侧身模版");
            Assert.Contains("白哥侧身模版", Skin.ListSkins(skins));
            var cfg = new AppConfig(); cfg.FillDefaults();
            var rels = new System.Collections.Generic.List<string> { "standard/mousebg", "standard/cat", "standard/tabletbg", "standard/tablet", "standard/tablet_left", "standard/tablet_right",
                "keyboard/bg", "keyboard/cat", "gamepad/bg", "gamepad/cat", "gamepad/left_stick", "gamepad/left_stick_down", "gamepad/right_stick", "gamepad/right_stick_down", "gamepad/arm_L", "gamepad/arm_R" };
            // Slot counts come from the default config, so adding a default key means shipping its
            // keycap and hand images too.
            for (int i = 0; i < cfg.GetIntArray(cfg.standard, "keyboard", null).Length; i++) { rels.Add("standard/keyboard/" + i); rels.Add("standard/hand/" + i); }
            foreach (string m in new[] { "keyboard", "gamepad" })
                foreach (string g in new[] { "keyboard", "lefthand", "righthand" })
                    for (int i = 0; i < cfg.GetIntArray(cfg.ModeSection(m), g, null).Length; i++) rels.Add(m + "/" + g + "/" + i);
            foreach (string m in new[] { "standard", "keyboard", "gamepad", "tablet" })
                for (int i = 0; i < 4; i++) rels.Add(m + "/face/" + i);
            foreach (string rel in rels) Assert.True(File.Exists(Path.Combine(s.imgDir, rel + ".png")), rel);
            // Tablet is not required to ship sounds.
            foreach (string m in new[] { "standard", "keyboard", "gamepad" }) Assert.True(s.SoundCount(m) > 0, m);
        }
    }
}
