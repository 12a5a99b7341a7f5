/*
 * Runs a small HTTP/1.1 server on one TCP port for a configuration page, web assets and a JSON
 * API. Loop accepts connections on a background thread and hands each one to Handle on the thread
 * pool. Handle reads the request, applies the LAN and Origin rules, and dispatches by method and
 * path. Reads go to files, embedded resources, the public JSON state strings or the host-injected
 * delegates. POST bodies are parsed as JSON and passed to the matching delegate, and every
 * connection is closed after one response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;

namespace JalraRio {
    public class UiServer {
        /// <summary>
        /// running is volatile because Stop writes it on the caller's thread while Loop reads it on
        /// its own thread.
        /// </summary>
        private TcpListener tcp; private Thread thread; private volatile bool running;
        public string UiFile;       // 配置页 web/ui.html 路径
        public string WebDir;       // 桌宠本体 web 目录
        public string SkinsDir;     // skins 目录
        public string GenDir;       // 生成图片目录（返回图片 URL 用）
        /// <summary>
        /// Served as-is by GET /api/state. This class never assigns it, so whatever the host last
        /// stored is returned.
        /// </summary>
        public volatile string StateJson = "{}"; // 桌宠上报的最新渲染状态
        public volatile string OverlayJson = "{}"; // 浮窗上报的最新完整状态
        public volatile string ModelJson = "{\"url\":null}"; // 模型浮窗上报的最新模型状态
        /// <summary>
        /// The only state string that this class writes itself, from POST /api/handslots. It is
        /// volatile because pool threads write it and read it concurrently.
        /// </summary>
        public volatile string HandSlotsJson = "{}"; // 左右手真实可见性上报
        /// <summary>
        /// The limit is raised to 16M characters so that large POST bodies, such as dataURL image
        /// text for /api/saveimg or /api/diybg, still deserialize. A body that fails to parse
        /// leaves the dictionary null.
        /// </summary>
        private JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        // 下面几个委托由宿主注入：
        public Func<string> OnGetConfig;                                  // GET /api/config
        public Func<string> OnGetAbout;                                   // GET /api/about
        public Func<string> OnGetSkins;                                   // GET /api/skins（皮肤注册表 JSON）
        public Func<string> OnGetAppState;                                // GET /api/appstate（客户端运行状态 JSON）
        public Func<string> OnGetSoundPacks;                              // GET /api/soundpacks（音效来源 JSON）
        public Func<string> OnGetStats;                                   // GET /api/stats（统计看板 JSON）
        public Func<Dictionary<string,object>, string> OnApply;           // POST /api/config
        public Func<Dictionary<string,object>, string> OnKeyBind;         // POST /api/keybind
        public Func<string, bool, string> OnSoundPreview;                 // POST /api/soundpreview（音效试听，返回 error，null=ok）
        public Func<string, string> OnWebAction;                          // POST /api/action
        public Func<string, bool, string, string> OnSaveImage;            // POST /api/saveimg（截图保存/复制/自定义命名）
        public Func<string> OnAiGenStatus;                                // GET /api/aigen（后台生图状态）
        public Func<string, string> OnAiGenStart;                         // POST /api/aigen（开始后台生图）
        public Func<string, string> OnDiyBg;                              // POST /api/diybg（背景图）
        public Func<string> OnGetDiy;                                     // GET /api/diy（读 DIY 草稿）
        public Func<string, string> OnSaveDiy;                            // POST /api/diy（保存 DIY 草稿）

        // 默认仅监听 127.0.0.1；lan=true 时监听 0.0.0.0 开放局域网：只读 GET 路径放行，
        // POST 与配置/动作接口仍仅限本机。
        public bool Start(int port) { return Start(port, false); }
        /// <summary>
        /// Returns false instead of throwing when the listener cannot start, for example when the
        /// port is already bound. The thread is a background thread, so it does not keep the
        /// process alive.
        /// </summary>
        public bool Start(int port, bool lan) {
            try {
                tcp = new TcpListener(lan ? IPAddress.Any : IPAddress.Loopback, port); tcp.Start();
                running = true;
                thread = new Thread(Loop) { IsBackground = true };
                thread.Start();
                return true;
            } catch (Exception) { return false; }
        }
        /// <summary>
        /// Stop makes the blocked AcceptTcpClient throw, and Start then replaces tcp. The old Loop
        /// exits because its captured listener no longer equals tcp, even though running is true
        /// again.
        /// </summary>
        public bool Restart(int port, bool lan) { Stop(); return Start(port, lan); }
        /// <summary>
        /// Stop does not wait for the accept thread. Loop ends on its next check after the listener
        /// stops.
        /// </summary>
        public void Stop() { running = false; try { if (tcp != null) tcp.Stop(); } catch (Exception) { } }

        /// <summary>
        /// The listener is captured once so that a Restart can be detected by reference. An accept
        /// that fails, such as after Stop, only closes any half-accepted client and loops back to
        /// re-check the condition.
        /// </summary>
        private void Loop() {
            TcpListener listener = tcp;
            while (running && object.ReferenceEquals(listener, tcp)) {
                TcpClient c = null;
                try {
                    c = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(delegate(object o) { Handle(c); });
                } catch (Exception) { try { if (c != null) c.Close(); } catch (Exception) { } }
            }
        }

        /// <summary>
        /// Each connection carries exactly one request and one response; the finally block always
        /// closes the client, including on timeouts and parse failures.
        /// </summary>
        private void Handle(TcpClient c) {
            try {
                // If a client stalls for 10 s, Read or Write throws, the outer catch swallows the
                // exception, and the pool thread is released without sending a reply.
                c.ReceiveTimeout = 10000; c.SendTimeout = 10000;
                var ns = c.GetStream();
                // 读首行 + 头部 + body（兼容分片）
                var buf = new byte[16384]; var ms = new MemoryStream(); int hdrEnd = -1;
                // Reads chunks until the blank line that ends the headers appears. It stops on end
                // of stream or once more than 1 MB has buffered without a header end, and then the
                // connection is closed with no reply.
                while (hdrEnd < 0) {
                    int n = ns.Read(buf, 0, buf.Length); if (n <= 0) break;
                    ms.Write(buf, 0, n);
                    if (ms.Length > 1024 * 1024) break;
                    // ASCII 解码一字节一字符，找到的下标就是字节偏移（头部里有中文也不错位）
                    hdrEnd = Encoding.ASCII.GetString(ms.ToArray()).IndexOf("\r\n\r\n", StringComparison.Ordinal);
                }
                if (hdrEnd < 0) { c.Close(); return; }
                var raw = ms.ToArray();
                // hdrEnd is a byte offset, so only the header bytes are decoded as UTF-8. Any body
                // bytes already read stay in raw for the copy below.
                var headerText = Encoding.UTF8.GetString(raw, 0, hdrEnd);
                var lines = headerText.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length == 0) { c.Close(); return; }
                var reqp = lines[0].Split(' ');
                // The query string is dropped before routing, so "/api/state?t=1" is treated as
                // "/api/state". A request line with no space routes to "/".
                var method = reqp[0]; var path = reqp.Length > 1 ? reqp[1] : "/"; var q = path.IndexOf('?'); if (q >= 0) path = path.Substring(0, q);
                int clen = 0; string origin = null;
                // The header name is matched case-insensitively. For "Content-Length: 42" the
                // 15-character prefix matches and clen becomes 42. A missing or unparsable header
                // leaves clen at 0, so no body is read.
                foreach (var l in lines) { if (l.Length > 15 && l.Substring(0, 15).ToLower() == "content-length:") int.TryParse(l.Substring(15).Trim(), out clen); if (l.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase)) origin = l.Substring(7).Trim(); }
                var body = new byte[clen];
                // Body bytes that arrived in the header reads start at hdrEnd + 4, just past the
                // CRLFCRLF. With 60 bytes buffered, hdrEnd 40 and clen 42, have is 16 and 16 bytes
                // are copied.
                int have = raw.Length - hdrEnd - 4; if (have < 0) have = 0; int copy = Math.Min(have, body.Length); if (copy > 0) Array.Copy(raw, hdrEnd + 4, body, 0, copy);
                // Reads the rest of the body, in the example the remaining 26 bytes, asking for no
                // more than is still owed. If the stream ends early, the tail of body stays
                // zero-filled.
                int rem = body.Length - copy; while (rem > 0) { int n = ns.Read(buf, 0, Math.Min(buf.Length, rem)); if (n <= 0) break; Array.Copy(buf, 0, body, body.Length - rem, n); rem -= n; }

                // These defaults mean a route that sets nothing returns 200 with empty HTML.
                // respBytes, when set, is sent instead of resp.
                string status = "200 OK", ctype = "text/html", resp = "";
                byte[] respBytes = null;
                try {
                    // 非本机客户端（局域网）只放行只读路径，其余一律 403
                    bool lanClient = false;
                    // If the remote endpoint cannot be read, lanClient stays false and the request
                    // is treated as local.
                    try { var rep = (IPEndPoint)c.Client.RemoteEndPoint; lanClient = !IPAddress.IsLoopback(rep.Address); } catch (Exception) { }
                    if (lanClient) {
                        // web 目录下的单段根路径文件（非 /api）
                        bool patPlay = path.Length > 1 && path.IndexOf('/', 1) < 0 && path != "/index.html" && path.IndexOf("/api", StringComparison.Ordinal) != 0;
                        // A LAN client gets only GETs of the pet page, asset folders, one-segment
                        // files and the state-like JSON reads. Every POST fails here, so the
                        // Origin check below only ever sees local clients.
                        bool lanGet = method == "GET" && (path == "/pet" || patPlay ||
                            path.StartsWith("/web/", StringComparison.Ordinal) ||
                            path.StartsWith("/skins/", StringComparison.Ordinal) ||
                            path.StartsWith("/gen/", StringComparison.Ordinal) ||
                            path == "/api/state" || path == "/api/overlay" ||
                            path == "/api/model" || path == "/api/diy" || path == "/api/handslots");
                        if (!lanGet) {
                            var denied = Encoding.UTF8.GetBytes("{\"ok\":false,\"msg\":\"lan readonly\"}");
                            // The 403 is written and the method returns at once, so none of the
                            // routing below runs for a LAN client.
                            var hdd = "HTTP/1.1 403 Forbidden\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + denied.Length + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
                            var hdb = Encoding.UTF8.GetBytes(hdd);
                            ns.Write(hdb, 0, hdb.Length); ns.Write(denied, 0, denied.Length); ns.Flush(); c.Close(); return;
                        }
                    }
                    // 浏览器里别的网页发来的 POST（Origin 不是本服务自己的地址）一律 403；没有 Origin 的本机程序照常
                    int lp = ((IPEndPoint)c.Client.LocalEndPoint).Port;
                    if (method == "POST" && origin != null && origin != "http://127.0.0.1:" + lp && origin != "http://localhost:" + lp) { status = "403 Forbidden"; ctype = "application/json"; resp = ErrJson("forbidden origin"); }
                    else if (method == "POST") {
                        ctype = "application/json";
                        Dictionary<string,object> d = null;
                        // A malformed body leaves d null. Each branch below checks d for null and
                        // falls back to empty strings, nulls or false.
                        try { d = ser.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(body)); } catch (Exception) { }
                        if (path == "/api/config") { resp = OnApply != null ? OnApply(d) : "{\"ok\":false,\"msg\":\"未绑定\"}"; }
                        else if (path == "/api/keybind") { resp = OnKeyBind != null ? OnKeyBind(d) : "{\"ok\":false,\"msg\":\"未绑定\"}"; }
                        else if (path == "/api/soundpreview") {
                            // Missing or null "pack" defaults to "skin". The delegate returns null
                            // for success, which becomes {"ok":true}, and any other string becomes
                            // an error message.
                            string ppack = d != null && d.ContainsKey("pack") && d["pack"] != null ? d["pack"].ToString() : "skin";
                            bool pmouse = d != null && d.ContainsKey("mouse") && AppConfig.ToBool(d["mouse"]);
                            var perr = OnSoundPreview != null ? OnSoundPreview(ppack, pmouse) : "未绑定";
                            resp = perr == null ? "{\"ok\":true}" : ErrJson(perr);
                        }
                        else if (path == "/api/action") {
                            // Action arguments are folded into one pipe-separated string for
                            // OnWebAction. An unknown type, or one missing its required field, is
                            // forwarded as the bare type.
                            string atype = d != null && d.ContainsKey("type") && d["type"] != null ? d["type"].ToString() : "";
                            if (atype == "danmaku_test" && d != null && d.ContainsKey("m") && d["m"] != null && d["m"].ToString().Length > 0) {
                                // Only "gift" is kept as given; any other or missing "t" becomes
                                // "kw". For example, {type:"danmaku_test",t:"gift",m:"hi"} becomes
                                // "danmaku_test|gift|hi".
                                string tt = d.ContainsKey("t") && d["t"] != null && d["t"].ToString() == "gift" ? "gift" : "kw";
                                atype = "danmaku_test|" + tt + "|" + d["m"].ToString();
                            }
                            else if ((atype == "expr_test" || atype == "expr_del" || atype == "soundlib_play" || atype == "soundlib_del") && d != null && d.ContainsKey("p") && d["p"] != null && d["p"].ToString().Length > 0)
                                atype = atype + "|" + d["p"].ToString();
                            else if (atype == "exp_key" && d != null && d.ContainsKey("p") && d["p"] != null && d["p"].ToString().Length > 0) {
                                // The key value is re-serialized to JSON text, so an object or
                                // array survives inside the pipe-joined string. For example, a key
                                // of ["Ctrl","K"] with p "x" becomes exp_key|x|["Ctrl","K"].
                                string hk = d.ContainsKey("key") && d["key"] != null ? ser.Serialize(d["key"]) : "";
                                atype = "exp_key|" + d["p"].ToString() + "|" + hk;
                            }
                            else if (atype == "expr_rename" && d != null && d.ContainsKey("p") && d["p"] != null && d.ContainsKey("name") && d["name"] != null)
                                atype = "expr_rename|" + d["p"].ToString() + "|" + d["name"].ToString();
                            resp = OnWebAction != null ? OnWebAction(atype) : "{\"ok\":false,\"msg\":\"未绑定\"}";
                        }
                        else if (path == "/api/saveimg") {
                            // The image text is passed on as a string without being decoded here.
                            // copy and name are optional, and name is null when absent so the host
                            // can choose one.
                            var bt = d != null && d.ContainsKey("data") && d["data"] != null ? d["data"].ToString() : "";
                            bool sc = d != null && d.ContainsKey("copy") && AppConfig.ToBool(d["copy"]);
                            string sname = d != null && d.ContainsKey("name") && d["name"] != null ? d["name"].ToString() : null;
                            resp = OnSaveImage != null ? OnSaveImage(bt, sc, sname) : "{\"ok\":false,\"msg\":\"未绑定\"}";
                        }
                        else if (path == "/api/aigen") {
                            // A missing prompt is passed as null rather than an empty string.
                            string asn = d != null && d.ContainsKey("prompt") && d["prompt"] != null ? d["prompt"].ToString() : null;
                            resp = OnAiGenStart != null ? OnAiGenStart(asn) : "{\"ok\":false,\"msg\":\"未绑定\"}";
                        }
                        else if (path == "/api/diybg") {
                            // 背景图 dataURL 文本放在 data 字段中
                            string dtxt = d != null && d.ContainsKey("data") && d["data"] != null ? d["data"].ToString() : "";
                            resp = OnDiyBg != null ? OnDiyBg(dtxt) : "{\"ok\":false,\"msg\":\"未绑定\"}";
                        }
                        else if (path == "/api/diy") {
                            // 草稿整包：原始 body 文本直接交给宿主
                            string dj = Encoding.UTF8.GetString(body);
                            resp = OnSaveDiy != null ? OnSaveDiy(dj) : "{\"ok\":false,\"msg\":\"未绑定\"}";
                        }
                        else if (path == "/api/handslots") {
                            // 只接受 JSON 对象文本
                            string hj = Encoding.UTF8.GetString(body);
                            // Only a body whose first character is '{' replaces the stored state;
                            // anything else, including leading whitespace, is ignored. The reply
                            // is {"ok":true} in both cases.
                            if (hj.Length > 0 && hj[0] == '{') HandSlotsJson = hj;
                            resp = "{\"ok\":true}";
                        }
                        else { resp = ErrJson("not found"); }
                    } else {
                        // The page comes first from UiFile on disk, then from the embedded
                        // web/ui.html, and finally from a built-in error page. It is read fresh on
                        // each request, so edits to the file show up without a restart.
                        if (path == "/" || path == "/index.html") { ctype = "text/html"; if (File.Exists(UiFile)) resp = File.ReadAllText(UiFile, Encoding.UTF8); else { var rb = ReadEmbeddedWeb("ui.html"); resp = rb != null ? Encoding.UTF8.GetString(rb) : "<html><body><h3>八爪桌宠 配置页缺失</h3><p>未找到 web/ui.html</p></body></html>"; } }
                        else if (path == "/pet") { respBytes = ReadFileSafe(WebDir, "index.html", out ctype, "text/html"); if (respBytes == null) resp = "<html><body>未找到 web/index.html</body></html>"; }
                        else if (path.StartsWith("/web/", StringComparison.Ordinal)) { respBytes = ReadFileSafe(WebDir, Uri.UnescapeDataString(path.Substring(5)), out ctype, null); if (respBytes == null) { ctype = "text/plain"; resp = "not found"; } }
                        else if (path.StartsWith("/skins/", StringComparison.Ordinal)) { respBytes = ReadFileSafe(SkinsDir, Uri.UnescapeDataString(path.Substring(7)), out ctype, null); if (respBytes == null) { ctype = "text/plain"; resp = "not found"; } }
                        else if (path.StartsWith("/gen/", StringComparison.Ordinal)) { respBytes = ReadFileSafe(GenDir, Uri.UnescapeDataString(path.Substring(5)), out ctype, null); if (respBytes == null) { ctype = "text/plain"; resp = "not found"; } }
                        else if (path == "/api/state") { ctype = "application/json"; resp = StateJson; }
                        else if (path == "/api/handslots") { ctype = "application/json"; resp = HandSlotsJson; }
                        else if (path == "/api/diy") { ctype = "application/json"; resp = OnGetDiy != null ? OnGetDiy() : "{}"; }
                        else if (path == "/api/overlay") { ctype = "application/json"; resp = OverlayJson; }
                        else if (path == "/api/model") { ctype = "application/json"; resp = ModelJson; }
                        else if (path == "/api/config") { ctype = "application/json"; resp = OnGetConfig != null ? OnGetConfig() : "{}"; }
                        else if (path == "/api/about") { ctype = "application/json"; resp = OnGetAbout != null ? OnGetAbout() : "{}"; }
                        else if (path == "/api/skins") { ctype = "application/json"; resp = OnGetSkins != null ? OnGetSkins() : "[]"; }
                        else if (path == "/api/appstate") { ctype = "application/json"; resp = OnGetAppState != null ? OnGetAppState() : "{}"; }
                        else if (path == "/api/soundpacks") { ctype = "application/json"; resp = OnGetSoundPacks != null ? OnGetSoundPacks() : "{}"; }
                        else if (path == "/api/stats") { ctype = "application/json"; resp = OnGetStats != null ? OnGetStats() : "{}"; }
                        else if (path == "/api/aigen") { ctype = "application/json"; resp = OnAiGenStatus != null ? OnAiGenStatus() : "{}"; }
                        else {
                            // web 目录下的单段文件名（如配置页/浮窗 iframe 的 src）；局域网模式下同样放行。
                            string pn = path.TrimStart('/');
                            // This is the fallback for unlisted GET paths. It covers only
                            // one-segment names and only when WebDir is set, so "/a/b" or a null
                            // WebDir ends in "not found".
                            if (pn.Length > 0 && pn.IndexOf('/') < 0 && WebDir != null) {
                                // The existence check looks both on disk and among the embedded
                                // resources, because ReadFileSafe falls back to the embedded copy
                                // only for WebDir.
                                if (File.Exists(Path.Combine(WebDir, pn)) || ReadEmbeddedWeb(pn) != null)
                                    respBytes = ReadFileSafe(WebDir, pn, out ctype, null);
                            }
                            // Every miss becomes a 200 response with body "not found", not a 404
                            // status.
                            if (respBytes == null) { ctype = "text/plain"; resp = "not found"; }
                        }
                    }
                } catch (Exception ex) { ctype = "application/json"; resp = ErrJson(ex.Message); }

                // File and resource bytes go out unchanged. Text responses are encoded as UTF-8
                // here.
                var bodyBytes = respBytes != null ? respBytes : Encoding.UTF8.GetBytes(resp);
                // Content-Length counts bytes, not characters. For example, "未绑定" is 3 characters
                // but 9 bytes. The charset suffix is added to every Content-Type, images included.
                var hdr = "HTTP/1.1 " + status + "\r\nContent-Type: " + ctype + "; charset=utf-8\r\nContent-Length: " + bodyBytes.Length + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
                var hb = Encoding.UTF8.GetBytes(hdr);
                ns.Write(hb, 0, hb.Length); ns.Write(bodyBytes, 0, bodyBytes.Length); ns.Flush();
            } catch (Exception) { } finally { try { c.Close(); } catch (Exception) { } }
        }
        /// <summary>
        /// Builds an error object by hand, so the message is flattened to stay valid JSON.
        /// Backslashes are doubled, quotes become apostrophes and line breaks become spaces, so a"b
        /// becomes a'b. Null becomes an empty message.
        /// </summary>
        private static string ErrJson(string m) {
            m = (m ?? "").Replace("\\", "\\\\").Replace("\"", "'").Replace("\r", " ").Replace("\n", " ");
            return "{\"ok\":false,\"msg\":\"" + m + "\"}";
        }
        /// <summary>
        /// Matches the extension case-insensitively, so "A.PNG" gives image/png. Unknown or missing
        /// extensions fall back to application/octet-stream.
        /// </summary>
        private static string MimeOf(string file) {
            switch (Path.GetExtension(file).ToLowerInvariant()) {
                case ".html": case ".htm": return "text/html";
                case ".js": return "text/javascript";
                case ".css": return "text/css";
                case ".json": return "application/json";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".webp": return "image/webp";
                case ".svg": return "image/svg+xml";
                case ".ico": return "image/x-icon";
                case ".mp3": return "audio/mpeg";
                case ".wav": return "audio/wav";
                default: return "application/octet-stream";
            }
        }
        /// <summary>
        /// 读取程序集内嵌的 web/ 资源；rel 中的正斜杠换成点，资源名不区分大小写匹配。
        /// </summary>
        private static byte[] ReadEmbeddedWeb(string rel) {
            // Any failure returns null, so callers treat an unreadable resource the same as a
            // missing one.
            try {
                if (string.IsNullOrEmpty(rel)) return null;
                // The path is mapped to a manifest resource name. For example, "css/a.css" becomes
                // "web.css.a.css", which is then compared case-insensitively with every resource
                // name.
                string want = "web." + rel.Replace('/', '.');
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                foreach (string name in asm.GetManifestResourceNames()) {
                    if (string.Equals(name, want, StringComparison.OrdinalIgnoreCase)) {
                        using (Stream s = asm.GetManifestResourceStream(name)) {
                            if (s == null) return null;
                            byte[] b = new byte[s.Length]; int got = 0;
                            // Stream.Read may return fewer bytes than asked, so reading repeats
                            // until the buffer is full or the stream ends.
                            while (got < b.Length) { int n = s.Read(b, got, b.Length - got); if (n <= 0) break; got += n; }
                            return b;
                        }
                    }
                }
            } catch (Exception) { }
            return null;
        }
        /// <summary>
        /// Resolves rel under root and returns its bytes, or null if it is missing, unreadable or
        /// outside root. type is forceType when given, otherwise it is derived from the extension,
        /// and it stays octet-stream on failure.
        /// </summary>
        private byte[] ReadFileSafe(string root, string rel, out string type, string forceType) {
            type = forceType ?? "application/octet-stream";
            byte[] data = null;
            try {
                if (root == null || string.IsNullOrEmpty(rel)) return null;
                // GetFullPath collapses ".." segments, so an escape such as "../x" is resolved
                // first and then rejected by the prefix checks below.
                string p = Path.GetFullPath(Path.Combine(root, rel));
                string rootFull = Path.GetFullPath(root);
                // The prefix test is case-insensitive to match file-system paths that differ only
                // in case.
                if (!p.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) return null;
                // 路径须落在 root 之下：拒绝前缀相同的兄弟目录（如 web 与 web2）
                if (p.Length > rootFull.Length && p[rootFull.Length] != Path.DirectorySeparatorChar && p[rootFull.Length - 1] != Path.DirectorySeparatorChar) return null;
                // Disk files take priority. The embedded copy is tried only when the root is
                // WebDir, so skins and generated images never come from resources.
                if (File.Exists(p)) { type = forceType ?? MimeOf(p); data = File.ReadAllBytes(p); }
                else if (root == WebDir) { byte[] emb = ReadEmbeddedWeb(rel); if (emb != null) { type = forceType ?? MimeOf(p); data = emb; } }
            } catch (Exception) { }
            // data stays null on every rejection or exception, and callers treat null as "not
            // found".
            return data;
        }
    }
}
