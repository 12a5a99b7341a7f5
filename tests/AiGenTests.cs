using System;
using System.Drawing;
using System.IO;
using System.Net;
using Stubs;
using Xunit;

namespace JalraRio.Tests
{
    public class AiGenTests
    {
        // 把方舟的地址转到本机替身（进程级注册，只能登记一次）
        class ToStub : IWebRequestCreate
        {
            /// <summary>
            /// Each test points this at its own stub before calling AiGen, because the creator can
            /// be registered only once per process.
            /// </summary>
            public static string Base;
            /// <summary>
            /// Keeps the path and query, so the stub sees the same route the real host would.
            /// </summary>
            public WebRequest Create(Uri uri) { return WebRequest.Create(Base + uri.PathAndQuery); }
        }
        static AiGenTests() { WebRequest.RegisterPrefix("https://ark.cn-beijing.volces.com/", new ToStub()); }

        [Fact]
        public void GenerateSavesThePngTheServiceMade()
        {
            using (var ark = new ArkStub())
            {
                ark.Start(); ToStub.Base = ark.BaseUrl;
                string png = Path.Combine(TestUtil.TempDir(), "人物原图.png");
                Assert.Null(AiGen.Generate(ark.ApiKey, "seedream", "蓝色头发的猫娘", png));
                Assert.Equal("蓝色头发的猫娘", ark.LastPrompt);
                Assert.Equal("seedream", ark.LastModel);
                // The pixel colour is derived from the prompt, which shows the saved file holds
                // the bytes the service returned.
                using (var b = new Bitmap(png)) Assert.Equal(ArkStub.ColorOf("蓝色头发的猫娘").ToArgb(), b.GetPixel(5, 5).ToArgb());
            }
        }

        [Fact]
        public void RefusedKeyComesBackAsTheErrorText()
        {
            using (var ark = new ArkStub())
            {
                ark.Start(); ToStub.Base = ark.BaseUrl;
                string png = Path.Combine(TestUtil.TempDir(), "x.png");
                string err = AiGen.Generate("wrong-key", "seedream", "猫", png);
                Assert.StartsWith("API 错误: ", err);
                Assert.Contains("The API key in the request is invalid.", err);
                // A refused request must leave no file behind.
                Assert.False(File.Exists(png));
            }
        }

        [Fact]
        public void SeeThroughSplitWritesTheLayersComfyReports()
        {
            using (var comfy = new ComfyStub())
            {
                comfy.Start();
                byte[] src;
                using (var b = new Bitmap(8, 8))
                using (var ms = new MemoryStream())
                {
                    // Rows 0 to 3 are red and rows 4 to 7 blue. With height 8, the stub splits at
                    // row 8 / 2 = 4.
                    for (int y = 0; y < 8; y++) for (int x = 0; x < 8; x++) b.SetPixel(x, y, y < 4 ? Color.Red : Color.Blue);
                    b.Save(ms, System.Drawing.Imaging.ImageFormat.Png); src = ms.ToArray();
                }
                string dir = TestUtil.TempDir();
                var progress = new System.Collections.Generic.List<string>();
                Assert.Null(AiGen.SeeThroughSplit(comfy.BaseUrl + "/", src, dir, progress.Add));
                Assert.Equal(2, progress.Count);
                string[] files = Directory.GetFiles(dir, "*.png");
                Assert.Equal(2, files.Length);
                string top = Array.Find(files, f => f.EndsWith("_top.png"));
                using (var b = new Bitmap(top))
                {
                    Assert.Equal(Color.Red.ToArgb(), b.GetPixel(1, 1).ToArgb());
                    // Row 6 lies in the bottom half, so the top layer must be fully transparent
                    // there.
                    Assert.Equal(0, b.GetPixel(1, 6).A);
                }
            }
        }

        [Fact]
        public void SplitReportsComfyDown()
        {
            // The port was just released and nothing listens on it, so the connection is refused.
            // A null progress callback must also be accepted.
            string err = AiGen.SeeThroughSplit("http://127.0.0.1:" + StubHttp.FreePort(), new byte[] { 1 }, TestUtil.TempDir(), null);
            Assert.StartsWith("拆分失败: ", err);
        }
    }
}
