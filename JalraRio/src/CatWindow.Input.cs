/*
 * Turns each polled input snapshot into window behaviour. DetectSounds compares the snapshot with
 * the previous one to find newly pressed keys, mouse clicks and gamepad buttons, then updates the
 * press-order lists, the statistics, the typing-burst surprise and key or click sounds. PushLive2D
 * reads those press-order lists together with configuration, expression and command state, writes
 * everything into one compact JSON string, and sends it to l2d and the UI only when the text
 * changed. PushOverlayConfig builds the overlay image lists for the current mode in two URL forms.
 * OnInputChanged passes combo detection to the UI thread, where CheckCombos fires actions through
 * FireCombo and records commands into the sequence fields that PushLive2D emits.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;

namespace JalraRio
{
    public partial class CatWindow : Window
    {
        // 按键/鼠标/手柄输入 → 按下顺序、统计、连击与音效
        void DetectSounds(InputState st)
        {
            // dir is the sound subfolder for the current mode and is passed to the skin's sound
            // lookups when no separate pack is used.
            bool soundOn = AppEntry.Cfg.GetNext<bool>("sound_enable", true);
            string dir = ModeDir(AppEntry.Cfg.mode);

            // 新按下的键（本轮未曾按过）；本轮已不按的从 pressOrder 移除（下轮再按会排到末尾）
            List<ushort> newDown = new List<ushort>();
            // A key counts as newly pressed only if it was absent from the previous snapshot, so a
            // held key yields one entry rather than one per poll.
            foreach (ushort k in st.keysDown)
                if (!prevKeys.Contains(k)) newDown.Add(k);
            // prevKeys is replaced only after newDown has been computed; doing it first would make
            // every key look already held.
            prevKeys = new HashSet<ushort>(st.keysDown);

            // Remove then Add moves a re-pressed key to the end, so pressOrder stays ordered from
            // oldest to newest with no duplicates.
            foreach (ushort k in newDown) { pressOrder.Remove(k); pressOrder.Add(k); }
            pressOrder.RemoveAll(k => !st.keysDown.Contains(k));

            // 键盘连击：3 秒内 ≥40 次按键触发惊喜动画；按键数统计始终累加
            double nowMs = clock.Elapsed.TotalMilliseconds, tick = Environment.TickCount;
            // Each new press adds one timestamp for the burst window, which uses clock
            // milliseconds; the statistics receive Environment.TickCount instead.
            foreach (ushort k in newDown)
            { comboStamps.Add(nowMs); stats.CountKey(k, tick); }
            // Pruning runs before the count, so this is a sliding window: 40 presses spread over
            // 2.9 s trigger the surprise, while the same 40 spread over 3.1 s do not.
            comboStamps.RemoveAll(t => nowMs - t > 3000); // 3s 内 ≥40 次就触发
            if (comboStamps.Count >= 40)
            {
                // The surprise lasts 1600 ms, and clearing the stamps means 40 fresh presses are
                // needed to trigger it again.
                surpriseStart = nowMs; surpriseUntil = nowMs + 1600;
                comboStamps.Clear();
            }

            // 鼠标按下沿：统计点击 + 点击音效
            bool mL = st.mouseLeft && !prevMouseL, mR = st.mouseRight && !prevMouseR;
            // Both rising edges are computed before the previous flags are overwritten; pressing
            // both buttons in one poll still counts as a single mouse statistic.
            prevMouseL = st.mouseLeft; prevMouseR = st.mouseRight;
            if (mL || mR) stats.CountMouse(tick);

            // 手柄新按下的按钮 → 统计
            int newPad = st.gamepadOn ? (st.gamepadButtons & ~prevPad) : 0;
            // The mask holds bits that are set now but were clear in prevPad; with no gamepad it
            // is zero, so nothing is counted.
            if (newPad != 0)
                for (int i = 0; i < 14; i++)
                {
                    // Button indices 0 to 13 are turned into bit flags, and indices whose flag is
                    // 0 are skipped.
                    int flag = OverlayRenderer.XBtnToFlag(i);
                    if (flag != 0 && (newPad & flag) != 0) stats.CountPad(i, tick);
                }

            // 音效包：自选包存在则用它，否则用皮肤自带音
            string packDir = null;
            int total = 0;
            // Without a skin or renderer, total stays 0, which silences key sounds and also
            // disables the keyboard-sound fallback for clicks.
            if (skin != null && renderer != null)
            {
                string sp = AppEntry.Cfg.GetNext<string>("sound_pack", "skin");
                // Any value other than the literal skin names a folder under sounds. It is used
                // only if it holds at least one sound; otherwise the skin's own sounds for dir
                // apply.
                if (sp != "skin")
                {
                    string full = Path.Combine(AppEntry.BaseDir, "sounds", sp);
                    if (SoundHub.PackCount(full) > 0) packDir = full;
                }
                // total is the sound count of whichever source was chosen, and it later serves as
                // the modulus for cap indices.
                total = packDir != null ? SoundHub.PackCount(packDir) : skin.SoundCount(dir);
            }
            // In gamepad mode only this branch runs, so keyboard presses make no key sound there;
            // every other mode goes to the keyboard branch below.
            if (soundOn && skin != null && renderer != null && total > 0
                && AppEntry.Cfg.mode == "gamepad")
            {
                // 手柄：每个新按下的按钮播其对应键位的音
                // This uses the same edge mask as newPad, so holding a button plays its sound only
                // once.
                int gd = st.gamepadButtons & ~prevPad;
                if (gd != 0)
                {
                    // Scans the low 16 bits of the edge mask and asks the renderer for the cap of
                    // each single-bit flag; buttons with no cap (a negative index) stay silent.
                    for (int i = 0; i < 16; i++)
                    {
                        if ((gd & (1 << i)) == 0) continue;
                        int capi = renderer.PadCapIndexOf((ushort)(1 << i));
                        if (capi < 0) continue;
                        // The cap index wraps around the available sounds: with 5 sounds, cap 7
                        // plays sound 2.
                        string wav = packDir != null
                            ? SoundHub.PackSound(packDir, capi % total)
                            : skin.FindSound(dir, capi % total);
                        if (wav != null) sound.Play(wav);
                    }
                }
            }
            // 键盘/键鼠：每个新按下且有键帽的键播其对应键位的音
            else if (soundOn && skin != null && renderer != null && total > 0)
                foreach (ushort k in newDown)
                {
                    // Only keys that have a cap make a sound, and the wrap rule is the same as in
                    // the gamepad branch.
                    int capi = renderer.CapIndexOf(k);
                    if (capi < 0) continue;
                    string wav = packDir != null ? SoundHub.PackSound(packDir, capi % total) : skin.FindSound(dir, capi % total);
                    if (wav != null) sound.Play(wav);
                }
            // 点击 → PlayMouse（鼠标独立开关）：鼠标音效包存在则用它，否则随机取键盘音
            if (AppEntry.Cfg.GetNext<bool>("mouse_sound", true))
            {
                if (mL || mR)
                {
                    string wav = null;
                    // Any value other than kbd names a folder under sounds/mouse, and a random
                    // file from it is used when the folder holds any.
                    string mp = AppEntry.Cfg.GetNext<string>("mouse_sound_pack", "kbd");
                    if (mp != "kbd")
                    {
                        string dir2 = Path.Combine(AppEntry.BaseDir, "sounds", "mouse", mp);
                        int n = SoundHub.PackCount(dir2);
                        if (n > 0) wav = SoundHub.PackSound(dir2, rnd.Next(n));
                    }
                    // The fallback picks a random sound from the same source that key presses use;
                    // when total is 0 the click stays silent.
                    if (wav == null && total > 0)
                    {
                        int i = rnd.Next(total);
                        wav = packDir != null ? SoundHub.PackSound(packDir, i) : skin.FindSound(dir, i);
                    }
                    if (wav != null) sound.PlayMouse(wav);
                }
            }

            // 更新手柄按下顺序表（旧→新）
            if (st.gamepadOn)
            {
                // 刚按下的按钮挪到队尾；已松开的移除
                int np = st.gamepadButtons & ~prevPad;
                // Uses the same edge rule as newPad: newly pressed buttons move to the tail of
                // gpadOrder, which keeps the oldest-to-newest order that LastGpSlot relies on.
                for (int i = 0; i < 14; i++)
                {
                    int flag = OverlayRenderer.XBtnToFlag(i);
                    if (flag != 0 && (np & flag) != 0) { gpadOrder.Remove(i); gpadOrder.Add(i); }
                }
                // Buttons that are no longer held are dropped, so gpadOrder lists only buttons
                // pressed in this snapshot.
                gpadOrder.RemoveAll(b => (st.gamepadButtons & OverlayRenderer.XBtnToFlag(b)) == 0);
            }
            else
                gpadOrder.Clear();
            // prevPad is updated last because newPad, gd and np all need the previous mask; moving
            // this line earlier would make every one of those masks empty.
            prevPad = st.gamepadButtons;
        }

        // 最近按下且在键图里的键对应的槽值；无则 -1
        double LastKbSlot(Dictionary<ushort, double> map, InputState st)
        {
            // Walks pressOrder from newest to oldest and returns the slot of the first held key
            // found in map. For example, with A pressed before S and only A mapped, A's slot is
            // returned. The result is -1 when nothing matches.
            for (int i = pressOrder.Count - 1; i >= 0; i--)
            {
                double v;
                if (st.keysDown.Contains(pressOrder[i]) && map.TryGetValue(pressOrder[i], out v)) return v;
            }
            return -1;
        }
        double LastGpSlot(Dictionary<ushort, double> map)
        {
            // Walks gpadOrder from newest to oldest, looking up each button index cast to ushort,
            // and returns -1 when no listed button is mapped.
            for (int i = gpadOrder.Count - 1; i >= 0; i--)
            {
                double v;
                if (map.TryGetValue((ushort)gpadOrder[i], out v)) return v;
            }
            return -1;
        }

        /// <summary>
        /// Builds the whole state as a hand-written JSON object and sends it only when the text
        /// differs from the previous call.
        /// </summary>
        void PushLive2D(InputState st)
        {
            if (st == null) return;
            double now = clock.Elapsed.TotalMilliseconds;

            // 鼠标位置 → -1~1（猫所在屏幕归一化；缺省置中）
            double mx = 0, my = 0;
            // Maps the cursor to the range -1 to 1 across the screen that contains it. On a
            // 1920-wide screen starting at X 1920, mouseX 2880 gives 960*2/1920-1 = 0. Any
            // exception leaves the centred values 0, 0.
            try
            {
                System.Windows.Forms.Screen sc = System.Windows.Forms.Screen.FromPoint(
                    new System.Drawing.Point((int)st.mouseX, (int)st.mouseY));
                if (sc.Bounds.Width > 0) mx = (st.mouseX - sc.Bounds.X) * 2.0 / sc.Bounds.Width - 1;
                if (sc.Bounds.Height > 0) my = (st.mouseY - sc.Bounds.Y) * 2.0 / sc.Bounds.Height - 1;
            }
            catch { }

            // 左/右手对应的键（或手柄按钮）是否按下
            bool handD = false, rhandD = false;
            // In standard mode, handD is set from handKeys only when kbMap is empty, and rhandD
            // always stays 0. Gamepad mode reads hand button indices from config, and other modes
            // use leftKeys and rightKeys.
            if (AppEntry.Cfg.mode == "standard")
            {
                if (kbMap.Count == 0) // 无键图时退化为按键集合查
                {
                    foreach (ushort k in handKeys)
                        if (st.keysDown.Contains(k)) { handD = true; break; }
                }
            }
            else if (AppEntry.Cfg.mode == "gamepad")
            {
                int[] lh = AppEntry.Cfg.GetIntArray(AppEntry.Cfg.gamepad, "lefthand", new int[0]);
                int[] rh = AppEntry.Cfg.GetIntArray(AppEntry.Cfg.gamepad, "righthand", new int[0]);
                foreach (int b in lh) if ((st.gamepadButtons & OverlayRenderer.XBtnToFlag(b)) != 0) { handD = true; break; }
                foreach (int b in rh) if ((st.gamepadButtons & OverlayRenderer.XBtnToFlag(b)) != 0) { rhandD = true; break; }
            }
            else
            {
                foreach (ushort k in leftKeys)
                    if (st.keysDown.Contains(k)) { handD = true; break; }
                foreach (ushort k in rightKeys)
                    if (st.keysDown.Contains(k)) { rhandD = true; break; }
            }

            // 摇杆偏转幅度
            double sl = Math.Sqrt(st.stickLX * st.stickLX + st.stickLY * st.stickLY);
            // The stick magnitudes are compared with 0.15 further down to flag a deflected stick.
            double sr = Math.Sqrt(st.stickRX * st.stickRX + st.stickRY * st.stickRY);

            // Doubles go through F, so decimals use a dot regardless of the current culture;
            // booleans are written as 0 or 1.
            StringBuilder sb = new StringBuilder(160);
            sb.Append("{\"mx\":").Append(F(mx)).Append(",\"my\":").Append(F(my));
            sb.Append(",\"ml\":").Append(st.mouseLeft ? 1 : 0).Append(",\"mr\":").Append(st.mouseRight ? 1 : 0);
            sb.Append(",\"ms\":").Append(st.mouseSide ? 1 : 0);
            sb.Append(",\"lhd\":").Append(handD ? 1 : 0).Append(",\"rhd\":").Append(rhandD ? 1 : 0);
            sb.Append(",\"gp\":").Append(st.gamepadOn ? 1 : 0);
            sb.Append(",\"lx\":").Append(F(st.stickLX)).Append(",\"ly\":").Append(F(st.stickLY));
            sb.Append(",\"rx\":").Append(F(st.stickRX)).Append(",\"ry\":").Append(F(st.stickRY));
            sb.Append(",\"sld\":").Append((st.gamepadButtons & 0x40) != 0 ? 1 : 0);
            sb.Append(",\"srd\":").Append((st.gamepadButtons & 0x80) != 0 ? 1 : 0);
            sb.Append(",\"ssl\":").Append(sl > 0.15 ? 1 : 0);
            sb.Append(",\"ssr\":").Append(sr > 0.15 ? 1 : 0);
            sb.Append(",\"gb\":").Append(st.gamepadButtons);
            // fc is -1 when no renderer exists.
            sb.Append(",\"fc\":").Append(renderer != null ? renderer.CurrentFace : -1);
            sb.Append(",\"sl\":").Append(F(sleepLevel));
            sb.Append(",\"ex\":").Append(exId);
            // Elapsed times are floored to multiples of 50 ms, so 1234 becomes 1200. The JSON
            // therefore changes at most once per 50 ms step, and the duplicate check below skips
            // the calls in between. xs and xd appear only while exId is non-negative.
            if (exId >= 0) sb.Append(",\"xs\":").Append((int)(now - exStart) / 50 * 50).Append(",\"xd\":").Append((int)exDur);
            // 连击惊喜动画：已播时长 + 总时长
            if (now < surpriseUntil)
                sb.Append(",\"sx\":").Append((int)(now - surpriseStart) / 50 * 50).Append(",\"sc\":").Append((int)(surpriseUntil - surpriseStart));
            // 鼠标镜像 / 跟随灵敏度
            sb.Append(",\"mm\":").Append(AppEntry.Cfg.GetNext<bool>("mouse_mirror", false) ? 1 : 0);
            // The speed is clamped to 0..100 and mapped linearly: 40 gives 0.95 - 0.2 = 0.75, so
            // values run from 0.95 at 0 down to 0.45 at 100.
            sb.Append(",\"md\":").Append(F(0.95 - Math.Max(0, Math.Min(100, AppEntry.Cfg.GetNext<int>("mouse_speed", 40))) * 0.005));
            // 连击统计
            sb.Append(",\"cm\":").Append(stats.ComboNow()).Append(",\"cb\":").Append(stats.BestComboToday());
            sb.Append(",\"cfx\":").Append(AppEntry.Cfg.GetNext<bool>("combo_fx", true) ? 1 : 0);
            sb.Append(",\"csx\":").Append(AppEntry.Cfg.GetNext<bool>("combo_show", true) ? 1 : 0);
            sb.Append(",\"cv\":").Append(cfgVer);
            // 一次性指令（二次元窗口按序号去重执行）
            // cmd 名：expr/motion/lock/exprN/exprclr
            sb.Append(",\"cs\":").Append(cmdSeq).Append(",\"cc\":\"").Append(cmdName).Append("\",\"ca\":").Append(cmdArg).Append(",\"cn\":").Append(JsonStr(cmdArgStr));
            // 当前按住的键（旧→新；表情独占键除外）
            sb.Append(",\"ks\":[");
            bool ksFirst = true;
            // Lists held keys in press order, leaving out keys reserved by an active expression
            // combo; ksFirst keeps a comma from appearing before the first entry.
            foreach (ushort k in pressOrder)
                if (st.keysDown.Contains(k) && !exprBlockKeys.Contains(k))
                { if (!ksFirst) sb.Append(','); sb.Append(k); ksFirst = false; }
            sb.Append(']');
            // 键盘/手柄：取最近按下且在键图里的那颗；左右半各自独立
            double kbSlot = -1, kbSlotL = -1, kbSlotR = -1;
            // In keyboard and gamepad modes the left and right halves are resolved separately. A
            // test slot for a half overrides live input for that half while it is non-negative and
            // now is before kbTestUntil.
            if (AppEntry.Cfg.mode == "keyboard" || AppEntry.Cfg.mode == "gamepad")
            {
                bool gp = AppEntry.Cfg.mode == "gamepad";
                bool tL = kbTestSlotL >= 0 && now < kbTestUntil;
                bool tR = kbTestSlotR >= 0 && now < kbTestUntil;
                bool tB = kbTestSlot >= 0 && now < kbTestUntil;
                // 左半：试按 > 左图最近
                if (tL) kbSlotL = kbTestSlotL;
                else kbSlotL = gp ? LastGpSlot(kbMapGL) : LastKbSlot(kbMapL, st);
                // 右半同理
                if (tR) kbSlotR = kbTestSlotR;
                else kbSlotR = gp ? LastGpSlot(kbMapGR) : LastKbSlot(kbMapR, st);
                // 全局字段 kb：试按（左 > 右 > 合并）> 最近按下的键
                if (tL) kbSlot = kbTestSlotL;
                else if (tR) kbSlot = kbTestSlotR;
                else if (tB) kbSlot = kbTestSlot;
                else if (gp)
                {
                    // With no test slot active, the left gamepad map is checked first and the
                    // right map only when the left finds nothing.
                    kbSlot = LastGpSlot(kbMapGL); // 先左
                    if (kbSlot < 0) kbSlot = LastGpSlot(kbMapGR); // 再退到右
                }
                else
                {
                    // 从新到旧扫描 pressOrder，依次查左图、右图、合并键图
                    kbSlot = -1;
                    // For each key in pressOrder, newest first, the left, right and merged maps
                    // are checked in that order, and the first hit wins.
                    for (int i = pressOrder.Count - 1; i >= 0; i--)
                    {
                        double v;
                        if (kbMapL.TryGetValue(pressOrder[i], out v)) { kbSlot = v; break; }
                        if (kbMapR.TryGetValue(pressOrder[i], out v)) { kbSlot = v; break; }
                        if (kbMap.TryGetValue(pressOrder[i], out v)) { kbSlot = v; break; }
                    }
                }
            }
            else if (kbTestSlot >= 0 && now < kbTestUntil)
                kbSlot = kbTestSlot;
            else
                for (int i = pressOrder.Count - 1; i >= 0; i--)
                {
                    double v;
                    // Other modes use only the merged map, and any unexpired kbTestSlot takes
                    // precedence over it.
                    if (kbMap.TryGetValue(pressOrder[i], out v)) { kbSlot = v; break; }
                }
            // The 0.### format keeps up to three decimals in invariant culture, so -1 prints as -1
            // and 2.5 as 2.5.
            sb.Append(",\"kb\":").Append(kbSlot.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(",\"kbL\":").Append(kbSlotL.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(",\"kbR\":").Append(kbSlotR.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(",\"led\":").Append(AppEntry.Cfg.GetNext<bool>("l2d_key_led", true) ? 1 : 0);
            // LED 灯光颜色/效果（白名单外回退默认）
            string lc = AppEntry.Cfg.GetNext<string>("l2d_led_color", "warm");
            // Only names found in LedColors and LedFxs reach the JSON; anything else becomes warm
            // or steady.
            if (!LedColors.Contains(lc)) lc = "warm";
            string lf = AppEntry.Cfg.GetNext<string>("l2d_led_fx", "steady");
            if (!LedFxs.Contains(lf)) lf = "steady";
            sb.Append(",\"lc\":\"").Append(lc).Append("\",\"lf\":\"").Append(lf).Append("\"");
            sb.Append('}');

            string json = sb.ToString();
            // lastPush is updated even while the window is hidden. A state computed then is not
            // sent again after the window becomes visible until the JSON changes. The UI copy is
            // refreshed regardless of visibility.
            if (json == lastPush) return; // 无变化不发
            lastPush = json;
            if (l2d.VisibleNow) l2d.Push(json); // 窗口不可见时不推送
            if (ui != null) ui.StateJson = json;
        }

        /// <summary>
        /// Rounds to three decimals and formats in invariant culture: 0.12345 becomes 0.123, and
        /// -0.5 stays -0.5.
        /// </summary>
        static string F(double v) { return Math.Round(v, 3).ToString(CultureInfo.InvariantCulture); }

        // 覆盖层配置：推给二次元窗口（WebView 虚拟主机地址）与局域网 UI（相对路径）
        void PushOverlayConfig(string dir)
        {
            // Nothing is sent without a skin. Two lists are built in parallel from the same files,
            // one using the web view base path and one using the relative path for the LAN UI.
            if (skin == null) return;
            AppConfig c = AppEntry.Cfg;
            string m = c.mode;
            string wvBase = "https://zhuobassets/" + Uri.EscapeDataString(skin.name) + "/img/";
            string brBase = "/skins/" + Uri.EscapeDataString(skin.name) + "/img/";
            List<string> wvItems = new List<string>(), brItems = new List<string>();
            // Gamepad entries store a button index converted to a bit flag, while keyboard and
            // standard entries store the key code directly. Entries from the keyboard list are
            // marked as non-hand, and entries from the hand lists as hand.
            if (m == "gamepad")
            {
                int[] kb = c.GetIntArray(c.gamepad, "keyboard", new int[0]);
                int[] lh = c.GetIntArray(c.gamepad, "lefthand", new int[0]);
                int[] rh = c.GetIntArray(c.gamepad, "righthand", new int[0]);
                for (int i = 0; i < kb.Length; i++)
                    AddOverlayItem(wvItems, brItems, wvBase, brBase, dir + "/keyboard/" + i, OverlayRenderer.XBtnToFlag(kb[i]), true, false);
                for (int i = 0; i < lh.Length; i++)
                    AddOverlayItem(wvItems, brItems, wvBase, brBase, dir + "/lefthand/" + i, OverlayRenderer.XBtnToFlag(lh[i]), true, true);
                for (int i = 0; i < rh.Length; i++)
                    AddOverlayItem(wvItems, brItems, wvBase, brBase, dir + "/righthand/" + i, OverlayRenderer.XBtnToFlag(rh[i]), true, true);
            }
            else if (m == "keyboard")
            {
                int[] kb = c.GetIntArray(c.keyboard, "keyboard", new int[0]);
                int[] lh = c.GetIntArray(c.keyboard, "lefthand", new int[0]);
                int[] rh = c.GetIntArray(c.keyboard, "righthand", new int[0]);
                for (int i = 0; i < kb.Length; i++)
                    AddOverlayItem(wvItems, brItems, wvBase, brBase, dir + "/keyboard/" + i, (ushort)kb[i], false, false);
                for (int i = 0; i < lh.Length; i++)
                    AddOverlayItem(wvItems, brItems, wvBase, brBase, dir + "/lefthand/" + i, (ushort)lh[i], false, true);
                for (int i = 0; i < rh.Length; i++)
                    AddOverlayItem(wvItems, brItems, wvBase, brBase, dir + "/righthand/" + i, (ushort)rh[i], false, true);
            }
            else
            {
                int[] kb = c.GetIntArray(c.standard, "keyboard", new int[0]);
                int[] hd = c.GetIntArray(c.standard, "hand", new int[0]);
                for (int i = 0; i < kb.Length; i++)
                    AddOverlayItem(wvItems, brItems, wvBase, brBase, dir + "/keyboard/" + i, (ushort)kb[i], false, false);
                for (int i = 0; i < hd.Length; i++)
                    AddOverlayItem(wvItems, brItems, wvBase, brBase, dir + "/hand/" + i, (ushort)hd[i], false, true);
            }
            List<string> wvFaces = new List<string>(), brFaces = new List<string>();
            // Up to four face images are listed, each only if its png exists under the skin's
            // image folder. Slashes become the platform separator for the file check but stay as
            // slashes in URLs.
            for (int hi = 0; hi < 4; hi++)
            {
                string rel = dir + "/face/" + hi;
                string hp = Path.Combine(skin.imgDir, rel.Replace('/', Path.DirectorySeparatorChar) + ".png");
                if (File.Exists(hp))
                {
                    wvFaces.Add("\"" + wvBase + rel + ".png?v=" + assetVer + "\"");
                    brFaces.Add("\"" + brBase + rel + ".png?v=" + assetVer + "\"");
                }
            }
            // The web view receives its list directly; the LAN version is kept in petOverlayJson
            // and handed to the UI when one exists.
            l2d.SetOverlay(BuildOverlayJson(m, wvItems, wvFaces));
            l2d.SetDiy(DiyJson());
            petOverlayJson = BuildOverlayJson(m, brItems, brFaces);
            if (ui != null) ui.OverlayJson = petOverlayJson;
            Log.W("覆盖层配置: mode=" + m + " items=" + wvItems.Count + " faces=" + wvFaces.Count);
        }

        // keyboard 模式下 capAlways=1
        static string BuildOverlayJson(string m, List<string> items, List<string> faces)
        {
            // Item and face strings are already JSON fragments, so they are joined with commas and
            // inserted without further quoting.
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"capAlways\":").Append(m == "keyboard" ? 1 : 0);
            sb.Append(",\"items\":[").Append(string.Join(",", items.ToArray())).Append("]");
            sb.Append(",\"faces\":[").Append(string.Join(",", faces.ToArray())).Append("]}");
            return sb.ToString();
        }

        void AddOverlayItem(List<string> wvItems, List<string> brItems, string wvBase, string brBase,
            string rel, ushort v, bool gamepad, bool hand)
        {
            // Entries with code 0 or a missing image are skipped. Because rel already contains the
            // config index, later entries keep their own file names even when earlier ones are
            // skipped.
            if (v == 0) return;
            string p = Path.Combine(skin.imgDir, rel.Replace('/', Path.DirectorySeparatorChar) + ".png");
            if (!File.Exists(p)) return;
            wvItems.Add(OverlayItemJson(wvBase, rel, v, gamepad, hand));
            brItems.Add(OverlayItemJson(brBase, rel, v, gamepad, hand));
        }
        static string OverlayItemJson(string baseu, string rel, ushort v, bool gamepad, bool hand)
        {
            // The v query parameter carries assetVer, so a new asset version produces new URLs; g
            // and k are 1 or 0 for gamepad and hand.
            return "{\"u\":\"" + baseu + rel + ".png?v=" + assetVer + "\",\"v\":" + v +
                   ",\"g\":" + (gamepad ? 1 : 0) + ",\"k\":" + (hand ? 1 : 0) + "}";
        }

        // ---- 按键组合（刚按下才触发；长组合优先）----
        void OnInputChanged()
        {
            if (!input.LocalInput) return; // 只处理本机输入
            // 表情独占键在输入线程里同步更新，组合判定交给 UI 线程
            try { SyncExprBlock(input.State); } catch { }
            // The lambda reads input.State when it runs on the UI thread, so it sees the state at
            // that moment, which may be newer than the state that raised this event.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => CheckCombos(input.State)));
        }

        // 表情组合独占：组合整体按住期间这些键不出现在推送的按键列表里；任一键松开即解除
        // （两条线程都会读这个集合，所以解除时换一个新的空集合，不在原集合上 Clear）
        void SyncExprBlock(InputState s)
        {
            // Works in two steps. First it releases the current block when any of its keys is up.
            // Then, if nothing is blocked, it blocks the first expression combo whose keys are all
            // held. Combos that are null, empty or a single 0 are ignored.
            if (s == null) return;
            if (exprBlockKeys.Count > 0)
            { bool allDown = true; foreach (ushort k in exprBlockKeys) if (!s.keysDown.Contains(k)) { allDown = false; break; } if (!allDown) exprBlockKeys = new HashSet<ushort>(); }
            if (exprBlockKeys.Count == 0)
                for (int i = 0; i < comboExpr.Count; i++)
                {
                    ushort[] ck = comboExpr[i];
                    if (ck == null || ck.Length == 0 || (ck.Length == 1 && ck[0] == 0)) continue;
                    bool all = true; foreach (ushort k in ck) if (!s.keysDown.Contains(k)) { all = false; break; }
                    if (all) { exprBlockKeys = new HashSet<ushort>(ck); break; }
                }
        }

        void CheckCombos(InputState s)
        {
            // Repeats the release step of SyncExprBlock, so a block whose keys were let go is also
            // lifted on the UI thread.
            if (s == null) return;
            if (exprBlockKeys.Count > 0)
            { bool allDown = true; foreach (ushort k in exprBlockKeys) if (!s.keysDown.Contains(k)) { allDown = false; break; } if (!allDown) exprBlockKeys = new HashSet<ushort>(); }
            // Collects every combo under a name whose prefix selects its action: at most four
            // faces, then expressions, motions, locks, mode switches and two fixed two-key combos.
            List<KeyValuePair<string, ushort[]>> all = new List<KeyValuePair<string, ushort[]>>();
            for (int i = 0; i < comboFace.Count && i < 4; i++)
                all.Add(new KeyValuePair<string, ushort[]>("face" + i, comboFace[i]));
            for (int i = 0; i < comboExpr.Count; i++)
                all.Add(new KeyValuePair<string, ushort[]>("expr" + i, comboExpr[i]));
            for (int i = 0; i < comboMotion.Count; i++)
                all.Add(new KeyValuePair<string, ushort[]>("motion" + i, comboMotion[i]));
            for (int i = 0; i < comboLock.Count; i++)
                all.Add(new KeyValuePair<string, ushort[]>("lock" + i, comboLock[i]));
            for (int i = 0; i < ModeCombos.Length; i++)
                all.Add(new KeyValuePair<string, ushort[]>("mode" + i, ModeCombos[i]));
            all.Add(new KeyValuePair<string, ushort[]>("clearface", new ushort[] { 17, 222 }));
            all.Add(new KeyValuePair<string, ushort[]>("exprclr", new ushort[] { 17, 192 })); // 左Ctrl + ` = 清表情
            // 长组合优先；同键数按类别排序
            all.Sort((a, b) =>
            {
                // Combos are ordered by key count, longest first, with ties broken by category.
                // exprclr counts as an expression, and clearface sorts last among combos of equal
                // length.
                int c = b.Value.Length.CompareTo(a.Value.Length);
                if (c != 0) return c;
                return ComboCatOrder(a.Key).CompareTo(ComboCatOrder(b.Key));
            });
            List<ushort[]> firedDown = new List<ushort[]>();
            foreach (var kv in all)
            {
                // A combo is down only when all of its keys are held. A missing comboState entry
                // reads as false, so a combo fires on the first poll in which it is fully held.
                bool down = true;
                foreach (ushort k in kv.Value)
                    if (!s.keysDown.Contains(k)) { down = false; break; }
                bool was;
                comboState.TryGetValue(kv.Key, out was);
                if (down && !was)
                {
                    // 嵌套压制：已触发更长组合（键全落在本组合内）→ 跳过本组合（仍更新状态）
                    bool suppressed = false;
                    // A newly down combo is suppressed when all of its keys belong to a combo
                    // already fired in this call. Pressing the keys of a three-key combo that
                    // contains a two-key combo fires only the three-key one.
                    for (int i = 0; i < firedDown.Count; i++)
                        if (IsSubset(kv.Value, firedDown[i])) { suppressed = true; break; }
                    if (!suppressed)
                    {
                        FireCombo(kv.Key);
                        firedDown.Add(kv.Value);
                    }
                }
                // State is stored even for suppressed combos, so the shorter combo does not fire
                // later while its keys stay held; it has to be released and pressed again.
                comboState[kv.Key] = down;
            }
        }

        // 同键数按类优先：表情=0 > 翻脸=1 > 随机动作=2 > 姿态锁=3 > 模式切换=4
        static int ComboCatOrder(string k)
        {
            // exprclr also returns 0 here because it starts with expr, while clearface falls
            // through to 5.
            if (k.StartsWith("expr")) return 0;
            if (k.StartsWith("face")) return 1;
            if (k.StartsWith("motion")) return 2;
            if (k.StartsWith("lock")) return 3;
            if (k.StartsWith("mode")) return 4;
            return 5;
        }
        // 子集判定：small 全部键都出现在 big
        static bool IsSubset(ushort[] small, ushort[] big)
        {
            // Null arrays never count as a subset, and an empty small array counts as a subset of
            // any array.
            if (small == null || big == null) return false;
            for (int i = 0; i < small.Length; i++)
            {
                bool found = false;
                for (int j = 0; j < big.Length; j++)
                    if (big[j] == small[i]) { found = true; break; }
                if (!found) return false;
            }
            return true;
        }

        void FireCombo(string name)
        {
            // Exact names are checked before prefixes, and exprclr has to stay ahead of the expr
            // branch.
            if (name == "clearface")
            {
                if (renderer != null) renderer.CurrentFace = -1;
            }
            else if (name.StartsWith("face"))
            {
                int i;
                // The text after face is parsed as the index and goes straight to the renderer;
                // clearface sets -1 instead.
                if (int.TryParse(name.Substring(4), out i) && renderer != null)
                    renderer.CurrentFace = i;
            }
            else if (name == "exprclr")
            {
                // Each l2d command is also recorded, so the next pushed state carries it under a
                // new sequence number.
                l2d.CmdStr("exprclr", "");
                RecordCmdStr("exprclr", "");
                curExpr = "";
            }
            else if (name.StartsWith("expr"))
            {
                int i;
                if (int.TryParse(name.Substring(4), out i))
                {
                    // 同一表情再按一次则清除；无表情名时退回按序号的 expr 指令
                    var list = ModelExprList();
                    // The name is used only when the model's expression list has an entry at i
                    // with a name key; otherwise the numeric expr command is sent.
                    string en = list != null && i >= 0 && i < list.Count && list[i] != null && list[i].ContainsKey("name")
                        ? Convert.ToString(list[i]["name"]) : null;
                    if (!string.IsNullOrEmpty(en))
                    {
                        // Pressing the active expression again clears it. A different expression
                        // replaces it and reserves its combo keys from the pushed key list while
                        // they are held.
                        if (en == curExpr) { l2d.CmdStr("exprclr", ""); RecordCmdStr("exprclr", ""); curExpr = ""; }
                        else
                        {
                            l2d.CmdStr("exprN", en); RecordCmdStr("exprN", en); curExpr = en;
                            // 组合按住期间独占这些键
                            if (i >= 0 && i < comboExpr.Count) exprBlockKeys = new HashSet<ushort>(comboExpr[i]);
                        }
                    }
                    else { l2d.Cmd("expr", i); RecordCmd("expr", i); }
                }
            }
            else if (name.StartsWith("motion"))
            {
                int i;
                // motion has six letters, so its index starts at offset 6; lock and mode use
                // offset 4.
                if (int.TryParse(name.Substring(6), out i)) { l2d.Cmd("motion", i); RecordCmd("motion", i); }
            }
            else if (name.StartsWith("lock"))
            {
                int i;
                if (int.TryParse(name.Substring(4), out i)) { l2d.Cmd("lock", i); RecordCmd("lock", i); }
            }
            else if (name.StartsWith("mode"))
            {
                int i; if (int.TryParse(name.Substring(4), out i))
                {
                    // Mode indices follow ModeCombos: 0 → standard, 1 → keyboard and 2 → gamepad.
                    // Any other index selects tablet.
                    string mm = i == 2 ? "gamepad" : i == 1 ? "keyboard" : i == 0 ? "standard" : "tablet";
                    SetMode(mm);
                }
            }
        }

        // 记录一次性指令，随状态推给二次元窗口
        void RecordCmd(string c, int a) { cmdSeq++; cmdName = c; cmdArg = a; cmdArgStr = ""; }
        /// <summary>
        /// Each record increments cmdSeq and resets the other argument field. A numeric command
        /// therefore carries an empty string and a named command carries 0, and a null name becomes
        /// empty.
        /// </summary>
        void RecordCmdStr(string c, string a) { cmdSeq++; cmdName = c; cmdArg = 0; cmdArgStr = a ?? ""; }
    }
}
