/*
 * Imports user-supplied assets into the current skin's image tree on disk: whole Live2D model
 * folders, and loose PNG/JPEG images whose file names say which background, character or key
 * overlay they replace. Model imports find the shallowest .model3.json by breadth-first search and
 * check for a .moc3 beside it. They then copy the folder recursively into img/<mode
 * dir>/cat_model, reload, and return a result dictionary with ok, cancel, msg or skin entries.
 * Image imports turn a file name into a relative path such as keyboard/keyboard/3, using the
 * key-name tables and the layout arrays in AppEntry.Cfg, then write a PNG at that path. Images are
 * read through LoadBitmapFrame, which fully loads and closes the file, so the same path can be
 * rewritten right away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
namespace JalraRio
{
    public partial class CatWindow
    {
        // 组内删掉第 idx 张后，把后面的 ${i}.png 依次前移一位（都在 <img>/<rel dir> 下）
        private static void ShiftGroupImages(string imgDir, string relDir, int idx, int oldLen)
        {
            // Example: oldLen 4 and idx 1 deletes 1.png, then moves 2.png to 1.png and 3.png to
            // 2.png, leaving 0.png to 2.png. Every file error is swallowed, so a failed step
            // leaves a gap or a stale file rather than stopping the shift.
            try
            {
                string dir = Path.Combine(imgDir, relDir.Replace('/', Path.DirectorySeparatorChar));
                // P maps an index to its file, e.g. 3 gives <dir>\3.png.
                Func<int, string> P = i => Path.Combine(dir, i + ".png");
                try { if (File.Exists(P(idx))) File.Delete(P(idx)); } catch (Exception) { }
                for (int i = idx + 1; i < oldLen; i++)
                {
                    try
                    {
                        // If slot i is missing, slot i-1 is deleted, so a missing image stays
                        // missing after the shift instead of an old picture taking its place.
                        if (File.Exists(P(i)))
                        {
                            // File.Move does not overwrite, so any file still at the lower slot is
                            // deleted first.
                            if (File.Exists(P(i - 1))) File.Delete(P(i - 1));
                            File.Move(P(i), P(i - 1));
                        }
                        else if (File.Exists(P(i - 1))) File.Delete(P(i - 1));
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        // 把用户选的"模型文件夹"（任意深度）复制进 skins\<名字>：只看它里面的一个 .model3.json，
        // 含 .moc3 即视为合法模型；然后切换到这个皮肤
        private Dictionary<string, object> ImportModelFolder()
        {
            // The result holds ok, plus cancel when the picker returned null, msg when the folder
            // is refused, and skin with the final skin name on success.
            var res = new Dictionary<string, object>();
            IntPtr owner = this == null ? IntPtr.Zero : new WindowInteropHelper(this).Handle;
            string picked = FolderPicker.PickFolder(owner, "选择 Live2D 模型文件夹（含 .model3.json）");
            if (picked == null) { res["ok"] = false; res["cancel"] = true; return res; }
            // The model folder is the one holding the shallowest .model3.json, so the user may
            // pick the model root or any folder above it.
            string json = FindShallowestModelJson(picked);
            if (json == null) { res["ok"] = false; res["msg"] = "文件夹里没找到 .model3.json（请选模型根目录或包含它的文件夹）"; return res; }
            string modelDir = Path.GetDirectoryName(json);
            if (Directory.GetFiles(modelDir, "*.moc3").Length == 0) { res["ok"] = false; res["msg"] = "模型目录缺少 .moc3 文件，不是有效的 Live2D 模型"; return res; }
            string name = Path.GetFileName(modelDir);
            // Characters not allowed in file names become underscores; a name left blank after
            // that falls back to a fixed default.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            if (name.Trim().Length == 0) name = "导入模型";
            string skinsDir = Path.Combine(AppEntry.BaseDir, "skins");
            string destSkin = Path.Combine(skinsDir, name);
            // The marker file inside img marks a skin folder as one created by this import.
            string marker = Path.Combine(destSkin, "img", ".imported_model");
            // An existing folder with the marker is reused and its model overwritten; one without
            // it is left untouched and the first free numbered name is taken, e.g. with "cat" and
            // "cat 2" taken the new skin is "cat 3".
            if (Directory.Exists(destSkin) && !File.Exists(marker))
            {
                int n = 2;
                while (Directory.Exists(Path.Combine(skinsDir, name + " " + n))) n++;
                name = name + " " + n;
                destSkin = Path.Combine(skinsDir, name);
                marker = Path.Combine(destSkin, "img", ".imported_model");
            }
            // The model goes under the current mode's model directory, so the new skin carries a
            // model only for that mode.
            string dirName = ModelDirFor(AppEntry.Cfg.mode);
            string dest = Path.Combine(destSkin, "img", dirName, "cat_model");
            // The old model directory is cleared first so files from an earlier import don't mix
            // with the new ones.
            try { if (Directory.Exists(dest)) Directory.Delete(dest, true); } catch (Exception) { }
            Directory.CreateDirectory(dest);
            CopyDir(modelDir, dest);
            // The marker is written only after CreateDirectory has made the img folder; it stores
            // the path of the .model3.json that was used.
            try { File.WriteAllText(marker, json); } catch (Exception) { }
            Log.W("导入模型: " + name + " <- " + modelDir);
            // The new skin is saved in the config and applied with ApplyRuntime(true) before
            // returning.
            AppEntry.Cfg.skin = name; AppEntry.Cfg.Save();
            ApplyRuntime(true);
            res["ok"] = true; res["skin"] = name;
            return res;
        }

        // 把用户选的 Live2D 模型文件夹的内容替换进【当前模式】的模型目录
        // （img/<mode>/cat_model/）
        private Dictionary<string, object> ImportModelToCurrentMode()
        {
            var res = new Dictionary<string, object>();
            // Unlike ImportModelFolder, this writes into the skin in use, so one must be loaded.
            if (skin == null) { res["ok"] = false; res["msg"] = "当前没有皮肤"; return res; }
            IntPtr owner = new WindowInteropHelper(this).Handle;
            string picked = FolderPicker.PickFolder(owner, "选择 Live2D 模型文件夹（含 .model3.json）");
            if (picked == null) { res["ok"] = false; res["cancel"] = true; return res; }
            string json = FindShallowestModelJson(picked);
            if (json == null) { res["ok"] = false; res["msg"] = "文件夹里没找到 .model3.json（请选模型根目录或包含它的文件夹）"; return res; }
            string modelDir = Path.GetDirectoryName(json);
            if (Directory.GetFiles(modelDir, "*.moc3").Length == 0) { res["ok"] = false; res["msg"] = "模型目录缺少 .moc3 文件，不是有效的 Live2D 模型"; return res; }
            string dirName = ModelDirFor(AppEntry.Cfg.mode);
            // The mode name only feeds the message; any mode not matched gets the
            // keyboard-and-mouse label.
            string modeName = AppEntry.Cfg.mode == "keyboard" ? "键盘" : AppEntry.Cfg.mode == "gamepad" ? "手柄" : AppEntry.Cfg.mode == "tablet" ? "数位板" : "键鼠";
            // The target is inside the current skin's image folder, not a new skin.
            string dest = Path.Combine(skin.imgDir, dirName, "cat_model");
            try
            {
                // Deleting, copying and reloading share one try, so any failure among them comes
                // back as msg with ok false instead of being thrown.
                if (Directory.Exists(dest)) Directory.Delete(dest, true);
                Directory.CreateDirectory(dest);
                CopyDir(modelDir, dest);
                // assetVer is bumped before the reload, then the keymap is reloaded and the mode
                // applied, which loads and shows the new model where the mode's Live2D is on.
                assetVer++;
                LoadKeymap();
                ApplyMode();
                res["ok"] = true; res["msg"] = modeName + "模式的 Live2D 模型已替换并生效";
                Log.W("替换模型: skin=" + skin.name + " dir=" + dirName + " <- " + modelDir);
            }
            catch (Exception ex) { res["ok"] = false; res["msg"] = "替换失败: " + ex.Message; }
            return res;
        }

        // 模型文件夹里最靠近根的那个 .model3.json（浅优先，避免误取深层的子模型）
        private static string FindShallowestModelJson(string root)
        {
            // Breadth-first search: every file of a directory is checked before any of its
            // subfolders, so a .model3.json at depth 1 wins over one at depth 3.
            var q = new Queue<string>();
            q.Enqueue(root);
            // guard caps the walk at 300 dequeued directories, after which null is returned even
            // if a deeper match exists.
            int guard = 0;
            while (q.Count > 0 && guard++ < 300)
            {
                string d = q.Dequeue();
                // A directory that can't be listed is skipped and the search goes on.
                try
                {
                    string[] hits = Directory.GetFiles(d, "*.model3.json");
                    // When one directory holds several .model3.json files, the first one GetFiles
                    // returns is used.
                    if (hits.Length > 0) return hits[0];
                    foreach (string sub in Directory.GetDirectories(d)) q.Enqueue(sub);
                }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>
        /// Recursively copies every file and subfolder of src into dst, which must already exist;
        /// each subfolder is created in dst before recursing into it.
        /// </summary>
        private static void CopyDir(string src, string dst)
        {
            foreach (string f in Directory.GetFiles(src))
            {
                // A file that fails to copy ends the copy with its error, which the caller reports;
                // existing files in the target are overwritten.
                File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
            }
            foreach (string d in Directory.GetDirectories(src))
            {
                string dd = Path.Combine(dst, Path.GetFileName(d));
                Directory.CreateDirectory(dd);
                CopyDir(d, dd);
            }
        }

        // ===== 键名/键码 =====
        private static Dictionary<string, int> BuildVkNames()
        {
            // Maps key names, case-insensitively, to Windows virtual-key codes. Letters and digits
            // use their own character codes, so "a" and "A" both give 65, and F-keys count up from
            // 0x70, so "F5" gives 0x74. Chinese aliases share the code of their English name.
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 'A'; i <= 'Z'; i++) map[((char)i).ToString()] = i;
            for (int i = '0'; i <= '9'; i++) map[((char)i).ToString()] = i;
            for (int i = 1; i <= 12; i++) map["F" + i] = 0x70 + (i - 1);   // VK_F1..F12
            map["Space"] = 0x20; map["空格"] = 0x20;
            map["Enter"] = 0x0D; map["回车"] = 0x0D;
            map["Esc"] = 0x1B;   map["Escape"] = 0x1B;
            map["Tab"] = 0x09;   map["制表"] = 0x09;
            map["Backspace"] = 0x08; map["退格"] = 0x08;
            map["Shift"] = 0x10; map["Ctrl"] = 0x11; map["Alt"] = 0x12;
            map["CapsLock"] = 0x14; map["大写"] = 0x14;
            map["Win"] = 0x5B; map["左Win"] = 0x5B;
            map[";"] = 0xBA; map["分号"] = 0xBA;
            map["="] = 0xBB;
            map[","] = 0xBC; map["逗号"] = 0xBC;
            map["-"] = 0xBD;
            map["."] = 0xBE; map["句号"] = 0xBE;
            map["/"] = 0xBF;
            map["`"] = 0xC0;
            map["["] = 0xDB; map["]"] = 0xDD;
            map["'"] = 0xDE;
            map["\\"] = 0xDC; map["Backslash"] = 0xDC; map["反斜杠"] = 0xDC;
            return map;
        }
        private static int VkFromName(string s)
        {
            // Null, blank or unknown names all give 0, which callers treat as not recognized by
            // testing for a value above 0.
            if (s == null) return 0;
            s = s.Trim();
            if (s.Length == 0) return 0;
            int v;
            return VkNames.TryGetValue(s, out v) ? v : 0;
        }
        private static string VkName(int vk)
        {
            // Letters and digits turn back into their own character; other codes are looked up in
            // VkCanon, and a code not found there comes back as "Key" plus its decimal value, e.g.
            // "Key112".
            if (vk >= 'A' && vk <= 'Z') return ((char)vk).ToString();
            if (vk >= '0' && vk <= '9') return ((char)vk).ToString();
            string n;
            return VkCanon.TryGetValue(vk, out n) ? n : "Key" + vk;
        }
        private static int GpBtnIndex(string s)
        {
            // Returns the button's position in GpNames after trimming and upper-casing, so "a"
            // matches "A". The four Chinese direction words map to 10 to 13 only when GpNames has
            // no match, and -1 means unknown.
            if (s == null) return -1;
            s = s.Trim().ToUpperInvariant();
            for (int i = 0; i < GpNames.Length; i++) if (GpNames[i] == s) return i;
            if (s == "上") return 10;
            if (s == "下") return 11;
            if (s == "左") return 12;
            if (s == "右") return 13;
            return -1;
        }
        private static BitmapFrame LoadBitmapFrame(string p)
        {
            try
            {
                // OnLoad decodes the whole image before the stream closes, so the file is not held
                // open and can be overwritten at once. Freeze makes the frame immutable and usable
                // from other threads, and any read or decode error gives null.
                using (FileStream fs = File.OpenRead(p))
                {
                    BitmapFrame bf = BitmapFrame.Create(fs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    bf.Freeze();
                    return bf;
                }
            }
            catch (Exception) { return null; }
        }
        private static string SkinAbsPath(string imgDir, string rel)
        {
            // Example: imgDir plus "keyboard/lefthand/2" gives <imgDir>\keyboard\lefthand\2.png;
            // rel never carries the extension.
            return Path.Combine(imgDir, rel.Replace('/', Path.DirectorySeparatorChar) + ".png");
        }
        /// <summary>整张图替换：目标图存在时，png 直接复制，其他格式按原尺寸转成 png 写入。</summary>
        private static bool CopyFullAsset(string srcFile, string imgDir, string rel)
        {
            string dst = SkinAbsPath(imgDir, rel);
            // Only images the skin already has are replaced; a missing target returns false, which
            // callers report as the mode lacking that image.
            if (!File.Exists(dst)) return false;
            try
            {
                // A PNG source is copied byte for byte, keeping its own size.
                if (string.Equals(Path.GetExtension(srcFile), ".png", StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(srcFile, dst, true);
                    return true;
                }
                BitmapFrame bf = LoadBitmapFrame(srcFile);
                if (bf == null) return false;
                // Other formats are drawn at their pixel size into a 96 DPI bitmap, where one unit
                // equals one pixel, and saved as PNG, so the output keeps the source's dimensions.
                DrawingVisual dv = new DrawingVisual();
                using (DrawingContext dc = dv.RenderOpen())
                    dc.DrawImage(bf, new Rect(0, 0, bf.PixelWidth, bf.PixelHeight));
                RenderTargetBitmap rtb = new RenderTargetBitmap(bf.PixelWidth, bf.PixelHeight, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(dv);
                rtb.Freeze();
                PngBitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                using (FileStream fs = File.Create(dst)) enc.Save(fs);
                return true;
            }
            catch (Exception) { return false; }
        }
        /// <summary>局部贴片替换：原图内容清零后按原内容包围盒等比缩放居中贴上新图，导入后位置/大小与原图一致。原图缺失时：与同组已有图同尺寸即整图放入（新增按键），否则失败。</summary>
        private static bool ReplaceOverlayAsset(string srcFile, string imgDir, string rel)
        {
            string dst = SkinAbsPath(imgDir, rel);
            // A missing target is handed to PlaceNewOverlayAsset, which adds a new image only when
            // the source matches the group's size.
            if (!File.Exists(dst)) return PlaceNewOverlayAsset(srcFile, dst);
            try
            {
                BitmapFrame orig = LoadBitmapFrame(dst);
                BitmapFrame src = LoadBitmapFrame(srcFile);
                if (orig == null || src == null) return false;
                // The output keeps the original image's canvas size; a fresh transparent bitmap is
                // rendered, so nothing of the old picture survives.
                int W = orig.PixelWidth, H = orig.PixelHeight;
                Rect target;
                // A source of exactly the original size fills the canvas one to one.
                if (src.PixelWidth == W && src.PixelHeight == H)
                {
                    target = new Rect(0, 0, W, H);                 // 等尺寸整图
                }
                else
                {
                    // Otherwise the source is fitted inside the bounding box of the original's
                    // visible content, keeping its aspect ratio and centred. Example: a box at
                    // (50,20) sized 80x40 and a 160x160 source give scale min(0.5, 0.25) = 0.25, a
                    // 40x40 image at (70,20).
                    Rect placement = Skin.ContentBBox(orig);
                    // An empty or sub-pixel box leaves nothing to place against, so the import
                    // fails.
                    if (placement.IsEmpty || placement.Width < 1 || placement.Height < 1) return false;
                    double scale = Math.Min(placement.Width / src.PixelWidth, placement.Height / src.PixelHeight);
                    double w = src.PixelWidth * scale, h = src.PixelHeight * scale;
                    target = new Rect(placement.X + (placement.Width - w) / 2, placement.Y + (placement.Height - h) / 2, w, h);
                }
                DrawingVisual dv = new DrawingVisual();
                using (DrawingContext dc = dv.RenderOpen())
                    dc.DrawImage(src, target);
                RenderTargetBitmap rtb = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(dv);
                rtb.Freeze();
                PngBitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                // Writing to dst works here because both frames were fully loaded and their files
                // closed by LoadBitmapFrame.
                using (FileStream fs = File.Create(dst)) enc.Save(fs);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>目标图不存在时：须与同组图片尺寸一致，整图原封不动放入。</summary>
        private static bool PlaceNewOverlayAsset(string srcFile, string dst)
        {
            try
            {
                // The source must decode even when it is a PNG that will just be copied, since its
                // size is needed for the check.
                BitmapFrame sample = LoadBitmapFrame(srcFile);
                if (sample == null) return false;
                string dir = Path.GetDirectoryName(dst);
                if (!Directory.Exists(dir)) return false;
                // The group size comes from the first PNG in the target folder that decodes; with
                // none, W stays 0 and the call fails.
                int W = 0, H = 0;
                foreach (string f in Directory.GetFiles(dir, "*.png"))
                {
                    BitmapFrame s = LoadBitmapFrame(f);
                    if (s != null) { W = s.PixelWidth; H = s.PixelHeight; break; }
                }
                // Example: group images of 300x200 accept only a 300x200 source; any other size
                // returns false.
                if (W <= 0 || sample.PixelWidth != W || sample.PixelHeight != H) return false;
                if (string.Equals(Path.GetExtension(srcFile), ".png", StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(srcFile, dst, true);
                    return true;
                }
                // JPEG sources are redrawn at the same size and re-encoded as PNG at the target
                // path.
                DrawingVisual dv = new DrawingVisual();
                using (DrawingContext dc = dv.RenderOpen())
                    dc.DrawImage(sample, new Rect(0, 0, W, H));
                RenderTargetBitmap rtb = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(dv);
                rtb.Freeze();
                PngBitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                using (FileStream fs = File.Create(dst)) enc.Save(fs);
                return true;
            }
            catch (Exception) { return false; }
        }

        private static string ModeFolderKey(string name)
        {
            // Turns a folder name into a mode key: a trailing "模式" is dropped, then Chinese or
            // English aliases are matched, the English ones case-insensitively. For example,
            // "手柄模式" becomes "手柄" and then "gamepad". Anything unmatched, including an empty name,
            // gives null.
            if (name == null) return null;
            string s = name.Trim();
            if (s.EndsWith("模式")) s = s.Substring(0, s.Length - 2);
            if (s.Length == 0) return null;
            if (s == "键鼠" || s == "标准" || string.Equals(s, "standard", StringComparison.OrdinalIgnoreCase)) return "standard";
            if (s == "键盘" || string.Equals(s, "keyboard", StringComparison.OrdinalIgnoreCase)) return "keyboard";
            if (s == "手柄" || string.Equals(s, "gamepad", StringComparison.OrdinalIgnoreCase)) return "gamepad";
            if (s == "数位板" || s == "板绘" || string.Equals(s, "tablet", StringComparison.OrdinalIgnoreCase)) return "tablet";
            return null;
        }
        private static string ModeFolderLabel(string mode)
        {
            // Any value other than the three named keys, including null, gets the tablet label.
            return mode == "standard" ? "键鼠" : mode == "keyboard" ? "键盘" : mode == "gamepad" ? "手柄" : "数位板";
        }
        private void ImportModeFolder(string mode, string dir, List<string> done, List<string> skip)
        {
            // Files are read from dir only, not its subfolders. Each image handled is added to
            // done as "<label>/<name>", and each refused one goes to skip as its file name plus a
            // reason in parentheses.
            if (skin == null) return;
            AppConfig c = AppEntry.Cfg;
            string label = ModeFolderLabel(mode);
            string[] files;
            // An unreadable folder ends the import for this mode silently, adding nothing to
            // either list.
            try { files = Directory.GetFiles(dir); } catch (Exception) { return; }
            // 当前在用的布局：按名字查出键位在组内的序号
            int[] kbA = c.GetIntArray(c.keyboard, "keyboard", new int[0]);
            int[] leftA = c.GetIntArray(c.keyboard, "lefthand", new int[0]);
            int[] rightA = c.GetIntArray(c.keyboard, "righthand", new int[0]);
            int[] stdA = c.GetIntArray(c.standard, "keyboard", new int[0]);
            int[] stdHandA = c.GetIntArray(c.standard, "hand", new int[0]);
            // The layout arrays are read once before the loop; a layout missing from the config
            // gives an empty array, so every lookup in it fails and the file is skipped.
            int[] gpA = c.GetIntArray(c.gamepad, "keyboard", new int[0]);
            int[] gpLA = c.GetIntArray(c.gamepad, "lefthand", new int[0]);
            int[] gpRA = c.GetIntArray(c.gamepad, "righthand", new int[0]);
            foreach (string fp in files)
            {
                string fname = Path.GetFileName(fp);
                string ext = Path.GetExtension(fp).ToLowerInvariant();
                // Only .png, .jpg and .jpeg are taken, in any letter case; other files go to
                // neither list.
                if (ext != ".png" && ext != ".jpg" && ext != ".jpeg") continue;
                string nameNoExt = Path.GetFileNameWithoutExtension(fp).Trim();
                if (nameNoExt.Length == 0) continue;
                string what = label + "/" + nameNoExt;
                string low = nameNoExt.ToLowerInvariant();
                // Background and character names are checked in every mode before anything else;
                // the English names match in any case.
                if (low == "bg" || nameNoExt == "背景")
                {
                    // Tablet mode keeps its background under the standard folder as tabletbg.
                    string rel = mode == "standard" ? "standard/mousebg" : mode == "keyboard" ? "keyboard/bg" : mode == "gamepad" ? "gamepad/bg" : "standard/tabletbg";
                    if (CopyFullAsset(fp, skin.imgDir, rel)) done.Add(what);
                    else skip.Add(fname + "（" + label + "模式没有背景图）");
                    continue;
                }
                if (low == "cat" || nameNoExt == "猫" || nameNoExt == "角色")
                {
                    // Tablet and keyboard-and-mouse modes share standard/cat.
                    string rel = mode == "keyboard" ? "keyboard/cat" : mode == "gamepad" ? "gamepad/cat" : "standard/cat";
                    if (CopyFullAsset(fp, skin.imgDir, rel)) done.Add(what);
                    else skip.Add(fname + "（" + label + "模式没有角色图）");
                    continue;
                }
                // In tablet mode only the three tablet names are accepted; every other name is
                // skipped with the list of supported names.
                if (mode == "tablet")
                {
                    string tg = nameNoExt == "数位板" ? "standard/tablet" : nameNoExt == "左数位板" ? "standard/tablet_left" : nameNoExt == "右数位板" ? "standard/tablet_right" : null;
                    if (tg != null)
                    {
                        if (ReplaceOverlayAsset(fp, skin.imgDir, tg)) done.Add(what);
                        else skip.Add(fname + "（原图缺失或尺寸不符；新增按键需提供与同组图片同尺寸的整图）");
                    }
                    else skip.Add(fname + "（数位板文件夹支持：bg cat 数位板 左数位板 右数位板）");
                    continue;
                }
                // Stick and arm names are checked before prefix stripping; names outside this set
                // fall through to the button handling below.
                if (mode == "gamepad")
                {
                    string g = nameNoExt == "左摇杆按下" ? "gamepad/left_stick_down" : nameNoExt == "右摇杆按下" ? "gamepad/right_stick_down" : nameNoExt == "左摇杆" ? "gamepad/left_stick" : nameNoExt == "右摇杆" ? "gamepad/right_stick" : nameNoExt == "左手臂" ? "gamepad/arm_L" : nameNoExt == "右手臂" ? "gamepad/arm_R" : null;
                    if (g != null)
                    {
                        if (ReplaceOverlayAsset(fp, skin.imgDir, g)) done.Add(what);
                        else skip.Add(fname + "（原图缺失或尺寸不符；新增按键需提供与同组图片同尺寸的整图）");
                        continue;
                    }
                }
                // Prefixes are stripped to find the bare key name and whether the image is a hand.
                // Standard mode drops "标准", gamepad mode drops "手柄手" (a hand) or "手柄", and a
                // leading hand word then marks a hand, e.g. "左手A" becomes hand image "A".
                string bare = nameNoExt;
                bool isHand = false;
                if (mode == "standard" && bare.StartsWith("标准")) bare = bare.Substring(2);
                if (mode == "gamepad")
                {
                    // "手柄手" is tested before "手柄" because the shorter prefix also matches it.
                    if (bare.StartsWith("手柄手")) { isHand = true; bare = bare.Substring(3); }
                    else if (bare.StartsWith("手柄")) bare = bare.Substring(2);
                }
                if (!isHand)
                {
                    // The left or right in the prefix is only removed; the group is chosen from
                    // the layouts below, not from this word.
                    if (bare.StartsWith("左手") || bare.StartsWith("右手")) { isHand = true; bare = bare.Substring(2); }
                    else if (bare.StartsWith("手")) { isHand = true; bare = bare.Substring(1); }
                }
                if (isHand)
                {
                    if (mode == "standard")
                    {
                        // Standard hands are indexed by position in the hand layout, e.g. with a
                        // hand layout of [65, 68] a hand image for "D" replaces standard/hand/1.
                        int vk = VkFromName(bare);
                        int idx = vk > 0 ? Array.IndexOf(stdHandA, vk) : -1;
                        if (idx < 0) { skip.Add(fname + "（键鼠模式没有 " + bare + " 的手部图）"); continue; }
                        if (ReplaceOverlayAsset(fp, skin.imgDir, "standard/hand/" + idx)) done.Add(what);
                        else skip.Add(fname + "（原图缺失或尺寸不符；新增按键需提供与同组图片同尺寸的整图）");
                    }
                    else if (mode == "keyboard")
                    {
                        int vk = VkFromName(bare);
                        // A key present in both paw layouts goes to the left group, since li is
                        // checked first.
                        int li = vk > 0 ? Array.IndexOf(leftA, vk) : -1;
                        int ri = vk > 0 ? Array.IndexOf(rightA, vk) : -1;
                        if (li < 0 && ri < 0) { skip.Add(fname + "（键盘模式没有 " + bare + " 的爪子图）"); continue; }
                        string rel = li >= 0 ? "keyboard/lefthand/" + li : "keyboard/righthand/" + ri;
                        if (ReplaceOverlayAsset(fp, skin.imgDir, rel)) done.Add(what);
                        else skip.Add(fname + "（原图缺失或尺寸不符；新增按键需提供与同组图片同尺寸的整图）");
                    }
                    else
                    {
                        // Gamepad hands are found by button index in the left and right hand
                        // layouts, left first, as for the keyboard.
                        int gi = GpBtnIndex(bare);
                        int li = gi >= 0 ? Array.IndexOf(gpLA, gi) : -1;
                        int ri = gi >= 0 ? Array.IndexOf(gpRA, gi) : -1;
                        if (li < 0 && ri < 0) { skip.Add(fname + "（手柄模式没有 " + bare + " 的手部图）"); continue; }
                        string rel = li >= 0 ? "gamepad/lefthand/" + li : "gamepad/righthand/" + ri;
                        if (ReplaceOverlayAsset(fp, skin.imgDir, rel)) done.Add(what);
                        else skip.Add(fname + "（原图缺失或尺寸不符；新增按键需提供与同组图片同尺寸的整图）");
                    }
                    continue;
                }
                if (mode == "gamepad")
                {
                    // Non-hand gamepad images replace gamepad/keyboard/<i>, where i is the
                    // button's position in the gamepad layout.
                    int gi = GpBtnIndex(bare);
                    int idx = gi >= 0 ? Array.IndexOf(gpA, gi) : -1;
                    if (idx < 0) { skip.Add(fname + "（手柄键名没认出来）"); continue; }
                    if (ReplaceOverlayAsset(fp, skin.imgDir, "gamepad/keyboard/" + idx)) done.Add(what);
                    else skip.Add(fname + "（原图缺失或尺寸不符；新增按键需提供与同组图片同尺寸的整图）");
                    continue;
                }
                // Only standard and keyboard modes reach this point, and the bare name must be a
                // known key name.
                int v2 = VkFromName(bare);
                if (v2 <= 0) { skip.Add(fname + "（名字没认出来）"); continue; }
                if (mode == "standard")
                {
                    // Example: with a standard layout of [81, 87, 69], "E.png" or "标准E.png" maps
                    // to 69 at index 2 and replaces standard/keyboard/2.
                    int idx2 = Array.IndexOf(stdA, v2);
                    if (idx2 < 0) { skip.Add(fname + "（键鼠模式键位没有 " + bare + "）"); continue; }
                    if (ReplaceOverlayAsset(fp, skin.imgDir, "standard/keyboard/" + idx2)) done.Add(what);
                    else skip.Add(fname + "（原图缺失或尺寸不符；新增按键需提供与同组图片同尺寸的整图）");
                    continue;
                }
                // Keyboard mode uses its own layout and replaces keyboard/keyboard/<index>.
                int idx3 = Array.IndexOf(kbA, v2);
                if (idx3 < 0) { skip.Add(fname + "（键盘模式键位没有 " + bare + "）"); continue; }
                if (ReplaceOverlayAsset(fp, skin.imgDir, "keyboard/keyboard/" + idx3)) done.Add(what);
                else skip.Add(fname + "（原图缺失或尺寸不符；新增按键需提供与同组图片同尺寸的整图）");
            }
        }
    }
}
