/*
 * Handles four jobs for the cat window: importing and exporting skin images for the current key
 * layout, running AI image generation in the background, and handling window events.
 * ImportAssetsFolder and ExportAssetsTemplate are inverses of each other: an image's file name
 * maps to a position in the config's per-mode index arrays, and that position names the skin
 * asset. StartAiGen sets the shared aiRunning, aiMsg and aiImage fields and queues a thread-pool
 * job that keeps updating them, while AiGenStatusJson only reads them for polling. The event
 * handlers keep the title bar in step with the window, rebuild on a DPI change, and hide the
 * window instead of closing it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Shell;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Controls.Primitives;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Threading;
using System.Windows.Media.Animation;
using System.Web.Script.Serialization;

namespace JalraRio
{
    public partial class CatWindow : Window
    {
        // 素材版本号：导入/导出后自增
        static int assetVer = 1;
        // ---- 灯效 / 按键音表 ----
        // 灯光配色
        static readonly HashSet<string> LedColors = new HashSet<string> { "warm", "blue", "pink", "green", "purple" };
        // 灯光效果
        static readonly HashSet<string> LedFxs = new HashSet<string> { "steady", "breath", "rainbow", "flow", "twinkle", "strobe" };
        // 各模式的编码组合
        static readonly ushort[][] ModeCombos = new[]
        {
            new ushort[] {0x11, 0x12, 0x31}, // 键鼠
            new ushort[] {0x11, 0x12, 0x32}, // 键盘
            new ushort[] {0x11, 0x12, 0x33}, // 手柄
            new ushort[] {0x11, 0x12, 0x34}, // 数位板
        };
        // 默认音效库
        static readonly string[] DefaultLibSounds = new[] { "哦豁", "滑稽喇叭", "弹簧", "哇哦", "铜锣", "拍脸", "乌鸦", "哈哈", "金币", "哦耶" };

        // 升级通知
        static volatile string updState = "";
        static volatile int updPercent = 0;
        static string updUrl = "";
        static bool updBusy = false;

        // 手柄键名（按索引）
        static readonly string[] GpNames = new[] { "A", "B", "X", "Y", "LB", "RB", "BACK", "START", "L3", "R3", "UP", "DOWN", "LEFT", "RIGHT" };
        /// <summary>
        /// Built once by BuildVkNames when the class is first used; it is keyed by name and holds
        /// an int for each name.
        /// </summary>
        static readonly Dictionary<string, int> VkNames = BuildVkNames();
        // 虚拟键码 → 规范键名
        static readonly Dictionary<int, string> VkCanon = new Dictionary<int, string>
        {
            { 32, "Space" }, { 13, "Enter" }, { 27, "Esc" }, { 9, "Tab" }, { 8, "Backspace" },
            { 16, "Shift" }, { 17, "Ctrl" }, { 18, "Alt" }, { 20, "CapsLock" }, { 91, "Win" },
            { 186, ";" }, { 187, "=" }, { 188, "," }, { 189, "-" }, { 190, "." }, { 191, "/" },
            { 192, "`" }, { 219, "[" }, { 220, "Backslash" }, { 221, "]" }, { 222, "'" },
            { 112, "F1" }, { 113, "F2" }, { 114, "F3" }, { 115, "F4" }, { 116, "F5" }, { 117, "F6" },
            { 118, "F7" }, { 119, "F8" }, { 120, "F9" }, { 121, "F10" }, { 122, "F11" }, { 123, "F12" },
        };

        /// <summary>
        /// Returns a result map with "ok" plus either "cancel", "msg", or "count"/"msg"/"skip". It
        /// works in order: pick a folder, check the skin, import any mode subfolders, then match
        /// loose files by name. Every loose image that is not ignored ends up in either imported or
        /// skipped.
        /// </summary>
        private Dictionary<string, object> ImportAssetsFolder()
        {
            var ret = new Dictionary<string, object>();
            IntPtr owner = this == null ? IntPtr.Zero : new WindowInteropHelper(this).Handle;
            string dir = FolderPicker.PickFolder(owner, "选择素材文件夹（图片按按键名命名，如 Q.png）");
            // The cancel check comes before the skin check, so cancelling the picker never reports
            // a skin error.
            if (dir == null) { ret["ok"] = false; ret["cancel"] = true; return ret; }
            if (skin == null || !skin.Exists()) { ret["ok"] = false; ret["msg"] = "当前没有可用皮肤"; return ret; }

            var cfg = AppEntry.Cfg;
            // Each array holds key codes, and a key's position in the array is the asset number.
            // For example, if kbIdx is {81, 87} and a name resolves to 87, IndexOf gives 1, so the
            // target is keyboard/keyboard/1. A missing config entry gives an empty array, so every
            // lookup returns -1 and the file is skipped.
            int[] kbIdx = cfg.GetIntArray(cfg.keyboard, "keyboard", new int[0]);
            int[] leftIdx = cfg.GetIntArray(cfg.keyboard, "lefthand", new int[0]);
            int[] rightIdx = cfg.GetIntArray(cfg.keyboard, "righthand", new int[0]);
            int[] stdKbIdx = cfg.GetIntArray(cfg.standard, "keyboard", new int[0]);
            int[] stdHndIdx = cfg.GetIntArray(cfg.standard, "hand", new int[0]);
            int[] gpKbIdx = cfg.GetIntArray(cfg.gamepad, "keyboard", new int[0]);
            int[] gpLIdx = cfg.GetIntArray(cfg.gamepad, "lefthand", new int[0]);
            int[] gpRIdx = cfg.GetIntArray(cfg.gamepad, "righthand", new int[0]);

            var imported = new List<string>();
            var skipped = new List<string>();

            // 选中的就是模式子文件夹时，只导入该模式；
            // 否则导入其中名字对得上的模式子文件夹，再处理零散图
            bool looseFiles = true;
            // ModeFolderKey returns non-null only for names it recognises as a mode folder. If the
            // picked folder is itself one, only that mode is imported.
            string modeSub = ModeFolderKey(Path.GetFileName(dir));
            if (modeSub != null)
            {
                ImportModeFolder(modeSub, dir, imported, skipped);
                looseFiles = false;
            }
            else
            {
                // Errors while listing subfolders are swallowed, and loose files in the picked
                // folder are still processed. A matched subfolder here does not clear looseFiles.
                try
                {
                    // 只进名字对得上的模式子文件夹
                    foreach (var sub in Directory.GetDirectories(dir))
                    {
                        string key = ModeFolderKey(Path.GetFileName(sub));
                        if (key != null) ImportModeFolder(key, sub, imported, skipped);
                    }
                }
                catch { }
            }

            string[] files;
            // If listing the files fails, the method returns a failure even though images from
            // mode subfolders may already have been copied. In that case assetVer is not bumped
            // and ApplyRuntime is not called.
            try { files = Directory.GetFiles(dir); }
            catch (Exception ex2) { ret["ok"] = false; ret["msg"] = "读取文件夹失败: " + ex2.Message; return ret; }

            foreach (string file in files)
            {
                // When looseFiles is false this breaks on the first pass, so the loop does
                // nothing.
                if (!looseFiles) break; // 匹配到模式子文件夹后，零散图（Q.png 之类）不再处理
                string fileName = Path.GetFileName(file);
                string ext = Path.GetExtension(file).ToLowerInvariant();
                // Only .png, .jpg and .jpeg are considered, in any letter case. Other files are
                // ignored silently and do not appear in skipped.
                if (ext != ".png" && ext != ".jpg" && ext != ".jpeg") continue;
                string baseName = Path.GetFileNameWithoutExtension(file).Trim();
                if (baseName.Length == 0) continue;
                string low = baseName.ToLowerInvariant();

                // 全键位背景/角色图
                // 背景图：背景 / bg  角色图：角色 / 猫 / cat
                // 显式模式名优先：手柄bg 标准bg 手柄猫 标准猫
                if (baseName == "手柄bg" || baseName == "手柄背景")
                {
                    if (CopyFullAsset(file, skin.imgDir, "gamepad/bg")) imported.Add(baseName);
                    else skipped.Add(fileName + "（皮肤里没有手柄模式背景图）");
                    continue;
                }
                if (baseName == "标准bg" || baseName == "标准背景")
                {
                    if (CopyFullAsset(file, skin.imgDir, "standard/mousebg")) imported.Add(baseName);
                    else skipped.Add(fileName + "（皮肤里没有标准模式背景图）");
                    continue;
                }
                if (baseName == "手柄猫" || baseName == "手柄角色")
                {
                    if (CopyFullAsset(file, skin.imgDir, "gamepad/cat")) imported.Add(baseName);
                    else skipped.Add(fileName + "（皮肤里没有手柄模式角色图）");
                    continue;
                }
                if (baseName == "标准猫" || baseName == "标准角色")
                {
                    if (CopyFullAsset(file, skin.imgDir, "standard/cat")) imported.Add(baseName);
                    else skipped.Add(fileName + "（皮肤里没有标准模式角色图）");
                    continue;
                }
                // 裸的 bg/cat/背景/猫/角色：三个模式都会换
                if (low == "bg" || baseName == "背景")
                {
                    // The non-short-circuit | makes all three copies run even after the first one
                    // succeeds; || would stop at the first true. The name counts as imported if
                    // any mode had that image.
                    bool any = CopyFullAsset(file, skin.imgDir, "keyboard/bg")
                             | CopyFullAsset(file, skin.imgDir, "gamepad/bg")
                             | CopyFullAsset(file, skin.imgDir, "standard/mousebg");
                    if (any) imported.Add(baseName);
                    else skipped.Add(fileName + "（皮肤里没有背景图）");
                    continue;
                }
                if (low == "cat" || baseName == "猫" || baseName == "角色")
                {
                    bool any = CopyFullAsset(file, skin.imgDir, "keyboard/cat")
                             | CopyFullAsset(file, skin.imgDir, "gamepad/cat")
                             | CopyFullAsset(file, skin.imgDir, "standard/cat");
                    if (any) imported.Add(baseName);
                    else skipped.Add(fileName + "（皮肤里没有角色图）");
                    continue;
                }

                // 按键效果图/手图：同名叠加图直接替换原图
                bool isGp = false, gpHand = false, stdHand = false, stdKey = false, plainHand = false;
                string rest = baseName;
                if (rest.StartsWith("手柄左手")) { isGp = true; gpHand = true; rest = rest.Substring(4); }
                else if (rest.StartsWith("手柄右手")) { isGp = true; gpHand = true; rest = rest.Substring(4); }
                else if (rest.StartsWith("手柄手")) { isGp = true; gpHand = true; rest = rest.Substring(3); }
                else if (rest.StartsWith("手柄")) { isGp = true; rest = rest.Substring(2); }
                else if (rest.StartsWith("标准手")) { stdHand = true; rest = rest.Substring(3); }
                else if (rest.StartsWith("标准")) { stdKey = true; rest = rest.Substring(2); }
                else if (rest.StartsWith("左手") || rest.StartsWith("右手")) { plainHand = true; rest = rest.Substring(2); }
                else if (rest.StartsWith("手")) { stdHand = true; rest = rest.Substring(1); }

                if (isGp)
                {
                    // GpBtnIndex returns a negative value for names it does not know. Its result
                    // is compared with the gamepad arrays, not with key codes.
                    int ki = GpBtnIndex(rest);
                    if (ki < 0) { skipped.Add(fileName + "（手柄键名没认出来）"); continue; }
                    if (gpHand)
                    {
                        int li = Array.IndexOf(gpLIdx, ki), ri = Array.IndexOf(gpRIdx, ki);
                        if (li < 0 && ri < 0) { skipped.Add(fileName + "（这个手柄键没有手部姿势图）"); continue; }
                        // The left or right prefix only sets gpHand. Which side gets the image
                        // comes from the lookup, and if the button is in both arrays the left one
                        // wins.
                        string rel = li >= 0 ? "gamepad/lefthand/" + li : "gamepad/righthand/" + ri;
                        // A false result from ReplaceOverlayAsset is reported with the message
                        // about a missing original or a size mismatch.
                        if (ReplaceOverlayAsset(file, skin.imgDir, rel)) imported.Add(baseName);
                        else skipped.Add(fileName + "（原图缺失或尺寸不符；新增按键需提供与同组图片同尺寸的整图）");
                    }
                    else
                    {
                        int gi = Array.IndexOf(gpKbIdx, ki);
                        if (gi < 0) { skipped.Add(fileName + "（当前键位没用到这个手柄键）"); continue; }
                        if (ReplaceOverlayAsset(file, skin.imgDir, "gamepad/keyboard/" + gi)) imported.Add(baseName);
                        else skipped.Add(fileName + "（原图缺失或尺寸不符；新增按键需提供与同组图片同尺寸的整图）");
                    }
                    continue;
                }

                // A positive code means a keyboard key name. Otherwise the name falls through to
                // the bare gamepad check below, so 手LB is tried as a gamepad button without its
                // prefix.
                int vk = VkFromName(rest);
                if (vk > 0)
                {
                    if (stdHand)
                    {
                        // A bare 手 prefix and 标准手 both target standard-mode hand images. Only
                        // 左手/右手 target keyboard-mode hands.
                        int hi = Array.IndexOf(stdHndIdx, vk);
                        if (hi < 0) { skipped.Add(fileName + "（标准模式没有这个键的手部图）"); continue; }
                        if (ReplaceOverlayAsset(file, skin.imgDir, "standard/hand/" + hi)) imported.Add(baseName);
                        else skipped.Add(fileName + "（原图缺失或尺寸不符；新增按键需提供与同组图片同尺寸的整图）");
                    }
                    else if (stdKey)
                    {
                        int si = Array.IndexOf(stdKbIdx, vk);
                        if (si < 0) { skipped.Add(fileName + "（标准模式键位没有这个键）"); continue; }
                        if (ReplaceOverlayAsset(file, skin.imgDir, "standard/keyboard/" + si)) imported.Add(baseName);
                        else skipped.Add(fileName + "（原图缺失或尺寸不符；新增按键需提供与同组图片同尺寸的整图）");
                    }
                    else if (plainHand)
                    {
                        // As with the gamepad, the side comes from the arrays and the left array
                        // takes precedence.
                        int li = Array.IndexOf(leftIdx, vk), ri = Array.IndexOf(rightIdx, vk);
                        if (li < 0 && ri < 0) { skipped.Add(fileName + "（键盘模式这个键没有手部姿势图）"); continue; }
                        string rel = li >= 0 ? "keyboard/lefthand/" + li : "keyboard/righthand/" + ri;
                        if (ReplaceOverlayAsset(file, skin.imgDir, rel)) imported.Add(baseName);
                        else skipped.Add(fileName + "（原图缺失或尺寸不符；新增按键需提供与同组图片同尺寸的整图）");
                    }
                    else
                    {
                        // 裸名：键盘有就换键盘图，标准模式也有就一起换
                        bool any = false;
                        // A bare key name replaces the keyboard-mode image and also the
                        // standard-mode image when both layouts contain the key. The |= operator
                        // still calls ReplaceOverlayAsset on the second line even when any is
                        // already true.
                        int ki = Array.IndexOf(kbIdx, vk);
                        if (ki >= 0) any |= ReplaceOverlayAsset(file, skin.imgDir, "keyboard/keyboard/" + ki);
                        int si2 = Array.IndexOf(stdKbIdx, vk);
                        if (si2 >= 0) any |= ReplaceOverlayAsset(file, skin.imgDir, "standard/keyboard/" + si2);
                        if (any) imported.Add(baseName);
                        else skipped.Add(fileName + "（当前键位没有这个键）");
                    }
                    continue;
                }
                // 裸键名文件名（LB.png 之类）就是手柄键
                {
                    // Reached only when VkFromName did not give a positive code. For example,
                    // LB.png is treated as the gamepad's LB button effect.
                    int ki = GpBtnIndex(rest);
                    if (ki >= 0)
                    {
                        int gi2 = Array.IndexOf(gpKbIdx, ki);
                        if (gi2 < 0) { skipped.Add(fileName + "（当前键位没用到这个手柄键）"); continue; }
                        if (ReplaceOverlayAsset(file, skin.imgDir, "gamepad/keyboard/" + gi2)) imported.Add(baseName);
                        else skipped.Add(fileName + "（原图缺失或尺寸不符；新增按键需提供与同组图片同尺寸的整图）");
                        continue;
                    }
                }
                // Names that match no keyboard key or gamepad button are reported as unrecognised.
                skipped.Add(fileName + "（名字没认出来）");
            }

            // If nothing was replaced, the method fails: it lists the skipped names, or says there
            // were no images if none were found. assetVer and the runtime stay as they were.
            if (imported.Count == 0)
            {
                ret["ok"] = false;
                ret["msg"] = skipped.Count > 0
                    ? "没有可导入的图片。未识别: " + string.Join("、", skipped.ToArray())
                    : "文件夹里没有 png/jpg 图片";
                return ret;
            }

            // The asset version is bumped only when at least one image was replaced.
            // ApplyRuntime(true) then reapplies the skin.
            assetVer++;
            Log.W("导入素材: " + imported.Count + " 张 <- " + dir + (skipped.Count > 0 ? " 忽略: " + string.Join("、", skipped.ToArray()) : ""));
            ApplyRuntime(true);

            ret["ok"] = true;
            ret["count"] = imported.Count;
            ret["msg"] = "已替换 " + imported.Count + " 张: " + string.Join("、", imported.ToArray());
            // "skip" is present only when something was skipped, so callers must check that the
            // key exists.
            if (skipped.Count > 0) ret["skip"] = string.Join("、", skipped.ToArray());
            return ret;
        }

        // 导出"当前键位"的素材模板（当前皮肤每个按键图 + 使用说明 + 键位清单）
        private Dictionary<string, object> ExportAssetsTemplate()
        {
            // Returns "ok" plus "cancel", "msg" or "count". Each mode gets its own subfolder, and
            // file names are built from key names so that importing the folder unchanged maps back
            // to the same assets.
            var ret = new Dictionary<string, object>();
            IntPtr owner = this == null ? IntPtr.Zero : new WindowInteropHelper(this).Handle;
            string dir = FolderPicker.PickFolder(owner, "选择导出位置（素材模板将保存到这个文件夹）");
            if (dir == null) { ret["ok"] = false; ret["cancel"] = true; return ret; }
            if (skin == null || !skin.Exists()) { ret["ok"] = false; ret["msg"] = "当前没有可用皮肤"; return ret; }

            var cfg = AppEntry.Cfg;
            // 按模式分子文件夹导出：键鼠 / 键盘 / 手柄 / 数位板
            int count = 0;
            // Any exception while creating folders, copying or writing the text files aborts with
            // a failure result. Files written before the error stay in place, and Explorer is not
            // opened.
            try
            {
                string kmDir = Path.Combine(dir, "键鼠");
                string kbDir = Path.Combine(dir, "键盘");
                string gpDir = Path.Combine(dir, "手柄");
                string tbDir = Path.Combine(dir, "数位板");
                Directory.CreateDirectory(kmDir); Directory.CreateDirectory(kbDir);
                Directory.CreateDirectory(gpDir); Directory.CreateDirectory(tbDir);

                // Copies one skin asset if it exists, overwriting any file with the same name, and
                // increments the captured count only for copies actually made. Missing assets are
                // skipped silently.
                Action<string, string, string> cp = delegate(string rel, string subDir, string name)
                {
                    string src = SkinAbsPath(skin.imgDir, rel);
                    if (!File.Exists(src)) return;
                    File.Copy(src, Path.Combine(subDir, name), true);
                    count++;
                };

                int[] kbIdx = cfg.GetIntArray(cfg.keyboard, "keyboard", new int[0]);
                int[] leftIdx = cfg.GetIntArray(cfg.keyboard, "lefthand", new int[0]);
                int[] rightIdx = cfg.GetIntArray(cfg.keyboard, "righthand", new int[0]);
                int[] stdKbIdx = cfg.GetIntArray(cfg.standard, "keyboard", new int[0]);
                int[] stdHndIdx = cfg.GetIntArray(cfg.standard, "hand", new int[0]);
                int[] gpKbIdx = cfg.GetIntArray(cfg.gamepad, "keyboard", new int[0]);
                int[] gpLIdx = cfg.GetIntArray(cfg.gamepad, "lefthand", new int[0]);
                int[] gpRIdx = cfg.GetIntArray(cfg.gamepad, "righthand", new int[0]);

                // 键鼠 = 标准模式（按键效果 + 手）
                cp("standard/mousebg", kmDir, "bg.png");
                cp("standard/cat", kmDir, "cat.png");
                // The file name is the key name of the code at position i, the reverse of the
                // import lookup. If stdKbIdx[2] names key X, standard/keyboard/2 is written as
                // X.png.
                for (int i = 0; i < stdKbIdx.Length; i++) cp("standard/keyboard/" + i, kmDir, VkName(stdKbIdx[i]) + ".png");
                for (int i = 0; i < stdHndIdx.Length; i++) cp("standard/hand/" + i, kmDir, "手" + VkName(stdHndIdx[i]) + ".png");

                // 键盘
                cp("keyboard/bg", kbDir, "bg.png");
                cp("keyboard/cat", kbDir, "cat.png");
                for (int i = 0; i < kbIdx.Length; i++) cp("keyboard/keyboard/" + i, kbDir, VkName(kbIdx[i]) + ".png");
                // Left and right keyboard hands both use the 手 prefix. If a key is in both arrays,
                // the right-hand copy overwrites the left one.
                for (int i = 0; i < leftIdx.Length; i++) cp("keyboard/lefthand/" + i, kbDir, "手" + VkName(leftIdx[i]) + ".png");
                for (int i = 0; i < rightIdx.Length; i++) cp("keyboard/righthand/" + i, kbDir, "手" + VkName(rightIdx[i]) + ".png");

                // 手柄
                cp("gamepad/bg", gpDir, "bg.png");
                cp("gamepad/cat", gpDir, "cat.png");
                // GpNames has 14 entries. A config value outside 0 to 13 throws, and the outer
                // catch then fails the whole export.
                for (int i = 0; i < gpKbIdx.Length; i++) cp("gamepad/keyboard/" + i, gpDir, GpNames[gpKbIdx[i]] + ".png");
                for (int i = 0; i < gpLIdx.Length; i++) cp("gamepad/lefthand/" + i, gpDir, "手" + GpNames[gpLIdx[i]] + ".png");
                for (int i = 0; i < gpRIdx.Length; i++) cp("gamepad/righthand/" + i, gpDir, "手" + GpNames[gpRIdx[i]] + ".png");
                // Stick and arm images have fixed names and are not tied to any index array.
                cp("gamepad/left_stick", gpDir, "左摇杆.png");
                cp("gamepad/left_stick_down", gpDir, "左摇杆按下.png");
                cp("gamepad/right_stick", gpDir, "右摇杆.png");
                cp("gamepad/right_stick_down", gpDir, "右摇杆按下.png");
                cp("gamepad/arm_L", gpDir, "左手臂.png");
                cp("gamepad/arm_R", gpDir, "右手臂.png");

                // 数位板（背景 + 角色 + 数位板）
                cp("standard/tabletbg", tbDir, "bg.png");
                // The tablet folder reuses the standard-mode character image.
                cp("standard/cat", tbDir, "cat.png");
                cp("standard/tablet", tbDir, "数位板.png");
                cp("standard/tablet_left", tbDir, "左数位板.png");
                cp("standard/tablet_right", tbDir, "右数位板.png");

                File.WriteAllText(Path.Combine(dir, "说明.txt"), AssetsReadme, Encoding.UTF8);

                var list = new StringBuilder();
                list.Append("当前键位\r\n========\r\n");
                list.Append("（键位可在 设置面板 → 通用 → 键位编辑 里点击修改、新增、删除；\r\n");
                list.Append("  新增按键后，把对应键名的整画布图片放进模式文件夹再导入即可生效）\r\n\r\n");
                // If fmt is null, names come from VkName; any non-null fmt switches to GpNames,
                // and its text is not otherwise used. For example, title "  左手" with {0, 4} writes
                // "  左手（2）: A LB".
                Action<string, string, int[]> dump = delegate(string title, string fmt, int[] arr)
                {
                    var names = new List<string>();
                    foreach (int v in arr) names.Add(fmt == null ? VkName(v) : GpNames[v]);
                    list.Append(title).Append('（').Append(arr.Length).Append("）: ").Append(string.Join(" ", names.ToArray())).Append("\r\n");
                };
                list.Append("【键鼠】\r\n");
                // Standard-mode hand images are not listed separately; the title states that
                // keycaps and hands share one group.
                dump("  按键（键帽和手同组）", null, stdKbIdx);
                list.Append("【键盘】\r\n");
                dump("  按键效果", null, kbIdx);
                dump("  左手爪", null, leftIdx);
                dump("  右手爪", null, rightIdx);
                list.Append("【手柄】\r\n");
                dump("  按键效果", "gp", gpKbIdx);
                dump("  左手", "gp", gpLIdx);
                dump("  右手", "gp", gpRIdx);
                File.WriteAllText(Path.Combine(dir, "键位.txt"), list.ToString(), Encoding.UTF8);
            }
            catch (Exception ex2) { ret["ok"] = false; ret["msg"] = "导出失败: " + ex2.Message; return ret; }

            Log.W("导出素材模板: " + count + " 张 -> " + dir);
            // Failing to open Explorer is ignored, and the export still reports success.
            try { Process.Start("explorer.exe", dir); } catch { }
            ret["ok"] = true;
            ret["count"] = count;
            ret["msg"] = "已导出 " + count + " 张到: " + dir;
            return ret;
        }

        // ---------- AI 生图（后台线程） ----------

        // 轮询状态
        public string AiGenStatusJson()
        {
            // Returns a snapshot of the three shared fields for polling. A null message becomes
            // "". The image stays null until the first generation step has succeeded.
            var ser = new JavaScriptSerializer();
            var d = new Dictionary<string, object>();
            d["running"] = aiRunning;
            d["msg"] = aiMsg == null ? "" : aiMsg;
            d["image"] = aiImage;
            return ser.Serialize(d);
        }

        // 开始生成（prompt 非空就用），启动后台线程，立即返回
        public string StartAiGen(string prompt)
        {
            // Only one generation may run at a time. The caller gets a JSON error string, not an
            // exception.
            if (aiRunning) return "{\"ok\":false,\"msg\":\"正在生成中，请稍候\"}";
            string key = AppEntry.Cfg.GetNext<string>("ai_api_key", "").Trim();
            string model = AppEntry.Cfg.GetNext<string>("ai_model", "doubao-seedream-5-0-lite-260128").Trim();
            string comfy = AppEntry.Cfg.GetNext<string>("comfy_url", "").Trim();
            if (key.Length == 0) return "{\"ok\":false,\"msg\":\"请先填写 API Key（火山方舟控制台创建）\"}";
            // A non-empty prompt is trimmed and saved. Otherwise the previously saved prompt is
            // used, so passing null with a saved value still generates from that value.
            if (prompt != null && prompt.Trim().Length > 0) AppEntry.Cfg.SetNext("ai_prompt", prompt.Trim());
            string p = AppEntry.Cfg.GetNext<string>("ai_prompt", "").Trim();
            if (p.Length == 0) return "{\"ok\":false,\"msg\":\"请填写人物描述\"}";
            // Settings are saved before any work starts, so the prompt persists even if generation
            // fails.
            AppEntry.Cfg.Save();
            // These fields are set on the calling thread before the job is queued, so a poll
            // straight after this call already sees running.
            aiRunning = true;
            aiMsg = "正在调用云端 API 生成图片…（约 10-30 秒）";
            aiImage = null;

            // Each run gets a folder named after the current time, to the second. A failure to
            // create it is ignored here.
            string dir = Path.Combine(AppEntry.BaseDir, "generated", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            try { Directory.CreateDirectory(dir); } catch { }
            aiLastDir = dir;
            string png = Path.Combine(dir, "人物原图.png");

            // AiGen.Generate returns null on success or an error string otherwise. The key, model,
            // prompt and paths are captured before this point, so the job does not read config.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err = AiGen.Generate(key, model, p, png);
                // The image URL is relative, with the folder and file names percent-escaped for
                // use as a path.
                if (err == null) aiImage = "/gen/" + Uri.EscapeDataString(Path.GetFileName(dir)) + "/" + Uri.EscapeDataString("人物原图.png");

                // 第二步：配置了 ComfyUI 时做拆分；拆分失败时原图仍保留
                if (err == null && comfy.Length > 0)
                {
                    // If the saved image cannot be read back, the split is skipped without any
                    // error. err stays null and the final message reports completion.
                    byte[] raw = null;
                    try { raw = File.ReadAllBytes(png); } catch { }
                    if (raw != null)
                    {
                        // The callback sends split progress text straight to aiMsg. Only a
                        // non-null return replaces err.
                        string split = AiGen.SeeThroughSplit(comfy, raw, dir, delegate(string m) { aiMsg = m; });
                        if (split != null) err = split;
                    }
                }

                // There are three outcomes: full success, an image that exists but a split that
                // failed, or plain failure with the error text.
                if (err == null) aiMsg = "完成！已保存到: " + dir;
                else if (File.Exists(png)) aiMsg = "图片已保存，但拆分未完成：" + err + "（目录: " + dir + "）";
                else aiMsg = err;
                // Cleared after the final message is written, so a poll that sees running false
                // also sees the last message.
                aiRunning = false;
            });
            // Returns before the work finishes. Progress is reported through AiGenStatusJson.
            return "{\"ok\":true,\"msg\":\"已开始生成\"}";
        }

        // ---------- 事件 ----------

        // 拖动窗口并保存位置
        void OnTitleMouseDown(object o, MouseButtonEventArgs e)
        {
            // DragMove blocks until the mouse is released, so SavePos records the final position.
            // DragMove throws if the left button is not down, and that exception is swallowed.
            try { DragMove(); SavePos(); } catch { }
        }

        void OnLocationChanged(object sender, EventArgs e) { titleBar.SyncPos(); }
        void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            titleBar.SyncPos();
            // Besides moving the title bar, a size change queues a rebuild through
            // ScheduleResizeRebuild.
            ScheduleResizeRebuild();
        }

        // 主窗口可见性变化时同步标题栏显示 / 隐藏
        void OnCatVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The title bar is shown only when the window is visible and neither click_through nor
            // pet_mode is on; every other case hides it.
            if (IsVisible && !AppEntry.Cfg.GetNext<bool>("click_through", false) && !AppEntry.Cfg.GetNext<bool>("pet_mode", false)) titleBar.SafeShow();
            else titleBar.SafeHide();
        }

        void OnCatLoaded(object sender, RoutedEventArgs e)
        {
            // DPI 缩放变化时按新缩放重建
            try
            {
                PresentationSource src = PresentationSource.FromVisual(this);
                if (src != null && src.CompositionTarget != null)
                {
                    // M11 is the device scale factor; at 150% scaling it is 1.5.
                    double dpi = src.CompositionTarget.TransformToDevice.M11;
                    // Values of 0.1 or less are ignored, and changes smaller than 0.001 are
                    // treated as equal, so ApplyMode runs only on a real scale change.
                    if (dpi > 0.1 && Math.Abs(dpi - px) > 0.001)
                    {
                        px = dpi;
                        ApplyMode();
                    }
                }
            }
            catch { }
            // Window flags and pet mode are applied again on every load, after any DPI rebuild.
            ApplyWindowFlags();
            ApplyPetMode();
            // The l2dInited flag makes InitAsync run only once, even if Loaded fires more than
            // once.
            if (!l2dInited) { l2dInited = true; l2d.InitAsync(); } // Live2D 初始化
        }

        void OnCatRendering(object sender, EventArgs e)
        {
            // Window flags are applied again on each call of this handler.
            ApplyWindowFlags();
        }

        void OnCatClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close keeps this window instance alive, so its state and handlers
            // survive after it is hidden.
            e.Cancel = true;
            Hide();          // 关窗只是隐藏
        }
    }
}
