/*
 * Turns a string action code sent by the web page into window operations and returns the result as
 * a JSON object. WebActionJson matches the code against exact names or against prefixes that carry
 * '|'-separated arguments, fills one dictionary, and serializes it. Any exception becomes ok=false
 * with the exception message. The update actions depend on call order: check_update stores updUrl,
 * update_now needs it and starts a background download, and update_state polls the shared updState
 * and updPercent fields. KeyBindSection and KeyBindValidGroup map key-binding modes to config
 * sections and allowed groups, and TryDeleteDir deletes a folder with retries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace JalraRio
{
    public partial class CatWindow : Window
    {
        /// <summary>
        /// web: 风格动作接口：返回 JSON。type 与 web: 一致：center / toggle_main / diy_editor / copy_url /
        /// lan_pet_on / lan_pet_off（开关手机网页，持久化）/ copy_lan_url（复制局域网地址）
        /// </summary>
        private string WebActionJson(string type)
        {
            // One serializer writes the reply and also parses the JSON read in check_update and
            // exp_key.
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // Helper results are merged into this dictionary key by key, so a key from a helper
            // overwrites one already set.
            var dict = new Dictionary<string, object>();
            try
            {
                // Comparisons are exact and case-sensitive. The prefix forms are all distinct, so
                // branch order does not change which one matches.
                if (type == "center") { CenterWindow(); dict["ok"] = true; }
                else if (type == "toggle_main") { ToggleMainWindow(); dict["ok"] = true; dict["visible"] = PetVisible; }
                else if (type == "diy_editor") { OpenDiyEditor(); dict["ok"] = true; }
                else if (type == "copy_url")
                {
                    string u = "http://127.0.0.1:" + AppEntry.Cfg.GetNext<int>("ui_port", 8765) + "/pet";
                    System.Windows.Clipboard.SetText(u);
                    dict["ok"] = true; dict["url"] = u;
                }
                else if (type == "lan_pet_on" || type == "lan_pet_off")
                {
                    // Whatever SetLanPet returns, including its own ok flag, is passed through
                    // unchanged.
                    foreach (var kv in SetLanPet(type == "lan_pet_on")) dict[kv.Key] = kv.Value;
                }
                else if (type == "copy_lan_url")
                {
                    // When there are several LAN addresses, only the first one in the list is used
                    // in the copied URL.
                    var ips = LanIps();
                    if (ips.Count == 0) { dict["ok"] = false; dict["msg"] = "未检测到局域网 IP（检查网线/WiFi 连接）"; }
                    else
                    {
                        string u = "http://" + ips[0] + ":" + AppEntry.Cfg.GetNext<int>("ui_port", 8765) + "/pet";
                        System.Windows.Clipboard.SetText(u);
                        dict["ok"] = true; dict["url"] = u;
                    }
                }
                else if (type == "elevate_now")
                {
                    // ExitApp is queued at Background priority, so this method can return its JSON
                    // before the exit runs. The 500 ms sleep runs on the dispatcher thread just
                    // before exiting.
                    if (AppEntry.TryLaunchElevated()) { dict["ok"] = true; dict["msg"] = "正在以管理员权限重启"; Dispatcher.BeginInvoke(new Action(delegate { Thread.Sleep(500); ExitApp(); }), DispatcherPriority.Background); }
                    else { dict["ok"] = false; dict["msg"] = "未获取管理员权限（已取消）"; }
                }
                else if (type == "open_gen_dir")
                {
                    // Uses the last generation folder when it is set and still exists; otherwise
                    // it uses "generated" under BaseDir.
                    string dir = (aiLastDir != null && Directory.Exists(aiLastDir)) ? aiLastDir : Path.Combine(AppEntry.BaseDir, "generated");
                    // A failure to create the folder is ignored, and Explorer is still launched on
                    // that path.
                    try { Directory.CreateDirectory(dir); } catch (Exception) { }
                    System.Diagnostics.Process.Start("explorer.exe", dir);
                    dict["ok"] = true;
                }
                else if (type == "import_model")
                {
                    var r = ImportModelFolder();
                    foreach (var kv in r) dict[kv.Key] = kv.Value;
                }
                else if (type == "import_model_mode")
                {
                    // 导入到「当前模式」
                    var r = ImportModelToCurrentMode();
                    foreach (var kv in r) dict[kv.Key] = kv.Value;
                }
                else if (type == "import_assets")
                {
                    var r = ImportAssetsFolder();
                    foreach (var kv in r) dict[kv.Key] = kv.Value;
                }
                else if (type == "export_assets")
                {
                    var r = ExportAssetsTemplate();
                    foreach (var kv in r) dict[kv.Key] = kv.Value;
                }
                else if (type == "check_update")
                {
                    // 同步拉取更新源（超时 6000ms）
                    var info = AppInfo.Load();
                    // Convert.ToString turns a null value into "", which the length check treats
                    // as no update source.
                    string src = Convert.ToString(info["update_url"]);
                    if (src.Length == 0) { dict["ok"] = false; dict["msg"] = "未配置更新源（程序目录 about.txt 的 update_url）"; }
                    else
                    {
                        var req = (HttpWebRequest)WebRequest.Create(src);
                        // Timeout limits GetResponse and ReadWriteTimeout limits reading the body.
                        // A timeout or HTTP error throws and ends up in the outer catch as
                        // ok=false.
                        req.Method = "GET"; req.Timeout = 6000; req.ReadWriteTimeout = 6000;
                        req.UserAgent = "JalraRio/" + AppInfo.Version;
                        using (var resp = (HttpWebResponse)req.GetResponse())
                        using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        {
                            // If the body is valid JSON but not an object, rsp is null, latest
                            // becomes "", and the "no version" reply is sent.
                            var rsp = serializer.DeserializeObject(sr.ReadToEnd()) as Dictionary<string, object>;
                            string latest = rsp != null && rsp.ContainsKey("version") && rsp["version"] != null ? Convert.ToString(rsp["version"]) : "";
                            if (latest.Length == 0) { dict["ok"] = false; dict["msg"] = "更新源返回的数据里没有版本号"; }
                            else
                            {
                                Version lv, cur;
                                // If both version strings parse, they are compared numerically, so
                                // "1.10" counts as newer than "1.2.4". If either fails to parse,
                                // any text other than AppInfo.Version counts as an update.
                                bool has = Version.TryParse(AppInfo.Version, out cur) && Version.TryParse(latest, out lv) ? lv > cur : latest != AppInfo.Version;
                                dict["ok"] = true; dict["latest"] = latest; dict["has_update"] = has;
                                // The download URL is kept in updUrl, which update_now needs
                                // before it will start.
                                if (rsp.ContainsKey("url") && rsp["url"] != null) { dict["url"] = Convert.ToString(rsp["url"]); updUrl = dict["url"].ToString(); }
                                if (rsp.ContainsKey("note") && rsp["note"] != null) dict["note"] = Convert.ToString(rsp["note"]);
                            }
                        }
                    }
                }
                else if (type == "update_now")
                {
                    // updBusy keeps a second request from starting another download thread; that
                    // request still gets ok=true.
                    if (updUrl.Length == 0) { dict["ok"] = false; dict["msg"] = "请先点「检查更新」"; }
                    else if (updBusy) { dict["ok"] = true; dict["msg"] = "已在下载中"; }
                    else
                    {
                        // The state is set before the thread starts, so an update_state poll that
                        // comes right away already reads "downloading".
                        updBusy = true; updState = "downloading";
                        // As a background thread, the download does not keep the process alive
                        // when the app exits.
                        new Thread(delegate() { UpdateDownloadRun(); }) { IsBackground = true }.Start();
                        dict["ok"] = true;
                    }
                }
                else if (type == "update_state") { dict["ok"] = true; dict["state"] = updState; dict["percent"] = updPercent; }
                else if (type == "reset_stats")
                {
                    stats.ResetToday();
                    dict["ok"] = true; dict["msg"] = "今日统计已清零";
                }
                else if (type == "danmaku_test" || type.StartsWith("danmaku_test|", StringComparison.Ordinal))
                {
                    // 本地测试（不依赖联网）
                    // type 里第二段可指定模拟内容：danmaku_test|gift|666
                    if (type.StartsWith("danmaku_test|", StringComparison.Ordinal))
                    {
                        // For "danmaku_test|gift|666", p is ["danmaku_test","gift","666"], so kind
                        // is "gift" and txt is "666". Any second part other than "gift" counts as
                        // "kw", and anything after a third '|' is dropped.
                        string[] p = type.Split('|');
                        string kind = p.Length > 1 && p[1] == "gift" ? "gift" : "kw";
                        string txt = p.Length > 2 ? p[2] : "";
                        if (txt.Length > 0)
                        {
                            DmDispatch(kind, txt, (kind == "gift" ? ("礼物 " + txt + " x1（测试）") : ("弹幕「" + txt + "」（测试）")), true);
                            dict["ok"] = true; dict["msg"] = "已模拟" + (kind == "gift" ? "礼物" : "弹幕") + "「" + txt + "」走规则匹配（没有命中的规则就没有效果）";
                        }
                        else { dict["ok"] = false; dict["msg"] = "缺少测试内容"; }
                    }
                    else
                    {
                        // Next(4) picks a face value from 0 to 3.
                        OnDanmakuEvent("face", new Random().Next(4).ToString());
                        OnDanmakuEvent("motion", "1");
                        dict["ok"] = true; dict["msg"] = "已触发测试：随机表情 + 动作";
                    }
                }
                else if (type == "danmaku_status")
                {
                    dict["ok"] = true;
                    // The mode is chosen in priority order: official channel with a code, then a
                    // legacy room id, then a danmaku_url, otherwise "noroom" when enabled or "off"
                    // when not.
                    bool en = AppEntry.Cfg.GetNext<bool>("danmaku_enable", false);
                    string ch = AppEntry.Cfg.GetNext<string>("bili_channel", "legacy").Trim();
                    string bc = AppEntry.Cfg.GetNext<string>("bili_code", "").Trim();
                    string br = AppEntry.Cfg.GetNext<string>("bili_room", "").Trim();
                    string dm = AppEntry.Cfg.GetNext<string>("danmaku_url", "").Trim();
                    dict["enabled"] = en;
                    if (en && ch == "official" && bc.Length > 0)
                    {
                        dict["mode"] = "official"; dict["status"] = obili.Status;
                        dict["room"] = obili.RoomId; dict["anchor"] = obili.AnchorName;
                        dict["popularity"] = obili.Popularity; dict["msgs"] = obili.TotalMsgs;
                        dict["error"] = obili.LastError; dict["lastEvent"] = obili.LastEventTime;
                    }
                    else if (en && br.Length > 0)
                    {
                        dict["mode"] = "bili"; dict["room"] = br; dict["status"] = bili.Status; dict["popularity"] = bili.Popularity;
                        dict["msgs"] = bili.TotalMsgs; dict["error"] = bili.LastError; dict["lastEvent"] = bili.LastEventTime;
                        dict["cookieSet"] = AppEntry.Cfg.GetNext<string>("bili_cookie", "").Trim().Length > 0;
                    }
                    else if (en && dm.Length > 0)
                    {
                        // The API mode reports "connecting" until danmaku.LastOkTicks is nonzero.
                        dict["mode"] = "api"; dict["status"] = (danmaku.LastOkTicks == 0 ? "connecting" : "connected"); dict["error"] = danmaku.LastError;
                    }
                    else { dict["mode"] = en ? "noroom" : "off"; dict["status"] = en ? "noroom" : "off"; dict["error"] = ""; }
                    // The list is copied under dmLock, so reversing and serializing it happen
                    // outside the lock.
                    string[] recentArr; lock (dmLock) { recentArr = dmRecent.ToArray(); }
                    Array.Reverse(recentArr);   // 最新在前
                    dict["recent"] = recentArr;
                }
                else if (type.StartsWith("exp_key|", StringComparison.Ordinal))
                {
                    // The split is limited to three parts, so a JSON value that contains '|' stays
                    // whole in p[2].
                    string[] p = type.Split(new[] { '|' }, 3);
                    string kname = p.Length > 1 ? p[1] : "";
                    string jv = p.Length > 2 ? p[2] : "";
                    AppConfig s = AppEntry.Cfg;
                    List<Dictionary<string, object>> expr = ModelExprList();
                    int idx = -1, i = 0;
                    // Finds the first expression whose "name" matches. An entry without a name
                    // compares as "", so it can match only an empty kname.
                    foreach (var it in expr)
                    {
                        if (Convert.ToString(it.ContainsKey("name") ? it["name"] : "") == kname) { idx = i; break; }
                        i++;
                    }
                    if (idx < 0) { dict["ok"] = false; dict["msg"] = "当前模型没有表情「" + kname + "」，请先上传或切换模型"; }
                    else
                    {
                        Dictionary<string, object> sec = s.ModeSection(s.mode);
                        // The combo list is padded with {0} entries below, so index idx exists
                        // even when fewer combos were saved than there are expressions.
                        var ce = ParseCombos(sec, "l2d_expression");
                        while (ce.Count <= idx) ce.Add(new ushort[] { 0 });
                        // {0} is the cleared value. It stays unless a valid array is parsed, so
                        // "", "[]" and any parse failure all clear the hotkey.
                        var norm = new ushort[] { 0 };
                        if (jv.Length > 2 && jv[0] == '[')
                        {
                            try
                            {
                                var hidList = new List<ushort>();
                                foreach (var o in (System.Collections.IEnumerable)serializer.Deserialize(jv, typeof(List<object>)))
                                {
                                    // Each element is cast to ushort. Zeros and repeated values
                                    // are dropped, so [65,0,65] becomes [65].
                                    ushort h = (ushort)AppConfig.ToInt(o);
                                    if (h > 0 && !hidList.Contains(h)) hidList.Add(h);
                                }
                                // A single-key list is accepted unless that key is 0x10, 0x11 or
                                // 0x12. For example [17] clears the hotkey while [17,65] is stored
                                // as [17,65]; any list of two or more keys is kept.
                                if (hidList.Count > 1 || (hidList.Count == 1 && hidList[0] != 0x10 && hidList[0] != 0x11 && hidList[0] != 0x12)) norm = hidList.ToArray();
                            }
                            catch (Exception) { norm = new ushort[] { 0 }; }
                        }
                        // The whole l2d_expression value is rebuilt as nested lists of int,
                        // copying every other expression's combo unchanged and replacing only slot
                        // idx.
                        List<object> outer = new List<object>();
                        for (int k = 0; k < ce.Count; k++)
                        {
                            ushort[] cur = ce[k];
                            if (k == idx) cur = norm;
                            List<object> sub = new List<object>();
                            foreach (var h in cur) sub.Add((int)h);
                            outer.Add(sub);
                        }
                        sec["l2d_expression"] = outer;
                        // The config is saved before ApplyMode, so the mode reapplies from the
                        // updated section.
                        s.Save(); ApplyMode();
                        // cleared is true only for the exact {0} array, which picks which message
                        // is shown.
                        bool cleared = norm.Length == 1 && norm[0] == 0;
                        dict["ok"] = true; dict["msg"] = cleared ? "已清除「" + kname + "」的热键" : ("「" + kname + "」热键已设为 " + ComboText(norm) + "，按下即可触发");
                        dict["key"] = ComboText(norm);
                    }
                }
                else if (type == "lib_status")
                {
                    dict["ok"] = true;
                    var ex = ModelExprList();
                    // Each expression gets its hotkey text by matching position in comboExpr;
                    // expressions past the end of comboExpr get "".
                    for (int i = 0; i < ex.Count; i++)
                        ex[i]["key"] = i < comboExpr.Count ? ComboText(comboExpr[i]) : "";
                    dict["exprs"] = new List<object>(ex);
                    dict["sounds"] = new List<object>(SoundLibList());
                    dict["vol"] = AppEntry.Cfg.GetNext<int>("dm_sound_volume", 80);
                    // With no skin loaded the model label is ""; otherwise it reads "name · mode".
                    dict["model"] = skin == null ? "" : (skin.name + " · " + AppEntry.Cfg.mode);
                }
                else if (type == "expr_upload")
                {
                    var r = ActionExprUpload();
                    foreach (var kv in r) dict[kv.Key] = kv.Value;
                }
                else if (type.StartsWith("expr_del|", StringComparison.Ordinal))
                {
                    // 9 is the length of "expr_del|"; the rest of the string is passed on as the
                    // argument.
                    var r = ActionExprDel(type.Substring(9));
                    foreach (var kv in r) dict[kv.Key] = kv.Value;
                }
                else if (type.StartsWith("expr_test|", StringComparison.Ordinal))
                {
                    var r = ActionExprTest(type.Substring(10));
                    foreach (var kv in r) dict[kv.Key] = kv.Value;
                }
                else if (type.StartsWith("expr_rename|", StringComparison.Ordinal))
                {
                    string body = type.Substring(12);
                    int bar = body.IndexOf('|');
                    // "old|new" splits at the first '|', so the new name may itself contain '|'.
                    // With no '|', or one at index 0, the whole body is passed as both old and new
                    // name.
                    var r = bar > 0 ? ActionExprRename(body.Substring(0, bar), body.Substring(bar + 1)) : ActionExprRename(body, body);
                    foreach (var kv in r) dict[kv.Key] = kv.Value;
                }
                else if (type == "soundlib_upload")
                {
                    var r = ActionSoundUpload();
                    foreach (var kv in r) dict[kv.Key] = kv.Value;
                }
                else if (type.StartsWith("soundlib_del|", StringComparison.Ordinal))
                {
                    var r = ActionSoundDel(type.Substring(13));
                    foreach (var kv in r) dict[kv.Key] = kv.Value;
                }
                else if (type.StartsWith("soundlib_play|", StringComparison.Ordinal))
                {
                    var r = ActionSoundPlay(type.Substring(14));
                    foreach (var kv in r) dict[kv.Key] = kv.Value;
                }
                else dict["ok"] = false;
            }
            catch (Exception ex) { dict["ok"] = false; dict["msg"] = ex.Message; }
            // The dictionary becomes a JSON object; nested lists and arrays become JSON arrays.
            return serializer.Serialize(dict);
        }

        /// <summary>
        /// "keyboard" and "gamepad" have their own sections; any other mode string, null included,
        /// falls back to the standard section.
        /// </summary>
        private static Dictionary<string, object> KeyBindSection(string mode)
        {
            if (mode == "keyboard") return AppEntry.Cfg.keyboard;
            if (mode == "gamepad") return AppEntry.Cfg.gamepad;
            return AppEntry.Cfg.standard;
        }

        /// <summary>
        /// Only four group names are accepted. Standard mode allows keyboard and hand, and every
        /// other mode allows keyboard, lefthand and righthand.
        /// </summary>
        private static bool KeyBindValidGroup(string mode, string group)
        {
            if (group != "keyboard" && group != "lefthand" && group != "righthand" && group != "hand") return false;
            return mode == "standard" ? (group == "keyboard" || group == "hand") : group != "hand";
        }

        /// <summary>删除目录，被占用时重试</summary>
        private void TryDeleteDir(string dir)
        {
            // The folder is deleted recursively with at most three tries and a 400 ms wait between
            // them. The error from the third failed try is rethrown.
            for (int tries = 0; ; tries++)
            {
                try { Directory.Delete(dir, true); break; }
                catch (Exception) { if (tries >= 2) throw; Thread.Sleep(400); }
            }
        }
    }
}
