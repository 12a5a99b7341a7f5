// 替身：火山方舟生图接口 POST /api/v3/images/generations。核对 Bearer 密钥（错了回 401 与 error），
// 按提示词生成一张真实 PNG（纯色，颜色由提示词的哈希决定），回可下载的地址 /files/<id>.png。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;

namespace Stubs
{
    public class ArkStub : StubHttp
    {
        public string ApiKey = "stub-ark-key";
        public string LastPrompt, LastModel;
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

        // 提示词 → 颜色（测试可据此核对图片内容）
        public static Color ColorOf(string prompt)
        {
            int h = 17;
            foreach (char c in prompt ?? "") h = unchecked(h * 31 + c);
            return Color.FromArgb(255, (h >> 16) & 0xFF, (h >> 8) & 0xFF, h & 0xFF);
        }

        protected override void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            if (ctx.Request.HttpMethod == "GET" && path.StartsWith("/files/"))
            {
                byte[] f;
                lock (files) files.TryGetValue(path.Substring(7), out f);
                if (f == null) Json(ctx, 404, new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "message", "not found" } } } });
                else Reply(ctx, 200, "image/png", f);
                return;
            }
            if (path != "/api/v3/images/generations") { Json(ctx, 404, Error("NotFound", "not found")); return; }
            if (ctx.Request.Headers["Authorization"] != "Bearer " + ApiKey) { Json(ctx, 401, Error("AuthenticationError", "The API key in the request is invalid.")); return; }
            var req = Ser.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Body(ctx)));
            LastPrompt = Convert.ToString(req["prompt"]);
            LastModel = Convert.ToString(req["model"]);
            byte[] png;
            using (var bmp = new Bitmap(64, 64))
            using (var g = Graphics.FromImage(bmp))
            using (var ms = new MemoryStream())
            {
                g.Clear(ColorOf(LastPrompt));
                bmp.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }
            string id = Guid.NewGuid().ToString("N") + ".png";
            lock (files) files[id] = png;
            Json(ctx, 200, new Dictionary<string, object> { { "model", LastModel }, { "data", new[] { new Dictionary<string, object> { { "url", BaseUrl + "/files/" + id }, { "size", "64x64" } } } } });
        }

        static Dictionary<string, object> Error(string code, string msg)
        {
            return new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "code", code }, { "message", msg } } } };
        }
    }
}
