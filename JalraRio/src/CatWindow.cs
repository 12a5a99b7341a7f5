/*
 * Hosts a borderless, transparent, always-available desktop-pet window that combines skin image
 * layers from an OverlayRenderer with a Live2D control, driven by input, sound, stats, danmaku,
 * network and a local UI server created in the constructor. The constructor reads window size,
 * position and flags from AppEntry.Cfg, mounts the skin, wires hub events to handlers and starts a
 * frame timer whose rate comes from config. Skin loading flows into keymap loading, renderer
 * mounting and ApplyMode, which rebuilds the layers for the current mode and decides whether a
 * Live2D model is shown. Helpers build escaped JSON for the pet model and locate or clean model
 * asset names.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;
using System.Collections.Generic;
using System.Media;
using System.Web.Script.Serialization;
using System.Text;
using Microsoft.Win32;

namespace JalraRio
{
    public partial class CatWindow : Window
    {
        /// <summary>
        /// Win32 calls for reading and writing a window's extended style bits, used with
        /// GWL_EXSTYLE below.
        /// </summary>
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr h, int i, int v);
        const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Standard extended-style flags: WS_EX_TRANSPARENT lets mouse input fall through the
        /// window, and WS_EX_TOOLWINDOW keeps a window out of the Alt+Tab list.
        /// </summary>
        const int WS_EX_TRANSPARENT = 0x20;
        const int WS_EX_TOOLWINDOW = 0x80;

        /// <summary>
        /// Plain-text help for replacing skin images, kept as a single string with CRLF line
        /// breaks.
        /// </summary>
        const string AssetsReadme = "素材替换说明\r\n============\r\n\r\n本文件夹按模式分成 4 个子文件夹，改哪个模式就进哪个文件夹：\r\n  键鼠/     键鼠模式（鼠标+键盘）\r\n  键盘/     键盘模式\r\n  手柄/     手柄模式\r\n  数位板/   数位板模式\r\n\r\n改好后：设置面板 → 皮肤 → 导入素材图片，选中本文件夹即可\r\n（只改了一个模式的话，直接选中那个模式文件夹也行）\r\n\r\n【懒人平铺法】不想分子文件夹的话，把图全放一个文件夹里直接导入：\r\n- Q.png            键盘+键鼠两个模式的 Q 按键效果一起换\r\n- 手Q.png          键鼠模式的手部姿势\r\n- 左手U.png        键盘模式的爪子（右手Q.png 同理，左右写反会自动对号）\r\n- LB.png           手柄按键效果（LB RB BACK START 等手柄专用键名）\r\n- 手柄A.png        手柄按键效果；手柄手A.png 手柄的手\r\n- bg.png / cat.png  背景整图 / 角色整图（所有模式共用）\r\n- 标准Q.png / 标准手Q.png   只换键鼠模式；标准bg / 手柄bg / 手柄猫 指定模式\r\n（注意：A B X Y 和键盘字母同名，裸名 A.png 算键盘的 A；手柄请写 手柄A.png）\r\n\r\n【键鼠/ 文件夹】\r\n- bg.png / cat.png     背景整图 / 角色整图\r\n- Q.png                按键按下效果\r\n                      （Esc 1~5 Tab Q W E R Shift A S D F Ctrl Z X C V Alt Space）\r\n- 手Q.png              按键时的手部姿势（按键效果图前面多个手字）\r\n\r\n【键盘/ 文件夹】\r\n- bg.png / cat.png     背景整图 / 角色整图\r\n- Q.png                按键按下效果（Q W E R A S D F Z X C V Space）\r\n- 手Q.png              按键时的猫爪（自动放到正确的那只手，不用管左右）\r\n\r\n【手柄/ 文件夹】\r\n- bg.png / cat.png     背景整图 / 角色整图\r\n- A.png                按键按下效果\r\n                      （A B X Y LB RB BACK START UP DOWN LEFT RIGHT）\r\n- 手A.png              按键时的手（自动定位左右手）\r\n- 左摇杆.png / 右摇杆.png            摇杆\r\n- 左摇杆按下.png / 右摇杆按下.png    摇杆按下\r\n- 左手臂.png / 右手臂.png            手臂\r\n\r\n【数位板/ 文件夹】\r\n- bg.png               背景整图\r\n- cat.png              角色整图（和键鼠模式共用同一张）\r\n- 数位板.png           平时显示的数位板\r\n- 左数位板.png / 右数位板.png        按键时的数位板\r\n\r\n键名写法：字母数字直接写；空格=Space、回车=Enter、Esc、Tab、Shift、Ctrl、\r\nAlt、F1~F12、; = , - . / ` [ ] ' \\（也接受中文：空格 回车 分号 逗号 句号）\r\n\r\n提示：\r\n- 按键效果图只需画按键本身的小图（透明背景 PNG），自动贴到按键位置\r\n- 手/摇杆/手臂/数位板图建议保持导出时的尺寸；其他尺寸会自动缩放定位\r\n- 不需要改的图直接删掉，导入时只认文件夹里存在的图\r\n- 键位清单见同目录 键位.txt；想增删改键位去 设置面板 → 通用 → 键位编辑\r\n  改单张图也可在 设置面板 → 键位编辑 →「图片」视图 点「换图」直接上传\r\n";

        // ===== 桌宠/皮肤 =====
        Grid root;
        /// <summary>
        /// Current skin. It is null when neither the configured skin nor any listed skin exists.
        /// </summary>
        Skin skin;
        OverlayRenderer renderer;
        /// <summary>
        /// Bottom and top canvases taken from the renderer. MountRenderer stacks the Live2D control
        /// between them.
        /// </summary>
        Canvas rendererCanvas, rendererTopCanvas;
        UIElement l2dControl;

        // ===== 按键驱动 =====

        DispatcherTimer timer;
        InputHub input;
        SoundHub sound;
        StatsHub stats;
        DanmakuHub danmaku;
        BiliDanmaku bili;
        BiliOpenLive obili;
        /// <summary>
        /// dmRuleLastMs is indexed in step with dmRules, one timestamp per rule.
        /// </summary>
        List<Dictionary<string, object>> dmRules;   // 弹幕规则
        double[] dmRuleLastMs;                      // 每条规则上次触发时间
        Queue<string> dmRecent;                     // 弹幕红温分析最近文本
        object dmLock;
        NetSync net;
        Live2DHost l2d;
        UiServer ui;
        WebSettingsWindow webSettings;
        DiyEditorWindow diyEditor;
        volatile bool aiRunning;
        volatile string aiMsg;
        volatile string aiImage;
        string aiLastDir;
        TitleBarWindow titleBar;
        System.Windows.Forms.NotifyIcon tray;
        string cmdName = "";
        int cmdArg, cmdSeq;
        string cmdArgStr = "";
        int cfgVer;
        /// <summary>
        /// Key-combo lists for the current mode, re-parsed by ApplyMode on every mode or config
        /// apply.
        /// </summary>
        List<ushort[]> comboFace = new List<ushort[]>(), comboExpr = new List<ushort[]>(), comboMotion = new List<ushort[]>(), comboLock = new List<ushort[]>();
        volatile string curExpr = "";
        HashSet<ushort> exprBlockKeys = new HashSet<ushort>();
        /// <summary>
        /// Per-mode key sets filled by ApplyMode. Left and right sets stay empty in gamepad mode,
        /// and handKeys is filled only in standard mode.
        /// </summary>
        HashSet<ushort> leftKeys = new HashSet<ushort>(), rightKeys = new HashSet<ushort>(), handKeys = new HashSet<ushort>();
        Dictionary<string, bool> comboState = new Dictionary<string, bool>();
        double kbTestSlot = -1, kbTestSlotL = -1, kbTestSlotR = -1, kbTestUntil;
        /// <summary>
        /// Virtual-key to Z-value maps read from l2d_keymap.json. Values are limited to 0..22 and
        /// rounded to two decimals by ParseKbMap.
        /// </summary>
        Dictionary<ushort, double> kbMap = new Dictionary<ushort, double>(), kbMapL = new Dictionary<ushort, double>(), kbMapR = new Dictionary<ushort, double>(), kbMapGL = new Dictionary<ushort, double>(), kbMapGR = new Dictionary<ushort, double>();

        InputState remoteState;
        object remoteLock = new object();
        HashSet<ushort> prevKeys = new HashSet<ushort>();
        List<ushort> pressOrder = new List<ushort>();
        readonly List<int> gpadOrder = new List<int>();
        int prevPad;
        bool prevMouseL, prevMouseR;
        List<double> comboStamps = new List<double>();
        double surpriseUntil, surpriseStart;
        double lastActivityMs, lastFxMs;
        // 进程内毫秒时钟：从 0 起，不回绕（TickCount 开机约 24.9 天后变负）
        readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        double sleepLevel;
        int exId = -1, lastExId = -1, prevExId = -1;
        double exStart, exDur, nextExAt;
        bool prevSpActive;
        double prevMx = -1e9, prevMy = -1e9;
        Random rnd = new Random();
        Border frame;
        Grid layers;
        DispatcherTimer danmakuFaceClear;
        TrayMenuWindow trayMenu;

        string lastPush = "";
        double dragStartL, dragStartT, rszStartW, rszStartH, rszStartL, rszStartT;
        string rszCorner = "br";
        bool dragging, resizing;
        DispatcherTimer rszTimer;
        double petStartW, petStartH, petGrabX, petGrabY, petCurX, petCurY;
        /// <summary>
        /// Device pixel scale. It starts at 1 and is updated in Loaded from the monitor's
        /// transform, for example 1.5 at 150% scaling.
        /// </summary>
        double px = 1;
        bool offscreenMin;
        double savedL, savedT;
        string renderSig;
        bool l2dInited;
        string petOverlayJson = "{}";
        string petModelJson = "{\"url\":null}";

        // ===== 窗口/绘制 =====
        public CatWindow()
        {
            // The hubs are created before any config is applied, because LoadSkin below already
            // calls sound.Reset and SetSkinKey.
            input = new InputHub(); sound = new SoundHub(); stats = new StatsHub(); danmaku = new DanmakuHub(); bili = new BiliDanmaku(); obili = new BiliOpenLive();
            dmRules = new List<Dictionary<string, object>>(); dmRuleLastMs = new double[0]; dmRecent = new Queue<string>(); dmLock = new object();
            net = new NetSync();
            aiMsg = "";
            Title = "八爪桌宠";
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowActivated = false;
            // ShowActivated false keeps the window from taking focus when shown.
            ShowInTaskbar = AppEntry.Cfg.GetNext("show_taskbar", true);
            Topmost = AppEntry.Cfg.GetBool(AppEntry.Cfg.decoration, "topWindow", false);

            int[] sz = AppEntry.Cfg.WindowSize();
            Width = sz[0]; Height = sz[1];
            object sx = AppEntry.Cfg.next.ContainsKey("window_x") ? AppEntry.Cfg.next["window_x"] : null;
            object sy = AppEntry.Cfg.next.ContainsKey("window_y") ? AppEntry.Cfg.next["window_y"] : null;
            // A saved position is used only when both window_x and window_y exist. Otherwise the
            // window is centred in the work area: a 1920-wide area with a 400-wide window gives
            // Left = (1920 - 400) / 2 = 760.
            if (sx != null && sy != null)
            {
                Left = AppConfig.ToInt(sx);
                Top = AppConfig.ToInt(sy);
            }
            else
            {
                Left = SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width - Width) / 2;
                Top = SystemParameters.WorkArea.Top + (SystemParameters.WorkArea.Height - Height) / 2;
            }

            // root must be the Content before LoadSkin, because MountRenderer clears root and adds
            // the frame to it.
            root = new Grid();
            Content = root;

            // Live2D 桌宠层
            l2d = new Live2DHost(Path.Combine(AppEntry.BaseDir, "web"), Path.Combine(AppEntry.BaseDir, "skins"));
            l2d.OnWinCommand += (c) => HandleWinCommand(c);
            // The Live2D control has to exist before LoadSkin, since MountRenderer inserts
            // l2dControl into the layer grid.
            l2dControl = l2d.CreateControl();

            LoadSkin(AppEntry.Cfg.skin);
            ApplyBackground();

            // The handler is attached before input.Start so no early input change is missed.
            input.InputChanged += OnInputChanged;
            input.SetDeadzonePercent(AppEntry.Cfg.GetNext("stick_deadzone", 20));
            input.SetGamepadId((int)AppEntry.Cfg.GetDouble(AppEntry.Cfg.gamepad, "gamepad_ID", 1));
            input.Start();
            sound.Configure(AppEntry.Cfg.GetNext("sound_enable", true), AppEntry.Cfg.GetNext("sound_volume", 60));
            sound.SetDmVolume(AppEntry.Cfg.GetNext("dm_sound_volume", 80));
            sound.SetSkinKey(AppEntry.Cfg.skin);
            stats.Init(Path.Combine(AppEntry.BaseDir, "stats.json"));
            stats.OnPeak += (n, cps, time) => OnPeakBurst(n, cps, time);
            danmaku.OnEvent += (name, detail) => OnDanmakuEvent(name, detail);
            bili.OnGift += (g, u, c) => OnBiliGift(g, u, c);
            bili.OnDanmaku += (m, u) => OnBiliDanmaku(m, u);
            obili.OnGift += (g, u, c) => OnBiliGift(g, u, c);
            obili.OnDanmaku += (m, u) => OnBiliDanmaku(m, u);
            ApplyDanmaku(AppEntry.Cfg);
            SetupNetwork();
            StartTimer();
            BuildTray();
            StartUiServer();

            MouseLeftButtonDown += (o, e) =>
            {
                // DragMove throws unless the left button is actually down, so any failure is
                // swallowed and the position is not saved.
                try { DragMove(); SavePos(); }
                catch (Exception) { }
            };

            titleBar = new TitleBarWindow(this, (c) => HandleWinCommand(c));
            this.LocationChanged += (s2, e2) => titleBar.SyncPos();
            this.SizeChanged += (s2, e2) => { titleBar.SyncPos(); ScheduleResizeRebuild(); };
            this.IsVisibleChanged += (s2, e2) =>
            {
                // The title bar is shown only while the window is visible and neither
                // click-through nor pet mode is enabled.
                if (IsVisible && !AppEntry.Cfg.GetNext("click_through", false) && !AppEntry.Cfg.GetNext("pet_mode", false))
                    titleBar.SafeShow(); else titleBar.SafeHide();
            };

            Loaded += (s, e) =>
            {
                try
                {
                    // The real DPI scale is known only once the window has a presentation source.
                    // The layers are rebuilt through ApplyMode only when the scale differs from px
                    // by more than 0.001.
                    PresentationSource src = PresentationSource.FromVisual(this);
                    if (src != null && src.CompositionTarget != null)
                    {
                        double m = src.CompositionTarget.TransformToDevice.M11;
                        if (m > 0.1 && Math.Abs(m - px) > 0.001) { px = m; ApplyMode(); }
                    }
                }
                catch (Exception) { }
                ApplyWindowFlags();
                ApplyPetMode();
                // The flag makes sure the Live2D host is initialised at most once, even if Loaded
                // is raised again.
                if (!l2dInited) { l2dInited = true; l2d.InitAsync(); }
            };
            // Window flags are applied both here and on Loaded, so they are set as soon as a
            // window handle exists.
            SourceInitialized += (s, e) => ApplyWindowFlags();
            // 保护主窗：禁止被系统直接关闭
            Closing += (o, e) => { e.Cancel = true; Hide(); };
        }

        /// <summary>
        /// Can be called again after a config change. The timer and its Tick handler are created
        /// only once, so repeat calls just change the interval and restart the timer.
        /// </summary>
        void StartTimer()
        {
            int fps = (int)AppEntry.Cfg.GetDouble(AppEntry.Cfg.decoration, "framerateLimit", 60);
            // The frame rate is clamped to 10..144. With 60 the interval is 1000 / 60 ≈ 16.67 ms,
            // and a configured 5 becomes 10 (100 ms).
            if (fps < 10) fps = 10; if (fps > 144) fps = 144;
            if (timer == null)
            {
                timer = new DispatcherTimer(DispatcherPriority.Normal);
                timer.Tick += OnTick;
            }
            timer.Interval = TimeSpan.FromMilliseconds(1000.0 / fps);
            timer.Start();
        }

        // ===== 皮肤 / 模式 =====
        public static string ModeDir(string m) { return m == "keyboard" ? "keyboard" : (m == "gamepad" ? "gamepad" : "standard"); }
        /// <summary>
        /// Tablet gets its own model folder. Every other mode goes through ModeDir.
        /// </summary>
        public string ModelDirFor(string m) { return m == "tablet" ? "tablet" : ModeDir(m); }

        void LoadSkin(string name)
        {
            string skinBase = Path.Combine(AppEntry.BaseDir, "skins");
            skin = new Skin(Path.Combine(skinBase, name), name);
            Log.W("LoadSkin name=" + name + " imgDir=" + skin.imgDir + " exists=" + skin.Exists());
            // If the requested skin is missing, the first listed skin is used and written back to
            // Cfg.skin. When no skins exist at all, skin becomes null.
            if (!skin.Exists())
            {
                List<string> all = Skin.ListSkins(skinBase);
                if (all.Count > 0) { skin = new Skin(Path.Combine(skinBase, all[0]), all[0]); AppEntry.Cfg.skin = all[0]; }
                else skin = null;
            }
            sound.Reset();
            // This reads Cfg.skin rather than name, so a fallback skin chosen above is the one
            // passed to the sound hub.
            sound.SetSkinKey(AppEntry.Cfg.skin);
            // The keymap must load after skin is set, because its file lives in the skin's image
            // folder.
            LoadKeymap();
            MountRenderer();
            // The tray is still null during the first call from the constructor, so the icon is
            // only refreshed on later skin switches.
            if (tray != null) tray.Icon = LoadTrayIcon();
        }

        // ===== 模型按键-Z坐标映射（按模型独立）=====
        // 皮肤图片文件夹里的 l2d_keymap.json（随皮肤走）
        string KbMapFile()
        {
            // Returns null when there is no skin or image folder, which LoadKeymap treats as "no
            // file".
            if (skin == null || skin.imgDir == null) return null;
            return Path.Combine(skin.imgDir, "l2d_keymap.json");
        }

        /// <summary>
        /// Accepts only a JSON object. Each key must parse as a ushort key code and each value must
        /// be a number from 0 to 22. For example {"65":3.456,"66":30,"x":1} gives {65:3.46}.
        /// Anything else yields an empty map.
        /// </summary>
        static Dictionary<ushort, double> ParseKbMap(object mo)
        {
            Dictionary<ushort, double> m = new Dictionary<ushort, double>();
            if (mo is Dictionary<string, object>)
            {
                Dictionary<string, object> raw = (Dictionary<string, object>)mo;
                foreach (KeyValuePair<string, object> kv in raw)
                {
                    double v;
                    // Values that cannot be converted to a number are skipped instead of aborting
                    // the whole map.
                    try { v = Convert.ToDouble(kv.Value); } catch { continue; }
                    ushort vk;
                    if (ushort.TryParse(kv.Key, out vk) && v >= 0 && v <= 22) m[vk] = Math.Round(v, 2);
                }
            }
            return m;
        }

        void LoadKeymap()
        {
            Dictionary<ushort, double> map = new Dictionary<ushort, double>();
            Dictionary<ushort, double> mapL = new Dictionary<ushort, double>();
            Dictionary<ushort, double> mapR = new Dictionary<ushort, double>();
            Dictionary<ushort, double> mapGL = new Dictionary<ushort, double>();
            Dictionary<ushort, double> mapGR = new Dictionary<ushort, double>();
            // The five maps are built in locals and assigned together at the end. A missing
            // section stays empty, and a read or parse error leaves all five empty rather than
            // mixing old and new values.
            try
            {
                string f = KbMapFile();
                if (f != null && File.Exists(f))
                {
                    string json = File.ReadAllText(f);
                    // This local root shadows the window's root field and only holds the parsed
                    // JSON.
                    Dictionary<string, object> root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                    if (root != null)
                    {
                        object mo;
                        if (root.TryGetValue("map", out mo)) map = ParseKbMap(mo);
                        if (root.TryGetValue("mapL", out mo)) mapL = ParseKbMap(mo);
                        if (root.TryGetValue("mapR", out mo)) mapR = ParseKbMap(mo);
                        if (root.TryGetValue("mapGL", out mo)) mapGL = ParseKbMap(mo);
                        if (root.TryGetValue("mapGR", out mo)) mapGR = ParseKbMap(mo);
                    }
                }
            }
            catch (Exception ex) { Log.W("l2d_keymap 读取失败: " + ex.Message); }
            kbMap = map; kbMapL = mapL; kbMapR = mapR; kbMapGL = mapGL; kbMapGR = mapGR;
        }

        void MountRenderer()
        {
            // A new renderer is created for each skin load, so the canvases are taken again and
            // the layer grid is refilled from scratch.
            renderer = new OverlayRenderer(AppEntry.Cfg, skin);
            rendererCanvas = renderer.Canvas;
            rendererTopCanvas = renderer.TopCanvas;
            rendererCanvas.Background = Brushes.Transparent;
            rendererTopCanvas.Background = Brushes.Transparent;
            EnsureFrame();
            // Order sets z-order: skin images at the bottom, the Live2D control in the middle,
            // then the renderer's top canvas above it.
            layers.Children.Clear();
            layers.Children.Add(rendererCanvas);
            layers.Children.Add(l2dControl);
            layers.Children.Add(rendererTopCanvas);
            root.Children.Clear();
            root.Children.Add(frame);
            ApplyBackground();
            ApplyMode();
        }

        // 窗口内圆角底板 + 内容裁剪（窗口本身保持矩形透明，缩放边缘不错位）
        void EnsureFrame()
        {
            // The frame and its layer grid are built once and reused by every later MountRenderer
            // call.
            if (frame != null) return;
            frame = new Border();
            frame.CornerRadius = new CornerRadius(22);
            frame.BorderThickness = new Thickness(0);
            frame.Background = Brushes.Transparent;
            frame.ClipToBounds = true;
            layers = new Grid();
            frame.Child = layers;
        }

        public void SwitchSkin(string name)
        {
            // The new skin name is saved before loading.
            AppEntry.Cfg.skin = name;
            AppEntry.Cfg.Save();
            LoadSkin(name);
        }

        public void SetMode(string m)
        {
            // Unknown mode names are ignored without changing or saving config.
            if (m != "standard" && m != "keyboard" && m != "gamepad" && m != "tablet") return;
            AppEntry.Cfg.mode = m;
            AppEntry.Cfg.Save();
            ApplyMode();
        }

        public void ApplyMode()
        {
            AppConfig cfg = AppEntry.Cfg;
            string mode = cfg.mode;
            string dir = ModelDirFor(mode);

            // The config version counter is bumped on every apply.
            cfgVer++;
            comboFace = ParseCombos(cfg.ModeSection(mode), "face");
            comboExpr = ParseCombos(cfg.ModeSection(mode), "l2d_expression");
            comboMotion = ParseCombos(cfg.ModeSection(mode), "l2d_motion");
            comboLock = ParseCombos(cfg.ModeSection(mode), "l2d_motion_lockhand");
            if (mode == "gamepad") { leftKeys = new HashSet<ushort>(); rightKeys = new HashSet<ushort>(); }
            else
            {
                leftKeys = ToSet(cfg.GetIntArray(cfg.ModeSection(mode), "lefthand", new int[0]));
                rightKeys = ToSet(cfg.GetIntArray(cfg.ModeSection(mode), "righthand", new int[0]));
            }
            handKeys = (mode == "standard") ? ToSet(cfg.GetIntArray(cfg.ModeSection(mode), "hand", new int[0])) : new HashSet<ushort>();

            // Before layout runs, ActualWidth and ActualHeight are 0, so the declared Width and
            // Height are used instead.
            double w = ActualWidth > 0 ? ActualWidth : Width, hpx = ActualHeight > 0 ? ActualHeight : Height;
            // The Live2D flag is cleared before Rebuild and set again only when a model is
            // actually loaded below.
            renderer.Live2dActive = false;
            renderer.Rebuild(w, hpx, px);
            Log.W("ApplyMode mode=" + mode + " rebuild " + w + "x" + hpx + " px=" + px + " canvasChildren=" + renderer.Canvas.Children.Count);

            bool flip = cfg.GetBool(cfg.decoration, "l2d_horizontal_flip", false);
            double corr = cfg.GetDouble(cfg.decoration, "l2d_correct", 1.99);
            int[] off = cfg.GetIntArray(cfg.decoration, "l2d_offset", new int[] { 0, 0 });
            // A short offset array falls back to 0: [15] gives ox = 15, oy = 0.
            double oox = off.Length > 0 ? off[0] : 0, ooy = off.Length > 1 ? off[1] : 0;
            // Live2D is used only when the mode has it enabled, a skin exists, and that skin has a
            // model for the mode's folder.
            bool want = cfg.ModeL2d(mode) && skin != null && skin.HasModel(dir);
            // The pet JSON is refreshed in both branches, so its url becomes null when no model is
            // wanted.
            RefreshPetModelJson(dir, want, flip, corr, oox, ooy, w, hpx);
            if (want)
            {
                renderer.Live2dActive = true;
                l2d.LoadModel(skin.name + "/img/" + dir, skin.ModelJson(dir), flip, corr, oox, ooy);
                l2d.SetVisible(true);
                PushOverlayConfig(dir);
            }
            else
            {
                l2d.SetVisible(false);
            }

            renderer.CurrentFace = -1;
            // The cat layer is hidden when network show_cat is false. This runs after Rebuild so
            // the rebuild does not undo it.
            if (!cfg.GetBool(cfg.network, "show_cat", true)) renderer.ShowCat(false);
            lastPush = "";
            RefreshTray();
            renderSig = RenderSig();
        }

        // 宠物模式下的模型 JSON（模型地址、翻转、校正、偏移与窗口尺寸）
        void RefreshPetModelJson(string dir, bool want, bool flip, double corr, double oox, double ooy, double w, double h)
        {
            // Builds JSON such as
            // {"url":"/skins/a/img/standard/cat_model/m.json?mv=3","flip":0,"correct":1.99,"ox":0,"oy":0,"w":400,"h":300}.
            // Skin and model names are URL-escaped.
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"url\":");
            if (want && skin != null)
                sb.Append(JsonStr("/skins/" + Uri.EscapeDataString(skin.name) + "/img/" + dir + "/cat_model/" + Uri.EscapeDataString(skin.ModelJson(dir)) + "?mv=" + assetVer));
            else
                sb.Append("null");
            // Invariant culture keeps '.' as the decimal separator regardless of system locale.
            // The "0.####" format trims trailing zeros, so 2.0 prints as 2.
            sb.Append(",\"flip\":").Append(flip ? 1 : 0)
              .Append(",\"correct\":").Append(corr.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture))
              .Append(",\"ox\":").Append(oox.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture))
              .Append(",\"oy\":").Append(ooy.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture))
              .Append(",\"w\":").Append((int)Math.Round(w)).Append(",\"h\":").Append((int)Math.Round(h)).Append("}");
            petModelJson = sb.ToString();
            // The UI server may not exist yet during early mode applies. It then receives
            // petModelJson when it is created.
            if (ui != null) ui.ModelJson = petModelJson;
        }

        /// <summary>
        /// Reloads only the model and pet JSON without rebuilding the renderer. It does nothing
        /// when there is no skin or no model for the current mode.
        /// </summary>
        void ReloadCurrentModel()
        {
            if (skin == null) return;
            AppConfig cfg = AppEntry.Cfg;
            string dir = ModelDirFor(cfg.mode);
            if (!skin.HasModel(dir)) return;
            bool flip = cfg.GetBool(cfg.decoration, "l2d_horizontal_flip", false);
            double corr = cfg.GetDouble(cfg.decoration, "l2d_correct", 1.99);
            int[] off = cfg.GetIntArray(cfg.decoration, "l2d_offset", new int[] { 0, 0 });
            double w = ActualWidth > 0 ? ActualWidth : Width, hpx = ActualHeight > 0 ? ActualHeight : Height;
            double oox = off.Length > 0 ? off[0] : 0, ooy = off.Length > 1 ? off[1] : 0;
            RefreshPetModelJson(dir, true, flip, corr, oox, ooy, w, hpx);
            l2d.LoadModel(skin.name + "/img/" + dir, skin.ModelJson(dir), flip, corr, oox, ooy);
        }

        static string JsonStr(string v)
        {
            StringBuilder sb = new StringBuilder("\"");
            if (!string.IsNullOrEmpty(v))
            {
                foreach (char c in v)
                {
                    if (c == '"' || c == '\\') { sb.Append('\\').Append(c); }
                    else if (c < 32) { sb.Append("\\u").Append(((int)c).ToString("x4")); }
                    else sb.Append(c);
                }
            }
            return sb.Append('"').ToString();
        }

        // 清理上传的动作/表情名：去掉文件系统非法字符(| " ' ` < > : * ? / \\)和控制字符
        // 也去掉尾随空格或尾随点(Windows 会忽略这些符号，导致读取找不到文件)
        static string SanitizeAssetName(string s)
        {
            // Example: "  walk?.  " trims to "walk?.", filtering drops '?' to leave "walk.", and
            // the trailing dot is removed, giving "walk". Null input returns "".
            if (s == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in s.Trim())
            {
                if ("|'\"`\\/:*?<>".IndexOf(c) < 0 && c >= 32) sb.Append(c);
            }
            string t = sb.ToString().Trim().TrimEnd('.');
            // Names longer than 60 characters are cut to 60, then any new trailing dots are
            // removed again.
            if (t.Length > 60) t = t.Substring(0, 60).TrimEnd('.');
            return t;
        }

        /// <summary>
        /// Returns the full path of the current mode's model JSON under skin/img/dir/cat_model, or
        /// null when there is no skin, no model, or no model file name.
        /// </summary>
        string ModelJsonPath()
        {
            if (skin == null) return null;
            string dir = ModelDirFor(AppEntry.Cfg.mode);
            if (!skin.HasModel(dir)) return null;
            string jn = skin.ModelJson(dir);
            if (string.IsNullOrEmpty(jn)) return null;
            return Path.Combine(skin.imgDir, dir, "cat_model", jn);
        }

        // 用户上传的 exprs_uploaded.txt（记录上传的表达式名）
        static string UploadedExprFile(string modelDir) { return Path.Combine(modelDir, "exprs_uploaded.txt"); }
        /// <summary>
        /// Reads one name per UTF-8 line, trims it and skips blanks. The set removes duplicates. A
        /// missing file or a read error gives an empty set.
        /// </summary>
        static HashSet<string> UploadedExprNames(string modelDir)
        {
            HashSet<string> s = new HashSet<string>();
            try
            {
                string fn = UploadedExprFile(modelDir);
                if (File.Exists(fn))
                {
                    foreach (string ln in File.ReadAllLines(fn, Encoding.UTF8))
                    {
                        string t = ln.Trim();
                        if (t.Length > 0) s.Add(t);
                    }
                }
            }
            catch (Exception) { }
            return s;
        }

    }
}
