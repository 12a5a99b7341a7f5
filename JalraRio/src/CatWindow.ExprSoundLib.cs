/*
 * Back-end for the settings window's expression list, sound library and key-combo text, plus the
 * per-frame input and idle-effect loop. The expression actions read model3.json with
 * JavaScriptSerializer, edit its FileReferences.Expressions array, and write it back. Before the
 * first such write they keep a ".origbak" copy. A side file records which expression names were
 * uploaded. Each action then increments assetVer and calls ReloadCurrentModel. The action methods
 * report back through a dictionary holding "ok" and usually "msg", with "cancel" or "name" added
 * in some cases. OnTick chooses local or remote input and passes it to the effects, sound
 * detection, renderer and Live2D in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Interop;

namespace JalraRio
{
    public partial class CatWindow : Window
    {
        // --------- 设置窗口配置 UI 后台的方法：Live2D 表情管理 ---------

        /// <summary>当前模型可用的表情（读 model3.json 的 FileReferences.Expressions）：name=表情名，file=表情文件，up=是不是后来上传的</summary>
        List<Dictionary<string, object>> ModelExprList()
        {
            var rs = new List<Dictionary<string, object>>();
            string jp = ModelJsonPath();
            // With no model path, or no file on disk, the result is an empty list and not null, so
            // callers can loop over it without a check.
            if (jp == null || !File.Exists(jp)) return rs;
            try
            {
                // The uploaded-name set is read before parsing so that each entry's "up" flag can
                // be filled in as the entry is built.
                var ups = UploadedExprNames(Path.GetDirectoryName(jp));
                var ser = new JavaScriptSerializer();
                var root = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(jp, Encoding.UTF8));
                object fr, exps;
                // A string is itself IEnumerable, so it is excluded on purpose. Without that, a
                // malformed "Expressions": "x" would be walked one character at a time.
                if (root != null && root.TryGetValue("FileReferences", out fr) && fr is Dictionary<string, object>
                    && ((Dictionary<string, object>)fr).TryGetValue("Expressions", out exps) && exps != null
                    && !(exps is string) && exps is IEnumerable)
                {
                    foreach (object o in (IEnumerable)exps)
                    {
                        var e = o as Dictionary<string, object>;
                        if (e == null) continue;
                        string name = e.ContainsKey("Name") ? Convert.ToString(e["Name"]) : "";
                        string file = e.ContainsKey("File") ? Convert.ToString(e["File"]) : "";
                        // Entries without a Name or a File are dropped, so every item returned has
                        // two non-empty strings that callers can compare directly.
                        if (name.Length == 0 || file.Length == 0) continue;
                        var t = new Dictionary<string, object>();
                        t["name"] = name; t["file"] = file; t["up"] = ups.Contains(name);
                        rs.Add(t);
                    }
                }
            }
            catch (Exception ex) { Log.W("表情列表读取失败: " + ex.Message); }
            // If parsing fails partway, the exception is only logged and the entries gathered
            // before the failure are still returned.
            return rs;
        }

        static string ComboText(ushort[] c)
        {
            // A null or empty combo gives "", so an unset hotkey shows as blank text.
            if (c == null || c.Length == 0) return "";
            var s = new StringBuilder();
            // Modifiers are always printed first, in the fixed order Ctrl, Alt, Shift, wherever
            // they sit in the array. For example {0x41, 0x11} gives "Ctrl+A".
            if (Array.IndexOf(c, (ushort)0x11) >= 0) s.Append("Ctrl+");
            if (Array.IndexOf(c, (ushort)0x12) >= 0) s.Append("Alt+");
            if (Array.IndexOf(c, (ushort)0x10) >= 0) s.Append("Shift+");
            int k = 0;
            foreach (ushort v in c)
            {
                if (v == 0x10 || v == 0x11 || v == 0x12) continue;
                // '+' is added only between non-modifier keys, because each modifier prefix
                // already ends with '+'. For example {0x41, 0x42} gives "A+B".
                if (k++ > 0) s.Append('+');
                s.Append(KeyName(v));
            }
            // An array holding only modifiers drops the trailing '+', giving "Ctrl+Shift".
            return k == 0 ? s.ToString().TrimEnd('+') : s.ToString();
        }

        static string KeyName(ushort k)
        {
            // For codes 48–57 and 65–90 the name is the code's own character, so 65 returns "A"
            // and 50 returns "2".
            if (k >= 48 && k <= 57) { char c = (char)k; return c.ToString(); }
            if (k >= 65 && k <= 90) return ((char)k).ToString();
            // This is an offset from 111, so 112 gives "F1" and 123 gives "F12".
            if (k >= 112 && k <= 123) return "F" + (k - 111);
            // This is an offset from 96, so 99 gives the prefix followed by "3".
            if (k >= 96 && k <= 105) return "数" + (k - 96);
            if (k == 0xBA) return ";"; if (k == 0xBB) return "="; if (k == 0xBC) return ",";
            if (k == 0xBD) return "-"; if (k == 0xBE) return "."; if (k == 0xBF) return "/";
            if (k == 0xC0) return "`"; if (k == 0xDB) return "["; if (k == 0xDC) return "\\";
            if (k == 0xDD) return "]"; if (k == 0xDE) return "'"; if (k == 0x20) return "空格";
            if (k == 0x09) return "Tab"; if (k == 0x0D) return "Enter";
            // Any other code falls back to a prefix plus the decimal number, so every input gets
            // some text.
            return "键" + k;
        }

        // --------- 设置窗口配置 UI 后台：上传 / 删除 表情 ---------

        /// <summary>选 .exp3.json 文件上传：复制进模型的 expressions 文件夹 → 在 model3.json 里登记 → 热加载；之后才能在机制里配它</summary>
        Dictionary<string, object> ActionExprUpload()
        {
            var rr = new Dictionary<string, object>(); rr["ok"] = false;
            string jp = ModelJsonPath();
            if (jp == null) { rr["msg"] = "当前模式没有 Live2D 模型，无法上传表情"; return rr; }
            string dir = Path.GetDirectoryName(jp);
            // The picker is given this window's handle as its owner.
            IntPtr owner = new WindowInteropHelper(this).Handle;
            string src = FolderPicker.PickFile(owner, "选择 Live2D 表情文件（.exp3.json）", "上传此表情", "Live2D 表情文件", "*.exp3.json");
            // A null path means the picker was dismissed. The "cancel" key lets the UI tell this
            // apart from a real failure.
            if (src == null) { rr["cancel"] = true; rr["msg"] = "已取消"; return rr; }
            string txt;
            try { txt = File.ReadAllText(src, Encoding.UTF8); }
            catch (Exception e) { rr["msg"] = "读取文件失败: " + e.Message; return rr; }
            var ser = new JavaScriptSerializer();
            Dictionary<string, object> chk = null;
            // Parse errors are swallowed on purpose. chk then stays null and the check below
            // rejects the file with one combined message.
            try { chk = ser.Deserialize<Dictionary<string, object>>(txt); } catch (Exception) { }
            object par;
            // Only a non-string enumerable "Parameters" is accepted as the mark of an expression
            // file. The model itself is not checked.
            if (chk == null || !chk.TryGetValue("Parameters", out par) || par == null || par is string || !(par is IEnumerable))
            { rr["msg"] = "不是有效的 Live2D 表情文件（.exp3.json 需包含 Parameters 参数表；请让设计师用 Live2D Cubism 按当前模型导出）"; return rr; }
            string name = SanitizeAssetName(Path.GetFileNameWithoutExtension(src));
            // GetFileNameWithoutExtension removes only ".json". For "smile.exp3.json" this gives
            // "smile.exp3", and this line cuts it down to "smile".
            if (name.EndsWith(".exp3", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 5);
            name = name.Trim();
            if (name.Length == 0) { rr["msg"] = "文件名不能当表情名用，请改个名字再上传"; return rr; }
            // Names must be unique in the model's expression list. A duplicate is refused instead
            // of replaced, so the user has to delete it first. So is a name whose file another
            // entry (shipped, or renamed since) already uses, so that file is never overwritten.
            foreach (var ex in ModelExprList())
            {
                if (Convert.ToString(ex["name"]) == name) { rr["msg"] = "已有同名表情「" + name + "」，想替换请先在列表里删掉它"; return rr; }
                // Slashes are normalised and the comparison ignores case, so an entry
                // "Expressions\\Smile.exp3.json" still counts as a clash with "smile".
                if (string.Equals(Convert.ToString(ex["file"]).Replace('\\', '/'), "expressions/" + name + ".exp3.json", StringComparison.OrdinalIgnoreCase))
                { rr["msg"] = "表情「" + ex["name"] + "」已在用文件 " + name + ".exp3.json，请把要上传的文件改个名字"; return rr; }
            }
            try
            {
                string bak = jp + ".origbak";
                // The backup is only created when none exists, so it always keeps the model3.json
                // from before the first edit, even after many later actions.
                if (!File.Exists(bak)) File.Copy(jp, bak);
                string expDir = Path.Combine(dir, "expressions");
                Directory.CreateDirectory(expDir);
                // The copy overwrites any unregistered file already at this path. A registered one
                // was already refused above.
                File.Copy(src, Path.Combine(expDir, name + ".exp3.json"), true);
                // model3.json is read again here instead of reusing ModelExprList, so that every
                // other key in the file is kept when it is written back.
                var root = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(jp, Encoding.UTF8));
                if (root == null) { rr["msg"] = "model3.json 解析失败"; return rr; }
                Dictionary<string, object> fr;
                object o;
                if (root.TryGetValue("FileReferences", out o) && o is Dictionary<string, object>) fr = (Dictionary<string, object>)o;
                else { fr = new Dictionary<string, object>(); root["FileReferences"] = fr; }
                ArrayList exps;
                object eo;
                if (fr.TryGetValue("Expressions", out eo) && eo is ArrayList) exps = (ArrayList)eo;
                else { exps = new ArrayList(); fr["Expressions"] = exps; }
                var item = new Dictionary<string, object>();
                item["Name"] = name; item["File"] = "expressions/" + name + ".exp3.json";
                exps.Add(item);
                // new UTF8Encoding(false) writes the JSON without a byte-order mark.
                File.WriteAllText(jp, ser.Serialize(root), new UTF8Encoding(false));
                // Adding the name to the uploaded list makes ActionExprDel delete this file later
                // instead of moving it aside.
                File.AppendAllText(UploadedExprFile(dir), name + "\r\n", Encoding.UTF8);
                assetVer++;
                ReloadCurrentModel();
                rr["ok"] = true; rr["name"] = name;
                rr["msg"] = "表情「" + name + "」已上传并生效，到触发规则里选「Live2D表情 → " + name + "」，或点列表 ▶ 试看";
            }
            catch (Exception e) { rr["msg"] = "写入失败: " + e.Message; return rr; }
            return rr;
        }

        /// <summary>删除一个表情：从 model3.json 摘掉登记（模型自带的表情会先备份）</summary>
        Dictionary<string, object> ActionExprDel(string name)
        {
            var rr = new Dictionary<string, object>(); rr["ok"] = false;
            string jp = ModelJsonPath();
            if (jp == null) { rr["msg"] = "当前模式没有 Live2D 模型"; return rr; }
            string dir = Path.GetDirectoryName(jp);
            // Whether the name was uploaded is decided before any edit. That choice controls
            // whether the file is deleted or moved into _removed below.
            bool up = UploadedExprNames(dir).Contains(name);
            string ef = null;
            try
            {
                string bak = jp + ".origbak";
                if (!File.Exists(bak)) File.Copy(jp, bak);
                var ser = new JavaScriptSerializer();
                var root = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(jp, Encoding.UTF8));
                object fr, eo;
                if (root != null && root.TryGetValue("FileReferences", out fr) && fr is Dictionary<string, object>
                    && ((Dictionary<string, object>)fr).TryGetValue("Expressions", out eo) && eo is ArrayList)
                {
                    var exps = (ArrayList)eo;
                    // The loop walks backwards so RemoveAt does not skip entries. Every entry with
                    // this name is removed, not just the first; its File is the file handled below.
                    for (int i = exps.Count - 1; i >= 0; i--)
                    {
                        var e = exps[i] as Dictionary<string, object>;
                        if (e != null && Convert.ToString(e.ContainsKey("Name") ? e["Name"] : "") == name)
                        { if (e.ContainsKey("File")) ef = Path.Combine(dir, Convert.ToString(e["File"])); exps.RemoveAt(i); }
                    }
                    // The file is rewritten whether or not an entry matched.
                    File.WriteAllText(jp, ser.Serialize(root), new UTF8Encoding(false));
                }
                // When several entries share the name, ef ends up as the File of the entry nearest
                // the start, because the loop runs backwards.
                if (ef != null && File.Exists(ef))
                {
                    // Uploaded files are deleted, and a failure here is ignored, so the registry
                    // change still counts as success.
                    if (up) { try { File.Delete(ef); } catch (Exception) { } }
                    else
                    {
                        try
                        {
                            // Files that came with the model are moved into expressions/_removed
                            // instead of being deleted. Any older file of the same name there is
                            // replaced.
                            string rd = Path.Combine(dir, "expressions", "_removed");
                            Directory.CreateDirectory(rd);
                            string dst = Path.Combine(rd, Path.GetFileName(ef));
                            if (File.Exists(dst)) File.Delete(dst);
                            File.Move(ef, dst);
                        }
                        catch (Exception) { }
                    }
                }
                if (up)
                {
                    // The uploaded set is read again and the whole file is rewritten without the
                    // name. This keeps uploaded status tied only to names still present.
                    var set = UploadedExprNames(dir);
                    set.Remove(name);
                    File.WriteAllLines(UploadedExprFile(dir), new List<string>(set), Encoding.UTF8);
                }
                assetVer++;
                ReloadCurrentModel();
                rr["ok"] = true; rr["msg"] = "表情「" + name + "」已删除";
            }
            catch (Exception e) { rr["msg"] = "删除失败: " + e.Message; }
            return rr;
        }

        /// <summary>试看：让桌宠临时切到这个表情（再按就切回默认）；跟触发规则里选它走的是同一条路</summary>
        Dictionary<string, object> ActionExprTest(string name)
        {
            var rr = new Dictionary<string, object>(); rr["ok"] = false;
            bool found = false;
            // The name must be in the current model's list. This stops the command from being sent
            // for an expression the loaded model lacks.
            foreach (var ex in ModelExprList()) { if (Convert.ToString(ex["name"]) == name) { found = true; break; } }
            if (!found) { rr["msg"] = "当前模型没有表情「" + name + "」"; return rr; }
            l2d.CmdStr("exprN", name);
            // The same command name and argument go to l2d and to RecordCmdStr, in that order.
            RecordCmdStr("exprN", name);
            rr["ok"] = true;
            rr["msg"] = "已把表情「" + name + "」应用到桌宠上（再按一次热键或 Ctrl + ` 可切回默认）";
            return rr;
        }

        /// <summary>把表情改个名字（显示名；文件名不变）：改 model3.json 里的登记、改上传列表，在用的话同步</summary>
        Dictionary<string, object> ActionExprRename(string oldName, string newName)
        {
            var rr = new Dictionary<string, object>(); rr["ok"] = false;
            // Both names are trimmed and null is treated as empty, so " a " and "a" count as the
            // same name.
            oldName = (oldName ?? "").Trim();
            newName = (newName ?? "").Trim();
            if (oldName.Length == 0 || newName.Length == 0) { rr["msg"] = "名字不能为空"; return rr; }
            // An unchanged name returns ok without touching any file or reloading.
            if (newName == oldName) { rr["ok"] = true; rr["msg"] = "名字没变"; return rr; }
            if (newName.IndexOf('|') >= 0) { rr["msg"] = "名字里不能有 | 符号"; return rr; }
            string jp = ModelJsonPath();
            if (jp == null) { rr["msg"] = "当前模式没有 Live2D 模型"; return rr; }
            try
            {
                // Rename is refused when newName is already registered, so names in the list stay
                // unique.
                foreach (var ex in ModelExprList())
                {
                    if (Convert.ToString(ex["name"]) == newName) { rr["msg"] = "已有同名表情「" + newName + "」"; return rr; }
                }
                var ser = new JavaScriptSerializer();
                var root = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(jp, Encoding.UTF8));
                if (root == null) { rr["msg"] = "model3.json 解析失败"; return rr; }
                object fr, eo;
                if (!root.TryGetValue("FileReferences", out fr) || !(fr is Dictionary<string, object>)
                    || !((Dictionary<string, object>)fr).TryGetValue("Expressions", out eo) || !(eo is ArrayList))
                { rr["msg"] = "模型里没有表情列表"; return rr; }
                var exps = (ArrayList)eo;
                bool hit = false;
                // Every entry named oldName is renamed, and each one's File is left as it is.
                for (int i = 0; i < exps.Count; i++)
                {
                    var e = exps[i] as Dictionary<string, object>;
                    if (e != null && Convert.ToString(e.ContainsKey("Name") ? e["Name"] : "") == oldName)
                    { e["Name"] = newName; hit = true; }
                }
                if (!hit) { rr["msg"] = "模型里找不到表情「" + oldName + "」，刷新列表后重试"; return rr; }
                // The backup is made only after a match is confirmed, just before the first write
                // of model3.json.
                string bak = jp + ".origbak";
                if (!File.Exists(bak)) File.Copy(jp, bak);
                File.WriteAllText(jp, ser.Serialize(root), new UTF8Encoding(false));
                string dir = Path.GetDirectoryName(jp);
                string uf = UploadedExprFile(dir);
                if (File.Exists(uf))
                {
                    var lines = File.ReadAllLines(uf, Encoding.UTF8);
                    // Uploaded-list lines are compared after trimming. Renaming them keeps the
                    // entry marked as uploaded under its new name.
                    for (int i = 0; i < lines.Length; i++) if (lines[i].Trim() == oldName) lines[i] = newName;
                    File.WriteAllLines(uf, lines, Encoding.UTF8);
                }
                // If the renamed expression is the active one, curExpr follows the new name so
                // that the reload below still finds it.
                if (curExpr == oldName) curExpr = newName;
                assetVer++;
                ReloadCurrentModel();
                rr["ok"] = true;
                rr["msg"] = "表情「" + oldName + "」已改名为「" + newName + "」";
            }
            catch (Exception e) { rr["msg"] = "改名失败: " + e.Message; }
            return rr;
        }

        // --------- 设置窗口配置 UI 后台：音效管理 ---------

        static string SoundLibDir() { return Path.Combine(AppEntry.BaseDir, "sounds", "library"); }

        static string SoundLibFile(string name)
        {
            // A null or empty name, or one with any of these characters, returns null, the same
            // result as not found.
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|', '\0' }) >= 0) return null;
            string dir = SoundLibDir();
            // Extensions are tried in this order and the first existing file wins. If "ding.wav"
            // and "ding.mp3" both existed, the wav would be returned.
            foreach (string ext in new[] { ".wav", ".mp3", ".flac", ".ogg" })
            {
                string f = Path.Combine(dir, name + ext);
                if (File.Exists(f)) return f;
            }
            return null;
        }

        static List<Dictionary<string, object>> SoundLibList()
        {
            var rs = new List<Dictionary<string, object>>();
            try
            {
                string dir = SoundLibDir();
                if (Directory.Exists(dir))
                {
                    var names = new List<string>();
                    foreach (string fp in Directory.GetFiles(dir))
                    {
                        string ext = Path.GetExtension(fp).ToLowerInvariant();
                        if (ext != ".wav" && ext != ".mp3" && ext != ".flac" && ext != ".ogg") continue;
                        string n = Path.GetFileNameWithoutExtension(fp);
                        // Files differing only in format show up once under a single name.
                        if (!names.Contains(n)) names.Add(n);
                    }
                    names.Sort(StringComparer.CurrentCulture);
                    foreach (string n in names)
                    {
                        var t = new Dictionary<string, object>();
                        // "def" marks names listed in DefaultLibSounds, which ActionSoundDel will
                        // not delete.
                        t["name"] = n; t["def"] = Array.IndexOf(DefaultLibSounds, n) >= 0;
                        rs.Add(t);
                    }
                }
            }
            catch (Exception) { }
            return rs;
        }

        /// <summary>选一个音频文件加进音效库（复制到 sounds/library、试听一下；可以覆盖同名的，所以也能替换）</summary>
        Dictionary<string, object> ActionSoundUpload()
        {
            var rr = new Dictionary<string, object>(); rr["ok"] = false;
            IntPtr owner = new WindowInteropHelper(this).Handle;
            string src = FolderPicker.PickFile(owner, "选择音效文件", "上传此音效", "音频文件", "*.wav;*.mp3;*.flac;*.ogg");
            if (src == null) { rr["cancel"] = true; rr["msg"] = "已取消"; return rr; }
            string ext = Path.GetExtension(src).ToLowerInvariant();
            // The picker filter is not relied on, and the extension is checked again here.
            if (ext != ".wav" && ext != ".mp3" && ext != ".flac" && ext != ".ogg")
            { rr["msg"] = "只支持 wav / mp3 / flac / ogg 音频文件"; return rr; }
            string name = SanitizeAssetName(Path.GetFileNameWithoutExtension(src));
            if (name.Length == 0) { rr["msg"] = "文件名不能当音效名用，请改个名字再上传"; return rr; }
            try
            {
                Directory.CreateDirectory(SoundLibDir());
                // Replacement is detected before other formats are deleted, so the message reports
                // it correctly.
                bool repl = SoundLibFile(name) != null;
                foreach (string e in new[] { ".wav", ".mp3", ".flac", ".ogg" })     // 同名不同格式的旧文件先清掉
                {
                    // The matching extension is skipped here because File.Copy below overwrites
                    // it. For example, uploading "ding.mp3" while "ding.wav" exists deletes the
                    // wav, so SoundLibFile then finds the new mp3.
                    if (e == ext) continue;
                    string f = Path.Combine(SoundLibDir(), name + e);
                    if (File.Exists(f)) { try { File.Delete(f); } catch (Exception) { } }
                }
                string dst = Path.Combine(SoundLibDir(), name + ext);
                File.Copy(src, dst, true);
                // The copy in the library is played, not the source file, which confirms that the
                // stored file is readable.
                sound.PlayDm(dst);
                rr["ok"] = true; rr["name"] = name;
                rr["msg"] = (repl ? "音效「" + name + "」已上传（替换了同名音效），已试听" : "音效「" + name + "」已上传并试听，到触发规则里选「音效 → " + name + "」");
            }
            catch (Exception e) { rr["msg"] = "写入失败: " + e.Message; return rr; }
            return rr;
        }

        /// <summary>删掉音效库的一个音效（默认音效删不了，可以覆盖文件来替换声音）</summary>
        Dictionary<string, object> ActionSoundDel(string name)
        {
            var rr = new Dictionary<string, object>(); rr["ok"] = false;
            // Default names are refused before any lookup, so they cannot be deleted even while
            // their file exists.
            if (Array.IndexOf(DefaultLibSounds, name) >= 0) { rr["msg"] = "默认音效「" + name + "」不能删除（可以上传同名文件替换它的声音）"; return rr; }
            string f = SoundLibFile(name);
            if (f == null) { rr["msg"] = "没有找到音效「" + name + "」"; return rr; }
            // Only the file SoundLibFile finds is deleted. Upload keeps one format per name, so
            // normally that is the only file.
            try { File.Delete(f); rr["ok"] = true; rr["msg"] = "已删除音效「" + name + "」"; }
            catch (Exception e) { rr["msg"] = "删除失败: " + e.Message; }
            return rr;
        }

        /// <summary>试听一个音效库里的音效（不改任何配置）</summary>
        Dictionary<string, object> ActionSoundPlay(string name)
        {
            var rr = new Dictionary<string, object>();
            string f = SoundLibFile(name);
            // On success the result holds only "ok" and no "msg".
            if (f == null) { rr["ok"] = false; rr["msg"] = "没有找到音效「" + name + "」"; return rr; }
            sound.PlayDm(f);
            rr["ok"] = true;
            return rr;
        }

        // --------- 触发规则：匹配 ---------

        static HashSet<ushort> ToSet(int[] arr)
        {
            var s = new HashSet<ushort>();
            // Each int is cast to ushort, so duplicates collapse and values outside 0–65535 wrap
            // around. For example 65601 becomes 65.
            foreach (int v in arr) s.Add((ushort)v);
            return s;
        }

        static List<ushort[]> ParseCombos(Dictionary<string, object> section, string key)
        {
            var lst = new List<ushort[]>();
            object seqObj;
            // The section key must hold a list of lists, such as [[17,65],[18,9]]. A string is
            // excluded because it is itself IEnumerable.
            if (section != null && section.TryGetValue(key, out seqObj) && seqObj != null
                && !(seqObj is string) && seqObj is IEnumerable)
            {
                foreach (object combo in (IEnumerable)seqObj)
                {
                    var cs = new List<ushort>();
                    if (combo != null && !(combo is string) && combo is IEnumerable)
                        foreach (object v in (IEnumerable)combo) cs.Add((ushort)AppConfig.ToInt(v));
                    // Entries that are empty or not lists produce no values and are skipped, so
                    // every combo returned has at least one key.
                    if (cs.Count > 0) lst.Add(cs.ToArray());
                }
            }
            return lst;
        }

        // --------- 主循环 ---------
        void OnTick(object sender, EventArgs e)
        {
            // Both devices are polled before the state is read, so CurrentState sees this frame's
            // input.
            input.PollKeyboardMouse();
            input.PollGamepad();
            InputState st = CurrentState();
            // A null state skips the whole frame, including the stats tick.
            if (st == null) return;
            stats.Tick(Environment.TickCount);
            UpdateFx(st);         // 活性/睡眠/微表情
            DetectSounds(st);     // 触发音效
            // The renderer is optional. When it is missing, the frame still runs the effects,
            // sound detection and the Live2D update.
            if (renderer != null) renderer.Update(st);
            PushLive2D(st);
        }

        InputState CurrentState()
        {
            if (net != null && net.IsReceiverActive)
            {
                // Remote state is read under remoteLock. Before any remote state has arrived, an
                // empty InputState is used so that the tick still runs.
                lock (remoteLock)
                    return remoteState ?? new InputState();
            }
            return input.State;
        }

        public string PreviewSkinSound()
        {
            if (skin == null) return null;
            string dir = ModeDir(AppEntry.Cfg.mode);
            int n = skin.SoundCount(dir);
            if (n == 0) return null;
            // A fresh Random picks an index from 0 to n-1. No skin or zero sounds gives null,
            // which PlaySoundPreview ignores.
            return skin.FindSound(dir, new Random().Next(n));
        }

        public void PlaySoundPreview(string file)
        {
            if (file != null) sound.PlayPreview(file);
        }

        void UpdateFx(InputState st)
        {
            double now = clock.Elapsed.TotalMilliseconds;
            double dt = now - lastFxMs; lastFxMs = now;
            // A negative gap counts as one ~16 ms frame, and a long stall counts as at most
            // 200 ms, so the sleep ramps below never jump in a single frame.
            if (dt < 0) dt = 16; if (dt > 200) dt = 200;

            bool active = st.keysDown.Count > 0 || st.mouseLeft || st.mouseRight || st.mouseSide;
            // Moving the mouse more than 2 pixels on either axis since the last tick counts as
            // activity.
            if (Math.Abs(st.mouseX - prevMx) > 2 || Math.Abs(st.mouseY - prevMy) > 2) active = true;
            prevMx = st.mouseX; prevMy = st.mouseY;
            if (st.gamepadOn)
            {
                // Stick deflection is measured as |x| + |y| per stick, so 0.2 on each axis (0.4 in
                // total) counts as activity.
                if (st.gamepadButtons != 0
                    || Math.Abs(st.stickLX) + Math.Abs(st.stickLY) > 0.3
                    || Math.Abs(st.stickRX) + Math.Abs(st.stickRY) > 0.3) active = true;
            }
            if (active) lastActivityMs = now;
            double idle = now - lastActivityMs;

            // After 60 s idle, sleepLevel climbs by dt/3000, reaching full in 3 s. Otherwise it
            // falls by dt/150, waking in 0.15 s. At dt = 16 that is about 0.0053 per frame upward
            // and 0.107 per frame downward.
            double sleepTarget = idle > 60000 ? 1 : 0;
            if (sleepTarget > sleepLevel) sleepLevel = Math.Min(1, sleepLevel + dt / 3000);
            else sleepLevel = Math.Max(0, sleepLevel - dt / 150);

            // While asleep past 0.3, or during a surprise, any micro-expression is cancelled. A
            // next one is scheduled 20–60 s ahead only if the old time has already passed.
            if (sleepLevel > 0.3 || now < surpriseUntil)
            {
                exId = -1;
                if (nextExAt < now) nextExAt = now + 20000 + rnd.Next(40000);
            }
            else if (exId >= 0)
            {
                // When the running expression reaches its duration, the next one is scheduled
                // 30–90 s later.
                if (now - exStart >= exDur) { exId = -1; nextExAt = now + 30000 + rnd.Next(60000); }
            }
            else if (nextExAt == 0) nextExAt = now + 30000 + rnd.Next(60000);
            else if (now >= nextExAt)
            {
                int k;
                // The id is drawn from 0–6 and redrawn until it differs from the last one, so the
                // same id never plays twice in a row.
                do { k = rnd.Next(7); } while (k == lastExId);
                lastExId = k;
                // The duration is 3000–4799 ms.
                exId = k; exStart = now; exDur = 3000 + rnd.Next(1800);
            }

            bool spActive = now < surpriseUntil;
            // Only ids 5 and 6 are shown on the renderer face.
            bool exprReady = exId == 5 || exId == 6;
            if (renderer != null)
            {
                // The face is set only when something changes. A surprise starting sets face 0,
                // and ids 5 and 6 set faces 1 and 2.
                if (spActive && !prevSpActive) renderer.CurrentFace = 0;
                else if (exprReady) renderer.CurrentFace = (exId == 5) ? 1 : 2;
                else if (!spActive)
                {
                    // Face -1 is set once, when a surprise or an id 5 or 6 expression has just
                    // ended. Other ids leave the face alone.
                    if (prevSpActive || prevExId == 5 || prevExId == 6) renderer.CurrentFace = -1;
                }
            }
            // The previous values are saved after the face logic, so the next tick can detect the
            // change edges used above.
            prevExId = exId; prevSpActive = spActive;
        }
    }
}
