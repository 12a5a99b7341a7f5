/*
 * Serves the web front end's key-binding requests through one method, WebKeyBind, which reads an
 * "op" string from an already parsed dictionary and answers with a serialized JSON object holding
 * "ok" and usually "msg". Skin operations (rename_skin, del_skin) and keymap operations (kbtest,
 * kbmap_get, kbmap_set) are handled first and return early. Every other op must then carry a valid
 * "mode" and "group" and is treated as set, del or setimg against that mode's config section or
 * the current skin's image folder. Changes that touch files bump assetVer and call ApplyRuntime so
 * the running window picks them up, and config edits are saved through AppEntry.Cfg.Save before
 * that refresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace JalraRio
{
    public partial class CatWindow : Window
    {
        // ===== Web 前端的按键绑定后端 =====
        // 请求是解析好的字典，响应统一是 JSON 字符串。
        public string WebKeyBind(Dictionary<string, object> root)
        {
            // One serializer is reused by every return path, and res collects the reply fields, so
            // a branch only fills ok and msg before it returns.
            var ser = new JavaScriptSerializer();
            var res = new Dictionary<string, object>();
            try
            {
                // A missing root or op gives an empty op. It matches none of the named branches
                // and falls through to the mode check, where it fails as an unknown mode or ends
                // in the final else with ok false.
                string op = root != null && root.ContainsKey("op") ? Convert.ToString(root["op"]) : "";

            // ---- 皮肤管理 ----
            // 改名：动磁盘上的皮肤文件夹名。config 里的 skin 字段是皮肤名，所以得同步。
            if (op == "rename_skin")
            {
                // from is matched exactly as sent. Only to is trimmed on the next line, so spaces
                // around the new name are dropped before any check.
                string from = root.ContainsKey("from") ? Convert.ToString(root["from"]) : "";
                string to = root.ContainsKey("to") ? Convert.ToString(root["to"]) : "";
                to = to.Trim();
                if (from.Length == 0 || to.Length == 0) { res["ok"] = false; res["msg"] = "皮肤名不能为空"; return ser.Serialize(res); }
                // Rejecting invalid file-name characters and the dot names keeps from a single
                // folder directly under skins. For example "..\x" contains a separator and fails
                // here.
                if (from.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || from == "." || from == "..")
                { res["ok"] = false; res["msg"] = "皮肤名不合法"; return ser.Serialize(res); }
                // An unchanged name counts as success without touching the disk. This check comes
                // after from is validated but before to is.
                if (from == to) { res["ok"] = true; res["msg"] = "名称没变"; return ser.Serialize(res); }
                if (to.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                { res["ok"] = false; res["msg"] = "名称不能包含这些字符：\\ / : * ? \" < > |"; return ser.Serialize(res); }
                if (to == "." || to == "..") { res["ok"] = false; res["msg"] = "皮肤名不合法"; return ser.Serialize(res); }
                // The limit of 60 counts the UTF-16 characters of the trimmed name.
                if (to.Length > 60) { res["ok"] = false; res["msg"] = "名称太长（最多 60 字）"; return ser.Serialize(res); }
                string root0 = Path.Combine(AppEntry.BaseDir, "skins");
                string src = Path.Combine(root0, from);
                string dst = Path.Combine(root0, to);
                if (!Directory.Exists(src)) { res["ok"] = false; res["msg"] = "没找到这个皮肤: " + from; return ser.Serialize(res); }
                // A file with the target name also blocks the move, because Directory.Move fails
                // when any entry already exists at the destination.
                if (Directory.Exists(dst) || File.Exists(dst))
                { res["ok"] = false; res["msg"] = "已经有叫「" + to + "」的皮肤了"; return ser.Serialize(res); }
                try
                {
                    // The folder is moved first, and the config is rewritten only after the move
                    // succeeds. A failed move therefore leaves the configured skin name pointing
                    // at the folder that still exists.
                    Directory.Move(src, dst);
                    bool wasUsed = AppEntry.Cfg.skin == from;
                    if (wasUsed)
                    {
                        AppEntry.Cfg.skin = to;
                        AppEntry.Cfg.Save();
                    }
                    ApplyRuntime(wasUsed);     // 只有正在用的换了名才需要换图片句柄
                    // assetVer is raised after each successful file change in this method, here
                    // even when a skin that is not current was renamed.
                    assetVer++;
                    Log.W("皮肤重命名: " + from + " -> " + to + (wasUsed ? " (当前皮肤)" : ""));
                    res["ok"] = true;
                    res["msg"] = "已改名: " + from + " → " + to + (wasUsed ? "（当前皮肤，已重新加载）" : "");
                }
                catch (Exception e)
                {
                    res["ok"] = false;
                    res["msg"] = "改名失败: " + e.Message;
                }
                return ser.Serialize(res);
            }
            // 删除：禁止删仅剩的最后一个皮肤。删的是当前皮肤就先切走再删。
            if (op == "del_skin")
            {
                // Unlike rename, the name is trimmed before it is validated and looked up.
                string name = root.ContainsKey("name") ? Convert.ToString(root["name"]) : "";
                name = name.Trim();
                if (name.Length == 0) { res["ok"] = false; res["msg"] = "皮肤名不能为空"; return ser.Serialize(res); }
                if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name == "." || name == "..")
                { res["ok"] = false; res["msg"] = "皮肤名不合法"; return ser.Serialize(res); }
                string root0 = Path.Combine(AppEntry.BaseDir, "skins");
                string dir = Path.Combine(root0, name);
                if (!Directory.Exists(dir)) { res["ok"] = false; res["msg"] = "没找到这个皮肤: " + name; return ser.Serialize(res); }
                var all = new List<string>();
                // The remaining skins are every name ListSkins reports except the one being
                // deleted, and if none remain the delete is refused. The first remaining entry
                // becomes the fallback: with skins [a, b, c] and a deleted while current, b
                // becomes current.
                foreach (string s in Skin.ListSkins(root0))
                    if (s != name) all.Add(s);
                if (all.Count == 0) { res["ok"] = false; res["msg"] = "至少要保留一个皮肤，不能删"; return ser.Serialize(res); }
                bool wasUsed = AppEntry.Cfg.skin == name;
                try
                {
                    if (wasUsed)
                    {
                        // 先切走再删，避免还拿着要删目录里的图片
                        AppEntry.Cfg.skin = all[0];
                        AppEntry.Cfg.Save();
                        // LoadSkin runs after the config is saved. If loading or the later delete
                        // throws, the catch can still report which skin is now configured.
                        LoadSkin(AppEntry.Cfg.skin);
                    }
                    // The folder is removed only after the switch. If this throws, the current
                    // skin has already changed, and the message asks the user to remove the folder
                    // by hand.
                    TryDeleteDir(dir);
                    assetVer++;
                    Log.W("皮肤删除: " + name + (wasUsed ? "（原当前皮肤，已切到 " + all[0] + "）" : ""));
                    // skin in the reply is the configured skin after the operation. It differs
                    // from before only when the deleted skin was current.
                    res["ok"] = true; res["skin"] = AppEntry.Cfg.skin;
                    res["msg"] = "已删除「" + name + "」" + (wasUsed ? "，已切换到「" + all[0] + "」" : "");
                }
                catch (Exception e)
                {
                    res["ok"] = false;
                    res["msg"] = "删除失败: " + e.Message + (wasUsed ? "（当前皮肤已切到「" + AppEntry.Cfg.skin + "」，可手动删除 skins 下的文件夹）" : "");
                }
                return ser.Serialize(res);
            }
            if (op == "kbtest")
            {
                // { op:"kbtest", slot:5 } 把某号高亮 60 秒。
                // 这是前端视图状态，不写 config；slot 在 0-22 之外即「取消」。
                // 可选 hand:"L"/"R" 只高亮左手/右手那一格。
                double slot = -1;
                // A slot that cannot be converted becomes -1. Any value outside 0-22, such as
                // 22.5, is stored as -1 (cancel), while in-range non-integers such as 3.5 are kept
                // as they are.
                if (root.ContainsKey("slot"))
                    try { slot = Convert.ToDouble(root["slot"]); } catch { slot = -1; }
                if (slot < 0 || slot > 22) slot = -1;
                string hand = root.ContainsKey("hand") ? Convert.ToString(root["hand"]) : "";
                // A one-hand highlight clears the two-hand one, and a two-hand highlight clears
                // both hand slots. Setting L does not clear R, so left and right can be
                // highlighted at the same time.
                if (hand == "L") { kbTestSlotL = slot; kbTestSlot = -1; }
                else if (hand == "R") { kbTestSlotR = slot; kbTestSlot = -1; }
                else { kbTestSlot = slot; kbTestSlotL = -1; kbTestSlotR = -1; }
                // The deadline is 60 s after now on the pet's clock. It is 0 when nothing is
                // highlighted.
                kbTestUntil = (kbTestSlot >= 0 || kbTestSlotL >= 0 || kbTestSlotR >= 0) ? clock.Elapsed.TotalMilliseconds + 60000 : 0;
                res["ok"] = true;
                return ser.Serialize(res);
            }
            if (op == "kbmap_get")
            {
                // The keymap is reread first. Each of the five maps is then copied into a
                // string-keyed dictionary, because the serializer writes dictionaries as JSON
                // objects with string keys; code 35 becomes "35".
                LoadKeymap();
                var d = new Dictionary<string, object>();
                foreach (var kv in kbMap) d[Convert.ToString(kv.Key)] = kv.Value;
                var dl = new Dictionary<string, object>();
                foreach (var kv in kbMapL) dl[Convert.ToString(kv.Key)] = kv.Value;
                var dr = new Dictionary<string, object>();
                foreach (var kv in kbMapR) dr[Convert.ToString(kv.Key)] = kv.Value;
                var dgl = new Dictionary<string, object>();
                foreach (var kv in kbMapGL) dgl[Convert.ToString(kv.Key)] = kv.Value;
                var dgr = new Dictionary<string, object>();
                foreach (var kv in kbMapGR) dgr[Convert.ToString(kv.Key)] = kv.Value;
                res["ok"] = true; res["map"] = d;
                res["mapL"] = dl; res["mapR"] = dr;
                res["mapGL"] = dgl; res["mapGR"] = dgr;    // 手柄校准：左扳机 / 右扳机
                // slots tells the front end how many slots exist, matching the 0-22 range that
                // kbtest and kbmap_set accept.
                res["slots"] = 23;
                return ser.Serialize(res);
            }
            if (op == "kbmap_set")
            {
                // {op:"kbmap_set", map:{"35":11.04,...}, mapL?:{...}, mapR?:{...}, mapGL?:{...}, mapGR?:{...}}
                object vMap, vMapL, vMapR, vMapGL, vMapGR;
                // A map is used only when its value is a JSON object. A missing key or a value of
                // any other type leaves it null, which means the stored map is kept unchanged.
                var d = root.TryGetValue("map", out vMap) ? vMap as Dictionary<string, object> : null;
                var dl = root.TryGetValue("mapL", out vMapL) ? vMapL as Dictionary<string, object> : null;
                var dr = root.TryGetValue("mapR", out vMapR) ? vMapR as Dictionary<string, object> : null;
                var dgl = root.TryGetValue("mapGL", out vMapGL) ? vMapGL as Dictionary<string, object> : null;
                var dgr = root.TryGetValue("mapGR", out vMapGR) ? vMapGR as Dictionary<string, object> : null;
                if (d == null && dl == null && dr == null && dgl == null && dgr == null)
                { res["ok"] = false; res["msg"] = "缺少映射数据"; return ser.Serialize(res); }
                // A null path from KbMapFile is reported as having no current skin. The check runs
                // before any map is touched.
                string path = KbMapFile();
                if (path == null) { res["ok"] = false; res["msg"] = "当前没有皮肤"; return ser.Serialize(res); }
                try
                {
                    LoadKeymap();                       // 先读出来，合并进去不冲掉没填的那些
                    // saved counts the entries accepted across all five maps sent, not the size of
                    // the stored maps after merging.
                    int saved = 0;
                    if (d != null)
                    {
                        // A sent map replaces the stored one as a whole, so an empty object clears
                        // it. Entries are skipped silently when the value is not numeric, the key
                        // is not an integer from 8 to 255, or the value lies outside 0-22. Kept
                        // values are rounded to two decimals, so "35": 11.044 becomes 11.04.
                        var nd = new Dictionary<ushort, double>();
                        saved = 0;
                        foreach (var kv in d)
                        {
                            double mm; try { mm = Convert.ToDouble(kv.Value); } catch { continue; }
                            int code;
                            if (!int.TryParse(kv.Key, out code) || code < 8 || code > 255) continue;
                            if (mm < 0 || mm > 22) continue;
                            nd[(ushort)code] = Math.Round(mm, 2);
                            saved++;
                        }
                        kbMap = nd;
                    }
                    if (dl != null)
                    {
                        // The left-hand and right-hand maps follow the same rules as the shared
                        // map, including the 8-255 key range.
                        var nl = new Dictionary<ushort, double>();
                        foreach (var kv in dl)
                        {
                            double mm; try { mm = Convert.ToDouble(kv.Value); } catch { continue; }
                            int code;
                            if (!int.TryParse(kv.Key, out code) || code < 8 || code > 255) continue;
                            if (mm < 0 || mm > 22) continue;
                            nl[(ushort)code] = Math.Round(mm, 2);
                            saved++;
                        }
                        kbMapL = nl;
                    }
                    if (dr != null)
                    {
                        var nr = new Dictionary<ushort, double>();
                        foreach (var kv in dr)
                        {
                            double mm; try { mm = Convert.ToDouble(kv.Value); } catch { continue; }
                            int code;
                            if (!int.TryParse(kv.Key, out code) || code < 8 || code > 255) continue;
                            if (mm < 0 || mm > 22) continue;
                            nr[(ushort)code] = Math.Round(mm, 2);
                            saved++;
                        }
                        kbMapR = nr;
                    }
                    // 手柄校准：左/右扳机，码域 0-255。
                    if (dgl != null)
                    {
                        // Only the lower key bound differs from the keyboard maps: codes 0 to 7
                        // are kept here. For example "3": 5 is stored in this map, while the same
                        // entry in mapL would be skipped.
                        var gl = new Dictionary<ushort, double>();
                        foreach (var kv in dgl)
                        {
                            double mm; try { mm = Convert.ToDouble(kv.Value); } catch { continue; }
                            int code;
                            if (!int.TryParse(kv.Key, out code) || code < 0 || code > 255) continue;
                            if (mm < 0 || mm > 22) continue;
                            gl[(ushort)code] = Math.Round(mm, 2);
                            saved++;
                        }
                        kbMapGL = gl;
                    }
                    if (dgr != null)
                    {
                        var gr = new Dictionary<ushort, double>();
                        foreach (var kv in dgr)
                        {
                            double mm; try { mm = Convert.ToDouble(kv.Value); } catch { continue; }
                            int code;
                            if (!int.TryParse(kv.Key, out code) || code < 0 || code > 255) continue;
                            if (mm < 0 || mm > 22) continue;
                            gr[(ushort)code] = Math.Round(mm, 2);
                            saved++;
                        }
                        kbMapGR = gr;
                    }
                    // All five maps are written out, changed or not. The file then holds the state
                    // LoadKeymap read, with each sent map swapped in.
                    var outD = new Dictionary<string, object>();
                    var outDL = new Dictionary<string, object>();
                    var outDR = new Dictionary<string, object>();
                    var outDGL = new Dictionary<string, object>();
                    var outDGR = new Dictionary<string, object>();
                    foreach (var kv in kbMap) outD[Convert.ToString(kv.Key)] = kv.Value;
                    foreach (var kv in kbMapL) outDL[Convert.ToString(kv.Key)] = kv.Value;
                    foreach (var kv in kbMapR) outDR[Convert.ToString(kv.Key)] = kv.Value;
                    foreach (var kv in kbMapGL) outDGL[Convert.ToString(kv.Key)] = kv.Value;
                    foreach (var kv in kbMapGR) outDGR[Convert.ToString(kv.Key)] = kv.Value;
                    // The file's folder is created first in case the skin lacks it.
                    // File.WriteAllText overwrites any previous keymap file.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                    {
                        { "map", outD }, { "mapL", outDL }, { "mapR", outDR }, { "mapGL", outDGL }, { "mapGR", outDGR }
                    }));
                    // Reloading after the write makes the in-memory maps come from the file just
                    // saved.
                    LoadKeymap();
                    res["ok"] = true;
                    res["msg"] = "校准已保存（" + saved + " 个按键）";
                }
                catch (Exception e) { res["ok"] = false; res["msg"] = "保存失败: " + e.Message; }
                return ser.Serialize(res);
            }

            // ---- 图片设置 ----
            // setimg 改的是当前皮肤目录里的文件，不是 config 变量，读写走这里。
            string mode = root != null && root.ContainsKey("mode") ? Convert.ToString(root["mode"]) : "";
            // From here on each request concerns one mode and one group. mode must be one of four
            // names, and group is checked against that mode below.
            string group = root != null && root.ContainsKey("group") ? Convert.ToString(root["group"]) : "";
            if (mode != "standard" && mode != "keyboard" && mode != "gamepad" && mode != "tablet")
            { res["ok"] = false; res["msg"] = "未知模式"; return ser.Serialize(res); }
            // 数位板模式没有按键，只能换底图、角色图和三张数位板图；组名转成 standard/ 下的键名。
            string gpKey = null;
            // gpKey is set only for single-image groups that can be swapped. The three tablet
            // groups map to keys under standard/, and the gamepad stick and arm groups map to keys
            // under gamepad/, so "left_stick" in gamepad mode gives "gamepad/left_stick".
            if (mode == "tablet") { if (group == "tablet" || group == "tablet_left" || group == "tablet_right") gpKey = "standard/" + group; }
            else if (mode == "gamepad") { if (group == "left_stick" || group == "right_stick" || group == "left_stick_down" || group == "right_stick_down" || group == "arm_L" || group == "arm_R") gpKey = "gamepad/" + group; }
            bool isGp = gpKey != null;
            // Tablet mode permits only setimg, and only for bg, cat or one of the three tablet
            // images. set, del and any other group are refused here.
            if (mode == "tablet" && !(op == "setimg" && (group == "bg" || group == "cat" || isGp)))
            { res["ok"] = false; res["msg"] = "数位板模式没有按键，只能换图"; return ser.Serialize(res); }
            // expr marks a request for a face image, which exists only for the three non-tablet
            // modes and only through setimg.
            bool expr = op == "setimg" && group == "face" && mode != "tablet";
            // standardExtra covers every single-image setimg target. These bypass
            // KeyBindValidGroup, so only plain key groups have to pass it.
            bool standardExtra = op == "setimg" && (group == "bg" || group == "cat" || isGp || expr);
            if (!standardExtra && !KeyBindValidGroup(mode, group))
            { res["ok"] = false; res["msg"] = "该模式没有这个键位组"; return ser.Serialize(res); }
            int exprIdx = -1;
            if (expr)
            {
                // The face index must be 0 to 3, giving four face images per mode. The label shown
                // to the user is the index plus one.
                exprIdx = root != null && root.ContainsKey("index") ? AppConfig.ToInt(root["index"]) : -1;
                if (exprIdx < 0 || exprIdx > 3) { res["ok"] = false; res["msg"] = "表情序号无效"; return ser.Serialize(res); }
            }

            // sec is the section for this mode that the set and del branches edit before c2 is
            // saved.
            var sec = KeyBindSection(mode);
            AppConfig c2 = AppEntry.Cfg;
            if (op == "set")
            {
                object v;
                System.Collections.IEnumerable src = null;
                // keys must be enumerable, as a deserialized JSON array is. Each element is
                // converted with AppConfig.ToInt before the count is checked.
                if (root != null && root.TryGetValue("keys", out v)) src = v as System.Collections.IEnumerable;
                if (src == null) { res["ok"] = false; res["msg"] = "缺少按键列表"; return ser.Serialize(res); }
                var list = new List<object>();
                foreach (var item in src) list.Add(AppConfig.ToInt(item));
                // Between 1 and 64 keys are accepted.
                if (list.Count == 0 || list.Count > 64) { res["ok"] = false; res["msg"] = "按键数量无效"; return ser.Serialize(res); }
                // 手柄按键码 0-13，键盘虚拟键码 8-255
                int lo = mode == "gamepad" ? 0 : 8, hi = mode == "gamepad" ? 13 : 255;
                // Each code is range-checked and compared with every later code, a quadratic scan
                // that stays small at 64 keys. The first duplicate found is named in the message,
                // using GpNames for gamepad codes and VkName otherwise.
                for (int i = 0; i < list.Count; i++)
                {
                    int code = AppConfig.ToInt(list[i]);
                    if (code < lo || code > hi) { res["ok"] = false; res["msg"] = "按键代码无效: " + code; return ser.Serialize(res); }
                    for (int j = i + 1; j < list.Count; j++)
                        if (code == AppConfig.ToInt(list[j]))
                        { res["ok"] = false; res["msg"] = "按键重复: " + (mode == "gamepad" ? GpNames[code] : VkName(code)); return ser.Serialize(res); }
                }
                sec[group] = list;
                // 标准模式下 hand 与 keyboard 两组按键保持一致，改一组同步另一组。
                if (mode == "standard")
                    sec[group == "hand" ? "keyboard" : "hand"] = new List<object>(list);
                // The config is saved before ApplyRuntime(false), so the runtime reads the new key
                // list. No image file is touched here, unlike the branches that pass true.
                c2.Save();
                ApplyRuntime(false);
                res["ok"] = true;
            }
            else if (op == "del")
            {
                // idx is a position in the group's current key list, not a key code. With keys
                // [65, 66, 67] and index 1, the list becomes [65, 67].
                int idx = root != null && root.ContainsKey("index") ? AppConfig.ToInt(root["index"]) : -1;
                int[] cur = c2.GetIntArray(sec, group, new int[0]);
                if (idx < 0 || idx >= cur.Length) { res["ok"] = false; res["msg"] = "序号无效"; return ser.Serialize(res); }
                var list = new List<object>();
                for (int j = 0; j < cur.Length; j++) if (j != idx) list.Add(cur[j]);
                sec[group] = list;
                if (mode == "standard")
                    sec[group == "hand" ? "keyboard" : "hand"] = new List<object>(list);
                // 删掉中间一位后面的图要往前挪，否则剩下的绑定全部错位对不上图了
                if (skin != null)
                {
                    // ShiftGroupImages gets the removed position and the old length. In standard
                    // mode the mirrored group gets the same shift, because its list was cut the
                    // same way.
                    ShiftGroupImages(skin.imgDir, mode + "/" + group, idx, cur.Length);
                    if (mode == "standard") ShiftGroupImages(skin.imgDir, mode + "/" + (group == "hand" ? "keyboard" : "hand"), idx, cur.Length);
                }
                // The config is saved after the images are shifted. assetVer and
                // ApplyRuntime(true) follow, since files under the skin may have moved.
                c2.Save();
                assetVer++;
                ApplyRuntime(true);
                res["ok"] = true;
            }
            else if (op == "setimg")
            {
                // Every image write goes into the current skin's imgDir, so a missing skin stops
                // the request before the file picker opens.
                if (skin == null) { res["ok"] = false; res["msg"] = "当前没有皮肤"; return ser.Serialize(res); }
                IntPtr owner = this == null ? IntPtr.Zero : new WindowInteropHelper(this).Handle;
                if (standardExtra)
                {
                    // 底图/角色图、表情、可换部位是单张：同键名换图，皮肤加载时找的就是这个名字
                    bool patch = isGp;
                    // gKey is the image key inside the skin. A swappable part uses gpKey and a
                    // face uses mode/face/index. Tablet bg and cat use standard/tabletbg and
                    // standard/cat, standard bg uses standard/mousebg, and other modes use mode/bg
                    // and mode/cat, so keyboard with bg gives keyboard/bg.
                    string gKey = patch ? gpKey : (expr ? mode + "/face/" + AppConfig.ToInt(root["index"]) : (mode == "tablet" ? (group == "bg" ? "standard/tabletbg" : "standard/cat") : (group == "bg" ? (mode == "standard" ? "standard/mousebg" : mode + "/bg") : mode + "/cat")));
                    // gName serves only as the label in the dialog title and reply message. A face
                    // at index 2 is labelled with number 3.
                    string gName = patch ? (group == "tablet" ? "数位板" : group == "tablet_left" ? "左数位板" : group == "tablet_right" ? "右数位板" : group == "left_stick" ? "左摇杆" : group == "right_stick" ? "右摇杆" : group == "left_stick_down" ? "左摇杆按下" : group == "right_stick_down" ? "右摇杆按下" : group == "arm_L" ? "左手臂" : "右手臂") :
                                expr ? "表情 " + (AppConfig.ToInt(root["index"]) + 1) : (group == "bg" ? "底图" : "角色图");
                    string pickedE = FolderPicker.PickFile(owner, "选择" + gName + "（PNG 图片）");
                    // Closing the picker returns null, and the reply carries cancel true with no
                    // msg. It returns here, before the generic fallback message could be added.
                    if (pickedE == null) { res["ok"] = false; res["cancel"] = true; return ser.Serialize(res); }
                    // A null frame means the picked file could not be decoded as an image.
                    var srcFrameE = LoadBitmapFrame(pickedE);
                    if (srcFrameE == null) { res["ok"] = false; res["msg"] = "不是有效的图片文件"; return ser.Serialize(res); }
                    string destE = SkinAbsPath(skin.imgDir, gKey);
                    // 宽高比变了只提示，不拦
                    string werrE = "";
                    // The aspect ratio is compared only for bg, cat and faces that already have a
                    // file, with a tolerance of 0.01. 1920×1080 against 1280×720 (both 1.778)
                    // passes, while 1000×1000 against 1920×1080 adds the warning but still saves.
                    if (!patch)
                    {
                        var cur = File.Exists(destE) ? LoadBitmapFrame(destE) : null;
                        if (cur != null && Math.Abs((double)srcFrameE.PixelWidth / srcFrameE.PixelHeight - (double)cur.PixelWidth / cur.PixelHeight) > 0.01)
                            werrE = "（宽高比变化，与按键图比例不一致会错位）";
                    }
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destE));
                        // A PNG is copied byte for byte over the old file. Any other format is
                        // drawn at its pixel size into a 96 DPI Pbgra32 bitmap and encoded as PNG,
                        // so the file stored under the key holds PNG data either way.
                        if (string.Equals(Path.GetExtension(pickedE), ".png", StringComparison.OrdinalIgnoreCase))
                            File.Copy(pickedE, destE, true);
                        else
                        {
                            var vis = new DrawingVisual();
                            using (var ctx = vis.RenderOpen()) ctx.DrawImage(srcFrameE, new Rect(0, 0, srcFrameE.PixelWidth, srcFrameE.PixelHeight));
                            var rtb = new RenderTargetBitmap(srcFrameE.PixelWidth, srcFrameE.PixelHeight, 96, 96, PixelFormats.Pbgra32);
                            rtb.Render(vis);
                            rtb.Freeze();
                            var pe = new PngBitmapEncoder();
                            pe.Frames.Add(BitmapFrame.Create(rtb));
                            using (var fs = File.Create(destE)) pe.Save(fs);
                        }
                        assetVer++;
                        ApplyRuntime(true);
                        res["ok"] = true; res["msg"] = gName + "已更新" + werrE;
                    }
                    catch (Exception e) { res["ok"] = false; res["msg"] = "写入失败: " + e.Message; }
                    return ser.Serialize(res);
                }
                // For key images idx is the slot position in the group list, and that slot's key
                // name labels the dialog.
                int idx = root != null && root.ContainsKey("index") ? AppConfig.ToInt(root["index"]) : -1;
                int[] cur2 = c2.GetIntArray(sec, group, new int[0]);
                if (idx < 0 || idx >= cur2.Length) { res["ok"] = false; res["msg"] = "序号无效"; return ser.Serialize(res); }
                string btn = mode == "gamepad" ? GpNames[cur2[idx]] : VkName(cur2[idx]);
                string picked = FolderPicker.PickFile(owner, "选择 " + btn + " 的图片（PNG 整画布）");
                if (picked == null) { res["ok"] = false; res["cancel"] = true; return ser.Serialize(res); }
                var srcFrame = LoadBitmapFrame(picked);
                if (srcFrame == null) { res["ok"] = false; res["msg"] = "不是有效的图片文件"; return ser.Serialize(res); }
                // key names one image per slot; for example standard/hand/2 is the third key of
                // the hand group.
                string key = mode + "/" + group + "/" + idx;
                string dest = SkinAbsPath(skin.imgDir, key);
                if (!File.Exists(dest))
                {
                    // 这一格还没有图：拿同组已有的图当参照画布，尺寸不符就拒绝；同组一张都没有就直接存下
                    int rw = 0, rh = 0;
                    // The reference canvas comes from the first PNG in the slot folder that
                    // decodes. The file order is whatever Directory.GetFiles returns, with no
                    // sorting here.
                    string gdir = Path.GetDirectoryName(dest);
                    if (Directory.Exists(gdir))
                        foreach (string f2 in Directory.GetFiles(gdir, "*.png"))
                        { var bf = LoadBitmapFrame(f2); if (bf != null) { rw = bf.PixelWidth; rh = bf.PixelHeight; break; } }
                    if (rw > 0)
                    {
                        // A size mismatch with that canvas rejects the pick, for example a 500×400
                        // image in a group of 1000×800 canvases.
                        if (srcFrame.PixelWidth != rw || srcFrame.PixelHeight != rh)
                        { res["ok"] = false; res["msg"] = "画布尺寸不符：这组图片是 " + rw + "×" + rh + " 整画布，选的是 " + srcFrame.PixelWidth + "×" + srcFrame.PixelHeight; return ser.Serialize(res); }
                    }
                    // With no reference, only a .png file is accepted and it is copied unchanged.
                    // This first image then sets the canvas size that later picks are checked
                    // against.
                    if (rw == 0)
                    {
                        if (!string.Equals(Path.GetExtension(picked), ".png", StringComparison.OrdinalIgnoreCase))
                        { res["ok"] = false; res["msg"] = "请选择 PNG 图片"; return ser.Serialize(res); }
                        Directory.CreateDirectory(gdir);
                        File.Copy(picked, dest, true);
                        assetVer++;
                        ApplyRuntime(true);
                        res["ok"] = true; res["msg"] = "图片已保存";
                        return ser.Serialize(res);
                    }
                }
                // Slots that already have an image, and new slots that matched the reference size,
                // go through ReplaceOverlayAsset. A false return is reported as an incompatible
                // canvas.
                if (!ReplaceOverlayAsset(picked, skin.imgDir, key))
                { res["ok"] = false; res["msg"] = "图片处理失败（画布尺寸不兼容）"; return ser.Serialize(res); }
                assetVer++;
                ApplyRuntime(true);
                res["ok"] = true; res["msg"] = "图片已更新";
            }
            else
            {
                // Any other op that passed the mode and group checks ends here with ok false.
                res["ok"] = false;
            }
            // A branch that fails without its own message, which here is only the else above, gets
            // the generic unknown-operation text.
            if (!(bool)res["ok"] && !res.ContainsKey("msg")) res["msg"] = "未知操作";
            }
            catch (Exception e)
            {
                // Any exception escaping the branches, including from the config, skin or file
                // helpers, becomes ok false with the exception text.
                res["ok"] = false;
                res["msg"] = e.Message;
            }
            // Successful set, del and key-image setimg replies, and the fallback, all leave
            // through this single return.
            return ser.Serialize(res);
        }
    }
}
