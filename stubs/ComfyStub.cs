// 替身：ComfyUI 的 /upload/image、/prompt、/history/{id}、/view。提交的工作流里 LoadImage 指向已上传的图，
// 处理时把这张 PNG 拆成上下两半两张图层（各自另一半透明），经 history 报告、经 view 下载。
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;

namespace Stubs
{
    public class ComfyStub : StubHttp
    {
        readonly Dictionary<string, byte[]> inputs = new Dictionary<string, byte[]>(), outputs = new Dictionary<string, byte[]>();
        readonly Dictionary<string, List<string>> history = new Dictionary<string, List<string>>();

        protected override void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            if (path == "/upload/image") Upload(ctx);
            else if (path == "/prompt") Prompt(ctx);
            else if (path.StartsWith("/history/"))
            {
                string id = path.Substring(9);
                var o = new Dictionary<string, object>();
                lock (history)
                    if (history.ContainsKey(id))
                    {
                        var imgs = new List<object>();
                        foreach (string f in history[id]) imgs.Add(new Dictionary<string, object> { { "filename", f }, { "subfolder", "" }, { "type", "output" } });
                        // The stub always reports node 21, whatever the workflow holds. ComfyUI
                        // keys history outputs by the ids of the submitted workflow's own nodes.
                        o[id] = new Dictionary<string, object> { { "outputs", new Dictionary<string, object> { { "21", new Dictionary<string, object> { { "images", imgs } } } } } };
                    }
                Json(ctx, 200, o);
            }
            else if (path == "/view")
            {
                byte[] f;
                lock (outputs) outputs.TryGetValue(ctx.Request.QueryString["filename"] ?? "", out f);
                // Only type=output is served here. ComfyUI's /view also serves input and temp
                // files.
                if (f == null || ctx.Request.QueryString["type"] != "output") Json(ctx, 404, new Dictionary<string, object>());
                else Reply(ctx, 200, "image/png", f);
            }
            else Json(ctx, 404, new Dictionary<string, object>());
        }

        // multipart/form-data：取 name="image" 的文件内容与文件名
        void Upload(HttpListenerContext ctx)
        {
            byte[] body = Body(ctx);
            string ct = ctx.Request.ContentType ?? "";
            string bd = "--" + ct.Substring(ct.IndexOf("boundary=", StringComparison.Ordinal) + 9);
            string latin = Encoding.GetEncoding("ISO-8859-1").GetString(body);
            foreach (string part in latin.Split(new[] { bd }, StringSplitOptions.None))
            {
                int he = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (he < 0 || part.IndexOf("name=\"image\"", StringComparison.Ordinal) < 0) continue;
                string head = part.Substring(0, he);
                int fi = head.IndexOf("filename=\"", StringComparison.Ordinal) + 10;
                string name = head.Substring(fi, head.IndexOf('"', fi) - fi);
                string data = part.Substring(he + 4);
                if (data.EndsWith("\r\n")) data = data.Substring(0, data.Length - 2);
                lock (inputs) inputs[name] = Encoding.GetEncoding("ISO-8859-1").GetBytes(data);
                Json(ctx, 200, new Dictionary<string, object> { { "name", name }, { "subfolder", "" }, { "type", "input" } });
                return;
            }
            Json(ctx, 400, new Dictionary<string, object> { { "error", "no image" } });
        }

        void Prompt(HttpListenerContext ctx)
        {
            var req = Ser.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Body(ctx)));
            string image = null;
            foreach (var node in ((Dictionary<string, object>)req["prompt"]).Values)
            {
                var n = (Dictionary<string, object>)node;
                if (Convert.ToString(n["class_type"]) == "LoadImage") image = Convert.ToString(((Dictionary<string, object>)n["inputs"])["image"]);
            }
            byte[] src;
            lock (inputs) inputs.TryGetValue(image ?? "", out src);
            if (src == null) { Json(ctx, 400, new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "message", "Invalid image file: " + image } } } }); return; }
            string id = Guid.NewGuid().ToString();
            var names = new List<string>();
            using (var bmp = new Bitmap(new MemoryStream(src)))
            {
                int half = bmp.Height / 2;
                names.Add(Layer(bmp, 0, half, id + "_top.png"));
                names.Add(Layer(bmp, half, bmp.Height, id + "_bottom.png"));
            }
            // History is filled before /prompt replies. ComfyUI queues the prompt, and its history
            // entry appears only after the run finishes.
            lock (history) history[id] = names;
            Json(ctx, 200, new Dictionary<string, object> { { "prompt_id", id }, { "number", 1 }, { "node_errors", new Dictionary<string, object>() } });
        }

        // 只保留 [y0, y1) 行的图层
        string Layer(Bitmap src, int y0, int y1, string name)
        {
            using (var layer = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb))
            using (var ms = new MemoryStream())
            {
                for (int y = y0; y < y1; y++)
                    for (int x = 0; x < src.Width; x++) layer.SetPixel(x, y, src.GetPixel(x, y));
                layer.Save(ms, ImageFormat.Png);
                lock (outputs) outputs[name] = ms.ToArray();
            }
            return name;
        }
    }
}
