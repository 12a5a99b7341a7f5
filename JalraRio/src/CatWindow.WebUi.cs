/*
 * Connects the pet window to its built-in local web UI and carries out the page's requests.
 * StartUiServer gives a UiServer its folders and one callback per request; most callbacks use
 * Dispatcher.Invoke to run on the UI thread and block until they return a JSON string. Config
 * edits go through ApplyConfigRoot and ApplyRuntime, which compares RenderSig with the stored
 * renderSig to decide whether the mode must be rebuilt. LAN viewing saves a flag, adds or removes
 * a netsh firewall rule and rebinds the server. DIY handlers write files under the skin's diy
 * folder and push DiyJson to the Live2D layer, and the update download reports through updPercent,
 * updState and updBusy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace JalraRio
{
    /// <summary>
    /// 一体化桌宠窗口：Live2D 底 + 桌面上层前景装饰（decoration.fg_image/fg_text）
    /// + 行为状态机 + 输入 + 声音 + 托盘。
    /// </summary>
    public partial class CatWindow : Window
    {
        // ---------------- 内置网页 UI（本地 HTTP 服务 + 桥接）----------------

        void StartUiServer()
        {
            // Each call creates a new server object; SetLanPet later restarts this same instance
            // through the ui field.
            ui = new UiServer();
            // All UI, static web, skin and generated paths are built from AppEntry.BaseDir.
            ui.UiFile = Path.Combine(AppEntry.BaseDir, "web", "ui.html");
            ui.WebDir = Path.Combine(AppEntry.BaseDir, "web");
            ui.SkinsDir = Path.Combine(AppEntry.BaseDir, "skins");
            // 把叠加层 / 模型清单交给桌宠页
            ui.OverlayJson = petOverlayJson;
            ui.ModelJson = petModelJson;

            // One serializer is shared by the config, about and skins callbacks; only the config
            // one goes through the dispatcher.
            var ser = new JavaScriptSerializer();

            ui.OnGetConfig = () =>
            {
                // Invoke blocks the server thread until the UI thread has serialized the config,
                // so the page never sees a half-applied edit.
                return Dispatcher.Invoke(() => ser.Serialize(AppEntry.Cfg.ToRoot()));
            };

            ui.OnGetAbout = () =>
            {
                return ser.Serialize(AppInfo.Load());
            };

            // Runs on the server thread: it scans the skins folder and reads Cfg.skin without
            // marshalling.
            ui.OnGetSkins = () =>
            {
                List<string> skins = Skin.ListSkins(Path.Combine(AppEntry.BaseDir, "skins"));
                var obj = new Dictionary<string, object>();
                obj["skins"] = skins;
                obj["current"] = AppEntry.Cfg.skin;
                return ser.Serialize(obj);
            };

            // ApplyConfigRoot catches its own exceptions and always returns a JSON string, so
            // Invoke rethrows nothing from it.
            ui.OnApply = (Dictionary<string, object> root) =>
            {
                return Dispatcher.Invoke(() => ApplyConfigRoot(root));
            };

            ui.GenDir = Path.Combine(AppEntry.BaseDir, "generated");
            ui.OnGetAppState = () =>
            {
                return Dispatcher.Invoke(() => AppStateJson());
            };

            ui.OnGetSoundPacks = () =>
            {
                return Dispatcher.Invoke(() => GetSoundPacksJson());
            };

            // Environment.TickCount is passed as the current time in milliseconds for the
            // snapshot.
            ui.OnGetStats = () =>
            {
                // 取一份当前 Stats 快照（不经 Dispatcher）
                return stats.SnapshotJson(Environment.TickCount);
            };

            ui.OnSoundPreview = (pack, mouse) =>
            {
                return Dispatcher.Invoke(() => WebSoundPreview(pack, mouse));
            };

            ui.OnWebAction = (type) =>
            {
                return Dispatcher.Invoke(() => WebActionJson(type));
            };

            ui.OnSaveImage = (dataUrl, copyOnly, name) =>
            {
                return Dispatcher.Invoke(() => SaveImageJson(dataUrl, copyOnly, name));
            };

            ui.OnKeyBind = (root) =>
            {
                return Dispatcher.Invoke(() => WebKeyBind(root));
            };

            // Like stats, AI generation status is answered on the server thread without the
            // dispatcher.
            ui.OnAiGenStatus = () =>
            {
                return AiGenStatusJson();
            };

            ui.OnAiGenStart = (prompt) =>
            {
                return Dispatcher.Invoke(() => StartAiGen(prompt));
            };

            ui.OnDiyBg = (dataUrl) =>
            {
                return Dispatcher.Invoke(() => WebDiyBg(dataUrl));
            };

            ui.OnGetDiy = () =>
            {
                return Dispatcher.Invoke(() => DiyJson());
            };

            ui.OnSaveDiy = (json) =>
            {
                return Dispatcher.Invoke(() => WebSaveDiy(json));
            };

            // Port defaults to 8765 and LAN viewing defaults to off when the keys are absent.
            int port = AppEntry.Cfg.GetNext<int>("ui_port", 8765);
            bool lan = AppEntry.Cfg.GetNext<bool>("lan_pet", false);
            // At startup the rule is only ensured when LAN viewing is on; with it off, any
            // existing rule is left alone here.
            if (lan) FirewallRule(true, port);
            // SetLanPet later calls Restart with the same port and flag pair to rebind.
            ui.Start(port, lan);
        }

        // -------- 局域网查看桌宠 --------

        /// <summary>本机所有 IPv4 地址（局域网内其它设备用这个地址连桌宠）。</summary>
        public static List<string> LanIps()
        {
            // Only non-loopback IPv4 addresses are kept; a DNS failure returns an empty list,
            // which SetLanPet reports as no LAN IP.
            var ips = new List<string>();
            try
            {
                foreach (var a in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))
                    if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                        !System.Net.IPAddress.IsLoopback(a)) ips.Add(a.ToString());
            }
            catch (Exception) { }
            return ips;
        }

        /// <summary>
        /// Returns the command's standard output, or null when the process could not be started or
        /// anything threw.
        /// </summary>
        static string RunNetsh(string args)
        {
            try
            {
                // UseShellExecute must be false for output redirection; CreateNoWindow hides the
                // console.
                var psi = new ProcessStartInfo("netsh", args)
                {
                    CreateNoWindow = true, UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                // Output is read to the end before waiting, so the child cannot stall on a full
                // pipe; the wait is capped at 5 seconds.
                using (var p = Process.Start(psi))
                {
                    if (p == null) return null;
                    string o = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                    return o;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>确保 / 删除入站防火墙规则（开放 lan_pet 端口，局域网直接访问）。</summary>
        static void FirewallRule(bool ensureExists, int port)
        {
            // The rule counts as existing when the show output contains the rule name; a null
            // output counts as absent.
            string show = RunNetsh("advfirewall firewall show rule name=\"JalraRio Pet Sync\"");
            bool exists = show != null && show.IndexOf("JalraRio Pet Sync", StringComparison.Ordinal) >= 0;
            // Four cases: ensure and missing adds an inbound TCP allow rule for the port; not
            // ensure and present deletes it; the other two do nothing.
            if (ensureExists && !exists)
                RunNetsh("advfirewall firewall add rule name=\"JalraRio Pet Sync\" dir=in " +
                    "action=allow protocol=TCP localport=" + port);
            else if (!ensureExists && exists)
                RunNetsh("advfirewall firewall delete rule name=\"JalraRio Pet Sync\"");
        }

        /// <summary>开/关局域网桌宠查看：rebind HTTP 到 0.0.0.0/127.0.0.1 + 防火墙。</summary>
        Dictionary<string, object> SetLanPet(bool on)
        {
            // The flag is saved and the firewall adjusted before the server is rebound, so the
            // saved setting does not depend on Restart succeeding.
            var r = new Dictionary<string, object>();
            int port = AppEntry.Cfg.GetNext<int>("ui_port", 8765);
            AppEntry.Cfg.SetNext("lan_pet", on);
            AppEntry.Cfg.Save();
            FirewallRule(on, port);

            // Restart returning false means the server could not rebind on that port; the message
            // then hints at a busy port.
            bool ok = ui.Restart(port, on);
            r["ok"] = ok;
            if (ok)
            {
                if (on)
                {
                    var ips = LanIps();
                    r["ips"] = ips;
                    r["url"] = ips.Count > 0 ? "http://" + ips[0] + ":" + port + "/pet" : null;
                    if (ips.Count == 0) r["msg"] = "已开启，但未检测到局域网 IP";
                    else
                    {
                        // The rule is checked again after FirewallRule tried to add it; if it is
                        // still missing, the message asks for a manual TCP allow, since adding
                        // needs admin rights.
                        string show = RunNetsh("advfirewall firewall show rule name=\"JalraRio Pet Sync\"");
                        bool exists = show != null && show.IndexOf("JalraRio Pet Sync", StringComparison.Ordinal) >= 0;
                        r["msg"] = exists ? "已开启，直播机浏览器源填下面的地址"
                            : "已开启；防火墙放行失败（需管理员），直播机连不上时手动放行 TCP " + port;
                    }
                }
                else r["msg"] = "已关闭";
            }
            else r["msg"] = on ? "开启失败（端口被占用？）" : "关闭失败";
            return r;
        }

        /// <summary>网页「应用配置」：合并 root 子集 → 补默认值 → 写 config.json → 立即生效。
        /// 只合入 root 里的 key，未出现的字段不会被改写。</summary>
        public string ApplyConfigRoot(Dictionary<string, object> root)
        {
            try
            {
                // The old skin is read before merging so a skin switch can be told apart from
                // other edits.
                string oldSkin = AppEntry.Cfg.skin;
                // Order matters: merge only the given keys, fill any gaps with defaults, persist,
                // then apply at runtime and resend DIY data.
                AppEntry.Cfg.CopyFrom(root);
                AppEntry.Cfg.FillDefaults();
                AppEntry.Cfg.Save();

                bool skinChanged = oldSkin != AppEntry.Cfg.skin;
                ApplyRuntime(skinChanged);
                PushDiyToPet();
                return "{\"ok\":true,\"msg\":\"配置已应用\"}";
            }
            catch (Exception e)
            {
                // The JSON is built by hand, so quotes become apostrophes and line breaks become
                // spaces to keep it parseable.
                return "{\"ok\":false,\"msg\":\"" + e.Message.Replace("\"", "'").Replace("\r", " ").Replace("\n", " ") + "\"}";
            }
        }

        /// <summary>影响「渲染层」的配置签名：任意一项变化才重建渲染层。</summary>
        string RenderSig()
        {
            // Builds one string from every setting that shapes the render layer; ApplyRuntime
            // compares it with renderSig to skip needless rebuilds.
            var c = AppEntry.Cfg;
            string m = c.mode;
            var sec = c.ModeSection(m);
            var sb = new System.Text.StringBuilder();
            // 显示模式本身纳入签名（直播↔默认整体切窗口/贴窗点，必须重建，否则留在旧坐标系）
            sb.Append(m).Append("|l2d=").Append(c.ModeL2d(m) ? 1 : 0);
            // Each combo row is joined with dots and ended with a semicolon, e.g. rows [1,2] and
            // [3] for face give |face=1.2;3;.
            foreach (string k in new[] { "face", "l2d_expression", "l2d_motion", "l2d_motion_lockhand" })
            {
                sb.Append('|').Append(k).Append('=');
                foreach (var row in ParseCombos(sec, k))
                {
                    for (int j = 0; j < row.Length; j++) sb.Append(j > 0 ? "." : "").Append(row[j]);
                    sb.Append(';');
                }
            }
            // Integer lists are joined with commas; a missing key yields an empty list, e.g.
            // |hand=.
            foreach (string k in new[] { "keyboard", "hand", "lefthand", "righthand" })
            {
                sb.Append('|').Append(k).Append('=');
                int[] part = c.GetIntArray(sec, k, new int[0]);
                for (int j = 0; j < part.Length; j++) sb.Append(j > 0 ? "," : "").Append(part[j]);
            }
            // 装饰校正
            sb.Append("|flip=").Append(c.GetBool(c.decoration, "l2d_horizontal_flip", false) ? 1 : 0);
            // Invariant culture and at most four decimals keep the text the same across locales,
            // e.g. the default 1.99 gives |corr=1.99.
            sb.Append("|corr=").Append(c.GetDouble(c.decoration, "l2d_correct", 1.99).ToString("0.####",
                System.Globalization.CultureInfo.InvariantCulture));
            // Short arrays are padded with zeros, e.g. [5] gives |off=5,0 and an empty array gives
            // |off=0,0.
            int[] off = c.GetIntArray(c.decoration, "l2d_offset", new int[] { 0, 0 });
            sb.Append("|off=").Append(off.Length > 0 ? off[0] : 0).Append(',').Append(off.Length > 1 ? off[1] : 0);
            sb.Append("|cat=").Append(c.GetBool(c.network, "show_cat", true) ? 1 : 0);
            // Window size, and the px scale below, are part of the signature, so resizing forces a
            // rebuild.
            int[] sz = c.WindowSize();
            sb.Append("|sz=").Append(sz[0]).Append('x').Append(sz[1]);
            // 窗口缩放(px)变化也重建
            sb.Append("|px=").Append(px);
            return sb.ToString();
        }

        /// <summary>把 next 配置叠加生效；渲染层只在影响它的项实际变化时才重建。</summary>
        void ApplyRuntime(bool skinChanged)
        {
            // Everything except the render layer is reapplied on every call; the render layer is
            // rebuilt only on a skin change or a signature change.
            var c = AppEntry.Cfg;
            // 窗口尺寸立即生效
            int[] sz = c.WindowSize();
            // Width and Height are truncated to int for the check, so the window is only resized
            // when whole-pixel sizes differ.
            if ((int)Width != sz[0] || (int)Height != sz[1]) { Width = sz[0]; Height = sz[1]; }
            // 拖动记住的位置优先生效；没有记忆位置则居中到工作区
            object wxObj = c.next.ContainsKey("window_x") ? c.next["window_x"] : null;
            object wyObj = c.next.ContainsKey("window_y") ? c.next["window_y"] : null;
            if (wxObj != null && wyObj != null)
            {
                // The half-pixel tolerance avoids reassigning a position that already matches.
                double wx = AppConfig.ToInt(wxObj), wy = AppConfig.ToInt(wyObj);
                if (Math.Abs(this.Left - wx) > 0.5 || Math.Abs(this.Top - wy) > 0.5)
                { this.Left = wx; this.Top = wy; }
            }
            else
            { Left = SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width - Width) / 2.0;
              Top = SystemParameters.WorkArea.Top + (SystemParameters.WorkArea.Height - Height) / 2.0; }

            // 显示到任务栏
            ShowInTaskbar = c.GetNext<bool>("show_taskbar", true);
            // Window flags, background, sound, input, danmaku, network and timer are reapplied
            // whether or not the render signature changed.
            ApplyWindowFlags();
            ApplyBackground();
            sound.Configure(c.GetNext<bool>("sound_enable", true), c.GetNext<int>("sound_volume", 60));
            sound.SetDmVolume(c.GetNext<int>("dm_sound_volume", 80));
            input.SetDeadzonePercent(c.GetNext<int>("stick_deadzone", 20));
            input.SetGamepadId((int)c.GetDouble(c.gamepad, "gamepad_ID", 1));
            ApplyDanmaku(c);          // 弹幕配置实时应用
            SetupNetwork();           // 网络配置实时生效
            StartTimer();             // 轮询周期即时生效
            // 换皮则重新加载皮肤；否则只在渲染签名变化时重新应用模式
            if (skinChanged) LoadSkin(c.skin);
            else
            {
                // With an unchanged signature the method returns early, but it still refreshes the
                // tray icon just as the rebuild paths do below.
                if (RenderSig() == renderSig) { if (tray != null) tray.Icon = LoadTrayIcon(); return; }
                ApplyMode();
            }
            if (tray != null) tray.Icon = LoadTrayIcon();
        }

        /// <summary>当前运行态给网页「概览」用：显隐 / 版本 / 提权 / 局域网。</summary>
        string AppStateJson()
        {
            // Read by the overview page; lan_ips repeats the same lookup SetLanPet uses for its
            // address list.
            var js = new JavaScriptSerializer();
            var o = new Dictionary<string, object>();
            o["pet_visible"] = PetVisible;
            o["ver"] = "V1.2";
            o["port"] = AppEntry.Cfg.GetNext<int>("ui_port", 8765);
            o["elevated"] = AppEntry.IsElevated();
            o["lan_pet"] = AppEntry.Cfg.GetNext<bool>("lan_pet", false);
            o["lan_ips"] = LanIps();
            return js.Serialize(o);
        }

        /// <summary>音效包清单 + 当前选择（供网页「音效 Tab」渲染下拉 + 控件初值）。
        /// packs 扫 sounds 子目录（「skin」打头）；mouse_packs 扫 sounds/mouse 子目录（「kbd」打头）。</summary>
        string GetSoundPacksJson()
        {
            // The keyboard list always starts with skin and the mouse list with kbd; only
            // subfolders that hold at least one sound are added.
            var packs = new List<object>();
            packs.Add("skin");
            try
            {
                string sroot = Path.Combine(AppEntry.BaseDir, "sounds");
                if (Directory.Exists(sroot))
                    foreach (var dir in Directory.GetDirectories(sroot))
                        if (SoundHub.PackCount(dir) > 0) packs.Add(Path.GetFileName(dir));
            }
            catch (Exception) { }
            var mpacks = new List<object>();
            mpacks.Add("kbd");
            try
            {
                string mroot = Path.Combine(AppEntry.BaseDir, "sounds", "mouse");
                if (Directory.Exists(mroot))
                    foreach (var dir in Directory.GetDirectories(mroot))
                        if (SoundHub.PackCount(dir) > 0) mpacks.Add(Path.GetFileName(dir));
            }
            catch (Exception) { }
            var js = new JavaScriptSerializer();
            var o = new Dictionary<string, object>();
            o["packs"] = packs;
            o["mouse_packs"] = mpacks;
            o["cur"] = AppEntry.Cfg.GetNext<string>("sound_pack", "skin");
            o["mouse_cur"] = AppEntry.Cfg.GetNext<string>("mouse_sound_pack", "kbd");
            o["sound_on"] = AppEntry.Cfg.GetNext<bool>("sound_enable", true);
            o["mouse_on"] = AppEntry.Cfg.GetNext<bool>("mouse_sound", true);
            o["volume"] = AppEntry.Cfg.GetNext<int>("sound_volume", 60);
            return js.Serialize(o);
        }

        /// <summary>网页「试听」：mouse=false（键盘）取 pack 包；mouse=true 且 pack=="kbd" 视作「跟随键盘包」
        /// （读 cfg sound_pack 再按键盘包处理；随机一条音效 PlaySoundPreview）。</summary>
        string WebSoundPreview(string pack, bool mouse)
        {
            try
            {
                // For the mouse, kbd means follow the keyboard pack, e.g. mouse=true, pack=kbd and
                // sound_pack=skin end up previewing a skin sound.
                if (mouse && pack == "kbd")
                {
                    pack = AppEntry.Cfg.GetNext<string>("sound_pack", "skin");
                    mouse = false;
                }
                // The skin pack takes its sound from PreviewSkinSound instead of a sounds
                // subfolder.
                if (!mouse && pack == "skin")
                {
                    string f = PreviewSkinSound();
                    if (f != null) PlaySoundPreview(f);
                    return null;
                }
                string dir = mouse ? Path.Combine(AppEntry.BaseDir, "sounds", "mouse", pack)
                                   : Path.Combine(AppEntry.BaseDir, "sounds", pack);
                int n = SoundHub.PackCount(dir);
                if (n > 0)
                {
                    // A random index from 0 to n-1 picks one sound from the pack.
                    string f = SoundHub.PackSound(dir, new Random().Next(n));
                    if (f != null) PlaySoundPreview(f);
                }
                // Null means success or nothing to play; only an exception returns text, namely
                // its message.
                return null;
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// 战报图 PNG 存盘或复制到剪贴板。
        /// copyOnly=true: 解 base64 成 BitmapSource、Clipboard.SetImage。
        /// copyOnly=false: 写盘到 generated/，文件名 战报图_yyyyMMdd_HHmmss.png（name 非空则替换）；
        ///   再用 explorer /select 在资源管理器选中该文件。
        /// </summary>
        string SaveImageJson(string dataUrl, bool copyOnly, string name)
        {
            // Only PNG data URLs are accepted; other image types are rejected as invalid.
            const string PREFIX = "data:image/png;base64,";
            try
            {
                // A bare prefix with no payload is rejected as well.
                if (dataUrl == null || !dataUrl.StartsWith(PREFIX, StringComparison.Ordinal)
                    || dataUrl.Length <= PREFIX.Length)
                    return "{\"ok\":false,\"msg\":\"图片数据无效\"}";
                byte[] bytes;
                try { bytes = Convert.FromBase64String(dataUrl.Substring(PREFIX.Length)); }
                catch (Exception) { return "{\"ok\":false,\"msg\":\"图片数据解析失败\"}"; }
                if (copyOnly)
                {
                    using (var ms = new MemoryStream(bytes))
                    {
                        // OnLoad caching decodes the whole image before the memory stream is
                        // disposed, so the clipboard gets a complete bitmap.
                        var bmp = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                        Clipboard.SetImage(bmp);
                    }
                    return "{\"ok\":true,\"msg\":\"图片已复制，去聊天框 / 朋友圈直接粘贴\"}";
                }
                string dir = Path.Combine(AppEntry.BaseDir, "generated");
                try { Directory.CreateDirectory(dir); } catch (Exception) { }
                if (name != null)
                {
                    var sb = new StringBuilder();
                    // Only letters, digits and characters at or above 0x4E00 survive, e.g. My Run!
                    // becomes MyRun.
                    foreach (char c in name) if (char.IsLetterOrDigit(c) || c >= 0x4E00) sb.Append(c);
                    name = sb.ToString();
                }
                // A name that is null or empty after filtering falls back to the default base
                // name.
                if (name == null || name.Length == 0) name = "战报图";
                // The timestamp has one-second resolution, and WriteAllBytes replaces any existing
                // file at that path.
                string f = Path.Combine(dir, name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png");
                File.WriteAllBytes(f, bytes);
                // Failing to open Explorer is ignored; the file is already written and its path is
                // returned.
                try { Process.Start("explorer.exe", "/select,\"" + f + "\""); } catch (Exception) { }
                var o = new Dictionary<string, object>();
                o["ok"] = true;
                o["msg"] = "已保存到 generated 文件夹";
                o["path"] = f;
                return new JavaScriptSerializer().Serialize(o);
            }
            catch (Exception e)
            {
                Log.W("保存图片失败: " + e.Message);
                return "{\"ok\":false,\"msg\":\"保存失败：" + e.Message.Replace("\"", "'") + "\"}";
            }
        }

        /// <summary>DIY 上传自定义底图到当前皮肤的 diy/ 目录；成功回 url 给网页预览。</summary>
        string WebDiyBg(string dataUrl)
        {
            try
            {
                if (dataUrl == null || dataUrl.Length == 0)
                    return "{\"ok\":false,\"msg\":\"图片数据无效\"}";
                // The comma splits the header from the base64 payload; the header must start with
                // data:image/.
                int comma = dataUrl.IndexOf(',');
                if (comma < 0 || !dataUrl.StartsWith("data:image/", StringComparison.Ordinal))
                    return "{\"ok\":false,\"msg\":\"图片数据无效\"}";
                string head = dataUrl.Substring(0, comma);
                byte[] bytes;
                try { bytes = Convert.FromBase64String(dataUrl.Substring(comma + 1)); }
                catch (Exception) { return "{\"ok\":false,\"msg\":\"图片数据解析失败\"}"; }
                if (bytes.Length == 0) return "{\"ok\":false,\"msg\":\"图片数据无效\"}";
                string dir = Path.Combine(skin.rootDir, "diy");
                try { Directory.CreateDirectory(dir); } catch (Exception) { }
                // The extension comes from the header: jpeg gives jpg, webp gives webp, and
                // anything else gives png.
                string ext = head.Contains("jpeg") ? "jpg" : head.Contains("webp") ? "webp" : "png";
                string f = Path.Combine(dir, "bg." + ext);
                // Other bg.* files are deleted so only the new background remains; DiyJson probes
                // png, jpg, then webp.
                foreach (string old in Directory.Exists(dir) ? Directory.GetFiles(dir, "bg.*") : new string[0])
                    if (!string.Equals(old, f, StringComparison.OrdinalIgnoreCase))
                        try { File.Delete(old); } catch (Exception) { }
                File.WriteAllBytes(f, bytes);
                // Marking bg as custom makes DiyJson look for the file; bgver changes on every
                // upload.
                AppEntry.Cfg.diy["bg"] = "custom";
                AppEntry.Cfg.diy["bgver"] = Environment.TickCount;
                AppEntry.Cfg.Save();
                var o = new Dictionary<string, object>();
                o["ok"] = true;
                o["msg"] = "底图已保存";
                // The ?t query changes on each upload so the page does not show a cached copy.
                o["url"] = "/skins/" + Uri.EscapeDataString(skin.name) + "/diy/bg." + ext + "?t=" + Environment.TickCount;
                return new JavaScriptSerializer().Serialize(o);
            }
            catch (Exception e)
            {
                Log.W("DIY底图保存失败: " + e.Message);
                return "{\"ok\":false,\"msg\":\"保存失败：" + e.Message.Replace("\"", "'") + "\"}";
            }
        }

        /// <summary>DIY 配置保存：结构化 diy JSON → 合入 cfg → 立即推前端视觉层。</summary>
        string WebSaveDiy(string json)
        {
            try
            {
                // The trimmed text must start with an opening brace, so only a JSON object is
                // accepted.
                if (json == null || json.Trim().Length == 0 || json.Trim()[0] != '{')
                    return "{\"ok\":false,\"msg\":\"数据无效\"}";
                var ser = new JavaScriptSerializer();
                var root = ser.Deserialize<Dictionary<string, object>>(json);
                if (root == null) return "{\"ok\":false,\"msg\":\"数据解析失败\"}";
                // Wrapping the object under diy makes CopyFrom merge only the diy section and
                // leave other config keys alone.
                var sroot = new Dictionary<string, object>();
                sroot["diy"] = root;
                AppEntry.Cfg.CopyFrom(sroot);
                AppEntry.Cfg.Save();
                PushDiyToPet();
                return "{\"ok\":true,\"msg\":\"已保存并同步到桌宠\"}";
            }
            catch (Exception e)
            {
                Log.W("DIY配置保存失败: " + e.Message);
                return "{\"ok\":false,\"msg\":\"保存失败：" + e.Message.Replace("\"", "'") + "\"}";
            }
        }

        /// <summary>DIY 配置序列化（网页 GET /api/diy）：diy 字段 + 探测到的当前底图 url。</summary>
        string DiyJson()
        {
            string body;
            try
            {
                var m = new Dictionary<string, object>();
                // The copy keeps the added dir and bgurl keys, and the bg reset below, out of the
                // stored config.
                foreach (var kv in AppEntry.Cfg.diy) m[kv.Key] = kv.Value;
                m["dir"] = "/skins/" + Uri.EscapeDataString(skin.name) + "/diy/";   // 键帽皮肤 capskin 所在文件夹
                // A missing bg key is treated as auto.
                if ("custom".Equals(Convert.ToString(m.ContainsKey("bg") ? m["bg"] : "auto")))
                {
                    string found = null;
                    try
                    {
                        string ddir = Path.Combine(skin.rootDir, "diy");
                        if (Directory.Exists(ddir))
                            foreach (string ext in new[] { "png", "jpg", "webp" })
                            {
                                string f = Path.Combine(ddir, "bg." + ext);
                                if (File.Exists(f)) { found = f; break; }
                            }
                    }
                    catch (Exception) { }
                    if (found != null)
                        m["bgurl"] = "/skins/" + Uri.EscapeDataString(skin.name) + "/diy/"
                            + Path.GetFileName(found) + "?t=" + Environment.TickCount;
                    else m["bg"] = "auto";   // 没有自定义底图但 bg=custom 是脏态 → 复位
                }
                body = new JavaScriptSerializer().Serialize(m);
            }
            catch (Exception e)
            {
                Log.W("DIY配置序列化失败: " + e.Message);
                // On any failure the page and the pet receive an empty object.
                body = "{}";
            }
            return body;
        }

        /// <summary>运行期 DIY 配置变更 → 立即推给桌宠前端。</summary>
        void PushDiyToPet()
        {
            try
            {
                // Without a Live2D layer nothing is sent; errors from SetDiy are swallowed.
                if (l2d == null) return;
                l2d.SetDiy(DiyJson());
            }
            catch (Exception) { }
        }

        /// <summary>下载线程体：下载新版 exe 到 TEMP → 启动。状态走静态 volatile 字段，
        /// 网页轮询读到。</summary>
        void UpdateDownloadRun()
        {
            try
            {
                // The temp file name is fixed, so each download replaces the previous one.
                string exe = Path.Combine(Path.GetTempPath(), "JalraRioPet_update.exe");
                var wc = new System.Net.WebClient();
                // A null proxy makes WebClient connect directly instead of using the system proxy
                // settings.
                wc.Proxy = null;
                wc.Headers.Add("User-Agent", "JalraRio/" + AppInfo.Version);
                // Progress is reset before the download starts so a new download does not show a
                // value left from an earlier run.
                updPercent = 0;
                wc.DownloadProgressChanged += delegate(object s2, System.Net.DownloadProgressChangedEventArgs e2)
                { updPercent = e2.ProgressPercentage; };
                // DownloadProgressChanged fires only for the async download, so this waits on it.
                wc.DownloadFileTaskAsync(new Uri(updUrl), exe).GetAwaiter().GetResult();
                // State moves to launching, then launched; any failure sets error: plus the
                // message, and finally always clears updBusy.
                updState = "launching";
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
                updState = "launched";
            }
            catch (Exception e)
            {
                updState = "error:" + e.Message;
            }
            finally { updBusy = false; }
        }
    }
}
