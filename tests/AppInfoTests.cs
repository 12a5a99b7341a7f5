using System.Collections.Generic;
using System.IO;
using Xunit;

namespace JalraRio.Tests
{
    public class AppInfoTests
    {
        [Fact]
        public void ReadsContactsInOrderAndLastUpdateUrl()
        {
            string dir = TestUtil.TempDir();
            TestUtil.UseBaseDir(dir);
            File.WriteAllText(Path.Combine(dir, "about.txt"),
                "# 注释\ncontact=QQ群 123\n=无键\nCONTACT = 邮箱 a@b.c\nupdate_url=http://x/old\nupdate_url=http://x/new\n");
            var d = AppInfo.Load();
            Assert.Equal(new List<string> { "QQ群 123", "邮箱 a@b.c" }, d["contacts"]);
            Assert.Equal("http://x/new", d["update_url"]);
            Assert.Equal(AppInfo.Version, d["version"]);
        }

        [Fact]
        public void MissingFileStillListsOneContact()
        {
            TestUtil.UseBaseDir(TestUtil.TempDir());
            var d = AppInfo.Load();
            // Without about.txt, one fallback contact is still listed and update_url is empty.
            Assert.Single((List<string>)d["contacts"]);
            Assert.Equal("", d["update_url"]);
        }
    }
}
