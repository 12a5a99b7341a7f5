using System;
using System.Collections.Generic;
using System.Collections;
using System.Web.Script.Serialization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace JalraRio
{
    /// <summary>即梦/豆包文生图（火山方舟接口），以及本机 ComfyUI 的 SeeThrough 拆分。</summary>
    public static class AiGen
    {
        static JavaScriptSerializer ser = new JavaScriptSerializer();

        static AiGen()
        {
            // Switching the process-wide protocol to TLS 1.2 here, since the .NET 4.5 default does
            // not include it; failures are swallowed so the type initializer never throws.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch (Exception) { }
        }

        static HttpWebRequest MkReq(string url, string method)
        {
            var r = (HttpWebRequest)WebRequest.Create(url);
            r.Method = method;
            r.Proxy = null; // 绕过 Windows 网络设置里的系统代理。
            return r;
        }

        static byte[] ReadAll(Stream s)
        {
            // Copies in 8 KB chunks until Read returns 0, so bodies of unknown length are read
            // whole into memory.
            using (var ms = new MemoryStream()) { var b = new byte[8192]; int n; while ((n = s.Read(b, 0, b.Length)) > 0) ms.Write(b, 0, n); return ms.ToArray(); }
        }

        static string ReqBody(HttpWebRequest r, string json, Dictionary<string, string> headers, int timeout)
        {
            r.ContentType = "application/json";
            // Timeout is in seconds; 300 gives 300000 ms for the connect plus headers, and
            // ReadWriteTimeout applies the same limit to each body read or write.
            r.Timeout = timeout * 1000;
            r.ReadWriteTimeout = timeout * 1000;
            if (headers != null) foreach (var h in headers) r.Headers[h.Key] = h.Value;
            var b = Encoding.UTF8.GetBytes(json);
            // ContentLength must be set before the request stream is opened, and it counts UTF-8
            // bytes, not string characters.
            r.ContentLength = b.Length;
            using (var w = r.GetRequestStream()) w.Write(b, 0, b.Length);
            // An error status still carries the service's JSON (its "error" message), so that body
            // is returned like any other for the caller to check.
            HttpWebResponse er;
            try { er = (HttpWebResponse)r.GetResponse(); }
            catch (WebException we) { er = we.Response as HttpWebResponse; if (er == null) throw; }
            using (var resp = er)
            using (var s = resp.GetResponseStream()) return Encoding.UTF8.GetString(ReadAll(s));
        }

        static byte[] ReqGet(HttpWebRequest r, int timeout)
        {
            r.Timeout = timeout * 1000;
            r.ReadWriteTimeout = timeout * 1000;
            using (var resp = (HttpWebResponse)r.GetResponse())
            using (var s = resp.GetResponseStream()) return ReadAll(s);
        }

        /// <summary>
        /// Returns null on success and a message otherwise, so callers test for null rather than
        /// catching exceptions.
        /// </summary>
        public static string Generate(string apiKey, string model, string prompt, string savePath)
        {
            try
            {
                var req = new Dictionary<string, object>();
                req["model"] = model;
                req["prompt"] = prompt;
                req["size"] = "2K";
                req["output_format"] = "png";
                req["response_format"] = "url";
                req["watermark"] = false;
                var headers = new Dictionary<string, string>();
                headers["Authorization"] = "Bearer " + apiKey;
                string body = ReqBody(MkReq("https://ark.cn-beijing.volces.com/api/v3/images/generations", "POST"), ser.Serialize(req), headers, 300);
                var d = ser.Deserialize<Dictionary<string, object>>(body);
                // An "error" key takes priority over any data, and the raw body is returned so the
                // service's own message is kept.
                if (d.ContainsKey("error")) return "API 错误: " + body;

                string imgUrl = null;
                if (d.ContainsKey("data") && d["data"] is ArrayList)
                {
                    var items = (ArrayList)d["data"];
                    if (items.Count > 0)
                    {
                        // Only the first image is used; a data entry that is not a JSON object
                        // throws here and is reported through the catch below.
                        var m = (Dictionary<string, object>)items[0];
                        if (m.ContainsKey("url")) imgUrl = m["url"] as string;
                    }
                }
                if (imgUrl == null) return "API 返回无图片: " + body;

                // The image is fetched from the returned URL in a second request with its own
                // 180-second limit, and the file is written only after the full download.
                var dl = ReqGet(MkReq(imgUrl, "GET"), 180);
                File.WriteAllBytes(savePath, dl);
                return null;
            }
            catch (Exception ex) { return "生成失败: " + ex.Message; }
        }

        // ---- SeeThrough 拆分（本机 ComfyUI） ----

        static string ComfyUpload(string comfyUrl, byte[] png, string name)
        {
            // The tick count in hex keeps the boundary unlikely to occur inside the PNG bytes.
            string bd = "----deskpet" + DateTime.Now.Ticks.ToString("x");
            var r = MkReq(comfyUrl.TrimEnd('/') + "/upload/image", "POST");
            r.ContentType = "multipart/form-data; boundary=" + bd;
            r.Timeout = 60000;
            using (var s = r.GetRequestStream())
            {
                var head = Encoding.UTF8.GetBytes("--" + bd + "\r\nContent-Disposition: form-data; name=\"image\"; filename=\"" + name + "\"\r\nContent-Type: image/png\r\n\r\n");
                s.Write(head, 0, head.Length);
                s.Write(png, 0, png.Length);
                // The overwrite field lets a re-upload under the same name replace the earlier
                // file instead of being renamed.
                var tail = Encoding.UTF8.GetBytes("\r\n--" + bd + "\r\nContent-Disposition: form-data; name=\"overwrite\"\r\n\r\ntrue\r\n--" + bd + "--\r\n");
                s.Write(tail, 0, tail.Length);
            }
            using (var resp = (HttpWebResponse)r.GetResponse())
            using (var sr = resp.GetResponseStream())
            {
                var j = ser.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(ReadAll(sr)));
                // Falls back to the requested name when the reply lacks one.
                return j != null && j.ContainsKey("name") ? (string)j["name"] : name;
            }
        }

        static Dictionary<string, object> BuildWorkflow(string imageName)
        {
            var rnd = new Random();
            var G = new Dictionary<string, object>();
            // Node ids are string keys, and each link is a pair of source node id and output
            // index, so "9" reads output 0 of node "1".
            G["1"] = new Dictionary<string, object> { { "class_type", "LoadImage" }, { "inputs", new Dictionary<string, object> { { "image", imageName } } } };
            // Random seeds make each run produce different layers from the same image.
            G["9"] = new Dictionary<string, object> { { "class_type", "SeeThrough_GenerateLayers" }, { "inputs", new Dictionary<string, object> { { "seed", rnd.Next() }, { "resolution", 1216 }, { "num_inference_steps", 41 }, { "image", new object[] { "1", 0 } }, { "layerdiff_model", new object[] { "11", 0 } } } } };
            G["10"] = new Dictionary<string, object> { { "class_type", "SeeThrough_LoadDepthModel" }, { "inputs", new Dictionary<string, object> { { "model", "seethroughv0.0.1_marigold" } } } };
            G["11"] = new Dictionary<string, object> { { "class_type", "SeeThrough_LoadLayerDiffModel" }, { "inputs", new Dictionary<string, object> { { "model", "seethroughv0.0.2_layerdiff3d" }, { "vae_ckpt", "" }, { "unet_ckpt", "" } } } };
            G["5"] = new Dictionary<string, object> { { "class_type", "SeeThrough_GenerateDepth" }, { "inputs", new Dictionary<string, object> { { "seed", rnd.Next() }, { "layers", new object[] { "9", 0 } }, { "depth_model", new object[] { "10", 0 } } } } };
            G["6"] = new Dictionary<string, object> { { "class_type", "SeeThrough_PostProcess" }, { "inputs", new Dictionary<string, object> { { "tblr_split", true }, { "use_lama", true }, { "layers_depth", new object[] { "5", 0 } } } } };
            G["20"] = new Dictionary<string, object> { { "class_type", "SeeThrough_SavePSD" }, { "inputs", new Dictionary<string, object> { { "filename_prefix", "seethrough" }, { "parts", new object[] { "6", 0 } } } } };
            // Node "6" feeds two savers, output 0 to the PSD saver and output 1 to the image
            // saver.
            G["21"] = new Dictionary<string, object> { { "class_type", "SaveImage" }, { "inputs", new Dictionary<string, object> { { "filename_prefix", "ComfyUI" }, { "images", new object[] { "6", 1 } } } } };
            return G;
        }

        public static string SeeThroughSplit(string comfyUrl, byte[] png, string outDir, Action<string> progress)
        {
            try
            {
                string baseUrl = comfyUrl.TrimEnd('/');
                string imgName = "petgen_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png";
                if (progress != null) progress.Invoke("正在上传图片到 ComfyUI…");
                // The uploaded name returned by ComfyUpload is ignored, so the workflow loads the
                // image by the timestamp name sent; the overwrite flag makes two uploads in the
                // same second share one file.
                ComfyUpload(baseUrl, png, imgName);
                if (progress != null) progress.Invoke("已提交 SeeThrough 拆分任务，等待 ComfyUI 处理（首次约 1-5 分钟）…");

                var req = new Dictionary<string, object>();
                req["prompt"] = BuildWorkflow(imgName);
                req["client_id"] = "deskpet";
                string body = ReqBody(MkReq(baseUrl + "/prompt", "POST"), ser.Serialize(req), null, 60);
                var d = ser.Deserialize<Dictionary<string, object>>(body);
                if (!d.ContainsKey("prompt_id")) return "ComfyUI 提交失败: " + body;
                string promptId = (string)d["prompt_id"];

                const int timeoutSec = 900;
                // 900 / 3 gives 300 polls at 3-second gaps, about 15 minutes in total not counting
                // the time each request takes.
                for (int i = 0; i < timeoutSec / 3; i++)
                {
                    Thread.Sleep(3000);
                    string hist;
                    try { hist = Encoding.UTF8.GetString(ReqGet(MkReq(baseUrl + "/history/" + promptId, "GET"), 30)); }
                    catch (Exception) { continue; }
                    var h = ser.Deserialize<Dictionary<string, object>>(hist);
                    // History has no entry for the id until the job finishes.
                    if (h == null || !h.ContainsKey(promptId)) continue;
                    var entry = (Dictionary<string, object>)h[promptId];
                    if (!entry.ContainsKey("outputs")) continue;
                    var outputs = (Dictionary<string, object>)entry["outputs"];
                    int saved = 0;
                    foreach (var kv in outputs)
                    {
                        var node = kv.Value as Dictionary<string, object>;
                        if (node == null) continue;
                        foreach (var kind in new[] { "images", "psd", "gifs" })
                        {
                            if (!node.ContainsKey(kind) || !(node[kind] is ArrayList)) continue;
                            foreach (var it in (ArrayList)node[kind])
                            {
                                var f = it as Dictionary<string, object>;
                                // Each entry is a file the server saved; its subfolder and type
                                // are passed back to the view endpoint so the same file is found.
                                if (f == null || !f.ContainsKey("filename")) continue;
                                string fn = (string)f["filename"];
                                string sub = f.ContainsKey("subfolder") ? (string)f["subfolder"] : "";
                                string type = f.ContainsKey("type") ? (string)f["type"] : "output";
                                string url = baseUrl + "/view?filename=" + Uri.EscapeDataString(fn) + "&subfolder=" + Uri.EscapeDataString(sub) + "&type=" + Uri.EscapeDataString(type);
                                try
                                {
                                    // Only the bare file name is kept so a path in the server
                                    // reply cannot write outside outDir.
                                    string local = Path.GetFileName(fn);
                                    if (string.IsNullOrEmpty(local) || local == "." || local == "..") continue;
                                    var data = ReqGet(MkReq(url, "GET"), 300);
                                    File.WriteAllBytes(Path.Combine(outDir, local), data);
                                    saved++;
                                }
                                catch (Exception ex) { return "拆分失败: " + fn + ": " + ex.Message; }
                            }
                        }
                    }
                    // The job counts as done once every reported file is saved (a failed one ends
                    // it above); if none are reported yet, polling continues until the limit.
                    if (saved > 0) return null;
                }
                return "ComfyUI 处理超时（15 分钟无输出）";
            }
            catch (Exception ex) { return "拆分失败: " + ex.Message; }
        }

        private class Ctx
        {
            public string Url;
            public HttpWebRequest Req;
        }
    }
}
