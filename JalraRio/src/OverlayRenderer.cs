using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalraRio {
    /// <summary>
    /// 叠加层：底图 + 猫 + 键位/键帽。所有坐标基于"窗口16:9设计稿"，
    /// 通过 WindowCoord 按窗口实际宽高缩放。
    /// </summary>
    public class OverlayRenderer {
        private AppConfig cfg; private Skin skin;
        private double winW, winH;

        // 图层
        private Image imgBg, imgCat;
        // 平板
        private Image imgTablet, imgTabletL, imgTabletR;
        // gamepad实物摇杆与机械臂
        private Image imgStickL, imgStickLD, imgStickR, imgStickRD;
        private Image imgArmL, imgArmR;
        private Point stickLPos = new Point(0, 0), stickRPos = new Point(0, 0);
        private double stickLRotBase = 0, stickRRotBase = 0;
        private double stickLSize, stickRSize;
        // 键帽 & 手 & 表情：按"数组下标"建立索引(对齐 cfg.json 顺序)
        private Image[] caps;          // 按下态键帽，索引 = cfg.json 数组下标
        private Image[] hands;         // 手像
        private Image[] faces;         // 表情
        public Canvas Canvas = new Canvas();          // 底层:猫/底图(在Prelude覆盖物之下)
        public Canvas TopCanvas = new Canvas();       // 顶层: 键帽/手/表情/平板 (在所有Prelude覆盖物之上)
        public int CurrentFace = -1;                 // 当前激活的表情(-1 无)
        public bool Live2dActive = false;                  // 是否启用 Live2D (接管角色显示)
        private double pxToDip = 1.0;
        private Dictionary<ushort, int> capByKey = new Dictionary<ushort, int>();
        private Dictionary<ushort, int[]> handByKey = new Dictionary<ushort, int[]>();
        private Dictionary<ushort, long> keyStamp = new Dictionary<ushort, long>();   // 新键触发时间戳

        // XInput按钮位 -> 键帽索引
        private Dictionary<ushort, int> btnToCap = new Dictionary<ushort, int>();
        // gamepad 专用: 按钮位 -> 按下手像索引
        private Dictionary<ushort, int[]> btnToHand = new Dictionary<ushort, int[]>();

        public OverlayRenderer(AppConfig cfg, Skin skin) { this.cfg = cfg; this.skin = skin; }

        private Image MakeStretch(string rel) {
            var b = skin.GetImage(rel);
            var im = new Image { Source = b, Stretch = Stretch.Fill, Width = winW, Height = winH,
                                 SnapsToDevicePixels = true };
            // The z-index is reset by Add or AddTop, which set their own.
            Canvas.SetLeft(im, 0); Canvas.SetTop(im, 0); Panel.SetZIndex(im, 0);
            return im;
        }
        private Image MakeSprite(string rel, double w, double h) {
            var b = skin.GetImage(rel);
            var im = new Image { Source = b, Stretch = Stretch.Fill, Width = w, Height = h,
                                 SnapsToDevicePixels = true };
            return im;
        }
        // 不拉伸版本: 宽高按"原图像素 * 比例"定
        private Image MakeSpriteAuto(string rel, double kx, double ky) {
            var b = skin.GetImage(rel);
            // When the image is missing, the size is 0 and the sprite is effectively invisible.
            double w = b != null ? b.PixelWidth * kx : 0;
            double h = b != null ? b.PixelHeight * ky : 0;
            return MakeSprite(rel, w, h);
        }

        private void Add(Image im, int z) { Panel.SetZIndex(im, z); Canvas.Children.Add(im); }
        private void AddTop(Image im, int z) { Panel.SetZIndex(im, z); TopCanvas.Children.Add(im); }

        /// <summary>根据模式重建图层，winW/winH窗口物理像素，pxToDipScale为物理/DIP比。</summary>
        public void Rebuild(double windowW, double windowH, double pxToDipScale) {
            // Everything is cleared and nulled first so images from the previous mode never
            // linger. The null checks in Update then skip the layers the new mode did not build.
            winW = windowW; winH = windowH; this.pxToDip = pxToDipScale;
            Canvas.Children.Clear(); TopCanvas.Children.Clear();
            capByKey.Clear(); handByKey.Clear();
            btnToCap.Clear(); btnToHand.Clear();
            imgBg = imgCat = null;
            imgTablet = imgTabletL = imgTabletR = null;
            imgStickL = imgStickLD = imgStickR = imgStickRD = imgArmL = imgArmR = null;
            caps = hands = faces = null;

            // Any unknown mode string falls back to the standard layout.
            string m = cfg.mode;
            if (m == "keyboard") BuildKeyboard();
            else if (m == "gamepad") BuildGamepad();
            else if (m == "tablet") BuildTablet();
            else BuildStandard();

            // Faces load from the current mode's folder, always four of them.
            BuildFaces(cfg.mode);
        }

        // ==== 标准/不太标准 ====
        private void BuildStandard() {
            imgBg = MakeStretch("standard/mousebg");   Add(imgBg, 10);
            imgCat = MakeStretch("standard/cat");      Add(imgCat, 20);
            int[] kb = cfg.GetIntArray(cfg.standard, "keyboard", new int[0]);
            int[] ha = cfg.GetIntArray(cfg.standard, "hand", new int[0]);
            // At least 23 caps and hands are loaded, and as many as the longer list.
            int n = Math.Max(23, Math.Max(kb.Length, ha.Length));
            caps = new Image[n]; hands = new Image[n];
            for (int i = 0; i < n; i++) {
                caps[i] = MakeStretch("standard/keyboard/" + i); AddTop(caps[i], 30); caps[i].Visibility = Visibility.Collapsed;
                hands[i] = MakeStretch("standard/hand/" + i); AddTop(hands[i], 50); hands[i].Visibility = Visibility.Collapsed;
            }
            // If a key code appears twice, the later index wins.
            for (int i = 0; i < kb.Length; i++) capByKey[(ushort)kb[i]] = i;
            // Standard mode has one hand set, and every entry is tagged as side 1.
            for (int i = 0; i < ha.Length; i++) handByKey[(ushort)ha[i]] = new[] { i, 1 };
        }

        // ==== 绝佳(键盘模式) ====
        private void BuildKeyboard() {
            imgBg = MakeStretch("keyboard/bg");    Add(imgBg, 10);
            imgCat = MakeStretch("keyboard/cat");  Add(imgCat, 20);
            int[] kb = cfg.GetIntArray(cfg.keyboard, "keyboard", new int[0]);
            int[] lh = cfg.GetIntArray(cfg.keyboard, "lefthand", new int[0]);
            int[] rh = cfg.GetIntArray(cfg.keyboard, "righthand", new int[0]);
            // At least 15 cap images (0-14) are always loaded, even when the config lists fewer
            // keys.
            int capCount = Math.Max(kb.Length, 15);   // 0-14
            caps = new Image[capCount];
            for (int i = 0; i < capCount; i++) {
                // Keyboard caps are not collapsed here. Update decides their visibility on each
                // frame.
                caps[i] = MakeStretch("keyboard/keyboard/" + i); AddTop(caps[i], 30);
            }
            for (int i = 0; i < kb.Length; i++) capByKey[(ushort)kb[i]] = i;
            // 手像
            int handCount = lh.Length + rh.Length;
            hands = new Image[handCount];
            for (int i = 0; i < lh.Length; i++) {
                var im = MakeStretch("keyboard/lefthand/" + i); AddTop(im, 50); im.Visibility = Visibility.Collapsed;
                hands[i] = im; handByKey[(ushort)lh[i]] = new[] { i, 0 };
            }
            for (int i = 0; i < rh.Length; i++) {
                int hi = lh.Length + i;
                var im = MakeStretch("keyboard/righthand/" + i); AddTop(im, 50); im.Visibility = Visibility.Collapsed;
                hands[hi] = im; handByKey[(ushort)rh[i]] = new[] { hi, 1 };
            }
        }

        // ==== 险中求胜(手柄模式) ====
        private void BuildGamepad() {
            imgBg = MakeStretch("gamepad/bg");     Add(imgBg, 10);
            imgCat = MakeStretch("gamepad/cat");   Add(imgCat, 20);
            int[] kb = cfg.GetIntArray(cfg.gamepad, "keyboard", new int[0]);
            int[] lh = cfg.GetIntArray(cfg.gamepad, "lefthand", new int[0]);
            int[] rh = cfg.GetIntArray(cfg.gamepad, "righthand", new int[0]);
            // At least 12 pad cap images are loaded, whatever the config length.
            caps = new Image[Math.Max(kb.Length, 12)];
            for (int i = 0; i < caps.Length; i++) {
                caps[i] = MakeStretch("gamepad/keyboard/" + i); AddTop(caps[i], 30); caps[i].Visibility = Visibility.Collapsed;
            }
            // Indices outside 0..13 map to flag 0. Such entries share dictionary key 0 (the last
            // one wins), and since gamepadButtons & 0 is always 0, that cap stays collapsed.
            for (int i = 0; i < kb.Length; i++) btnToCap[XBtnToFlag(kb[i])] = i;
            hands = new Image[lh.Length + rh.Length];
            for (int i = 0; i < lh.Length; i++) {
                var im = MakeStretch("gamepad/lefthand/" + i); AddTop(im, 50); im.Visibility = Visibility.Collapsed;
                // Left hands take indices 0..lh.Length-1 and right hands follow them. The second
                // element of each pair marks the side (0 left, 1 right).
                hands[i] = im; btnToHand[XBtnToFlag(lh[i])] = new[] { i, 0 };
            }
            for (int i = 0; i < rh.Length; i++) {
                int hi = lh.Length + i;
                var im = MakeStretch("gamepad/righthand/" + i); AddTop(im, 50); im.Visibility = Visibility.Collapsed;
                hands[hi] = im; btnToHand[XBtnToFlag(rh[i])] = new[] { hi, 1 };
            }
            // gamepad实物摇杆 & 机械臂 (按设计稿612x354定位)
            double kx = winW / 612.0;
            double ky = winH / 354.0;
            int[] lso = cfg.GetIntArray(cfg.gamepad, "stick_offset_L", new[] { 403, 278, 19 });
            int[] rso = cfg.GetIntArray(cfg.gamepad, "stick_offset_R", new[] { 48, 216, 15 });
            stickLPos = new Point(lso[0] * kx, lso[1] * ky);
            // The optional third element is the stick's resting rotation in degrees. Without it
            // the rotation is 0.
            stickLRotBase = lso.Length > 2 ? lso[2] : 0;
            stickRPos = new Point(rso[0] * kx, rso[1] * ky);
            stickRRotBase = rso.Length > 2 ? rso[2] : 0;
            // 摇杆尺寸
            stickLSize = 74 * kx;
            stickRSize = 73 * kx;
            imgStickL = MakeSpriteAuto("gamepad/left_stick", kx, ky);
            AddTop(imgStickL, 55);
            imgStickLD = MakeSpriteAuto("gamepad/left_stick_down", kx, ky);
            AddTop(imgStickLD, 55);
            imgStickR = MakeSpriteAuto("gamepad/right_stick", kx, ky);
            AddTop(imgStickR, 55);
            imgStickRD = MakeSpriteAuto("gamepad/right_stick_down", kx, ky);
            AddTop(imgStickRD, 55);
            imgStickLD.Visibility = Visibility.Collapsed;
            imgStickRD.Visibility = Visibility.Collapsed;
            // 机械臂(按比例缩放)
            imgArmL = MakeSpriteAuto("gamepad/arm_L", kx, ky); AddTop(imgArmL, 60);
            imgArmR = MakeSpriteAuto("gamepad/arm_R", kx, ky); AddTop(imgArmR, 60);
            imgArmL.Visibility = Visibility.Collapsed; imgArmR.Visibility = Visibility.Collapsed;
            // 初始位置
            PlaceStick(imgStickL, stickLPos, stickLRotBase);
            PlaceStick(imgStickR, stickRPos, stickRRotBase);
        }

        // ==== 花火平板(平板模式) ====
        private void BuildTablet() {
            imgBg = MakeStretch("standard/tabletbg");   Add(imgBg, 10);
            imgCat = MakeStretch("standard/cat");       Add(imgCat, 20);
            // Tablet sprites use the pixel/DIP ratio times 1.6, not the window size. A 100 px
            // image at ratio 1.25 ends up 200 wide.
            double k = pxToDip * 1.6;
            imgTablet = MakeSpriteAuto("standard/tablet", k, k); AddTop(imgTablet, 45);
            imgTabletL = MakeSpriteAuto("standard/tablet_left", k, k); AddTop(imgTabletL, 46);
            imgTabletR = MakeSpriteAuto("standard/tablet_right", k, k); AddTop(imgTabletR, 46);
            imgTabletL.Visibility = Visibility.Collapsed; imgTabletR.Visibility = Visibility.Collapsed;
        }

        // ==== 表情 ====
        private void BuildFaces(string m) {
            // The face count is fixed at 4, and CurrentFace is compared against these indices.
            int n = 4;
            faces = new Image[n];
            for (int i = 0; i < n; i++) {
                faces[i] = MakeStretch(m + "/face/" + i);
                AddTop(faces[i], 70); faces[i].Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>按键索引转XInput按钮位。</summary>
        public static ushort XBtnToFlag(int btnIndex) {
            switch (btnIndex) {
                case 0: return 0x1000;          // A
                case 1: return 0x2000;          // B
                case 2: return 0x4000;          // X
                case 3: return 0x8000;          // Y
                case 4: return 0x0100;          // LSHOULDER
                case 5: return 0x0200;          // RSHOULDER
                case 6: return 0x0020;          // BACK
                case 7: return 0x0010;          // START
                case 8: return 0x0040;          // LTHUMB(左摇杆按下)
                case 9: return 0x0080;          // RTHUMB
                case 10: return 0x0001;         // DPAD_UP
                case 11: return 0x0002;         // DPAD_DOWN
                case 12: return 0x0004;         // DPAD_LEFT
                case 13: return 0x0008;         // DPAD_RIGHT
                default: return 0;
            }
        }

        public int CapIndexOf(ushort key) { return capByKey.TryGetValue(key, out int i) ? i : -1; }
        public int PadCapIndexOf(ushort flag) { return btnToCap.TryGetValue(flag, out int i) ? i : -1; }
        /// <summary>
        /// This is 0 before the first Rebuild.
        /// </summary>
        public int CapCount { get { return caps != null ? caps.Length : 0; } }

        private void PlaceStick(Image im, Point center, double angleDeg) {
            // The sprite rotates about its own centre, and the next two lines put that centre on
            // the given point.
            im.RenderTransform = new RotateTransform(angleDeg, im.Width / 2, im.Height / 2);
            Canvas.SetLeft(im, center.X - im.Width / 2);
            Canvas.SetTop(im, center.Y - im.Height / 2);
        }
        private void RotateArm(Image arm, Point target, Point pivot) {
            if (arm == null) return;
            double dx = target.X - pivot.X;
            double dy = target.Y - pivot.Y;
            double ang = Math.Atan2(dy, dx) * 180.0 / Math.PI;
            // Atan2 gives 0 degrees pointing right in canvas coordinates, where y grows downward.
            ang += 90;                                 // 手臂指向下
            // The rotation origin is the arm's bottom centre. With the placement below, that point
            // sits on the pivot, so the arm swings about a fixed base.
            arm.RenderTransform = new RotateTransform(ang, arm.Width / 2, arm.Height);
            Canvas.SetLeft(arm, pivot.X - arm.Width / 2);
            Canvas.SetTop(arm, pivot.Y - arm.Height);
        }

        /// <summary>每帧刷新：根据InputState更新显隐。</summary>
        public void Update(InputState s) {
            // A null state leaves every layer exactly as it was.
            if (s == null) return;
            string m = cfg.mode;
            // 猫 / 底图: Live2D 启用时隐藏猫
            if (Live2dActive) {
                if (imgCat != null) imgCat.Visibility = Visibility.Collapsed;
                if (imgBg != null) {
                    string bgMode = cfg.diy.ContainsKey("bg") ? Convert.ToString(cfg.diy["bg"]) : "auto";
                    // The background hides only when DIY is enabled and bg is "custom" or "none".
                    // A missing bg counts as "auto".
                    bool hide = cfg.GetBool(cfg.diy, "enable", false) && (bgMode == "custom" || bgMode == "none");
                    imgBg.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
                }
            }

            // 标准/绝佳: 键帽键映射
            if (caps != null) {
                // In keyboard mode keyMode is false, so every mapped cap stays visible and a key
                // press changes nothing. In standard and gamepad modes a cap shows only while its
                // key is held. Gamepad mode leaves capByKey empty, so its caps are driven by
                // UpdateGamepad instead.
                bool keyMode = (m == "standard" || m == "gamepad");
                bool keyVisible = !keyMode;
                foreach (var kv in capByKey) {
                    // Key 0 is skipped, so a 0 entry in the config arrays never drives a cap or a
                    // hand.
                    if (kv.Key == 0) continue;
                    if (caps[kv.Value] != null)
                        caps[kv.Value].Visibility = (!Live2dActive && (s.keysDown.Contains(kv.Key) || keyVisible)) ? Visibility.Visible : Visibility.Collapsed;
                }
                foreach (var kv in handByKey) {
                    if (kv.Key == 0) continue;
                    int hi = kv.Value[0];
                    if (hands[hi] != null)
                        hands[hi].Visibility = (!Live2dActive && s.keysDown.Contains(kv.Key)) ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            // gamepad
            if (m == "gamepad") UpdateGamepad(s);

            // 花火平板
            if (m == "tablet") UpdateTablet(s);

            // 表情(仅显示最新)
            for (int i = 0; i < (faces == null ? 0 : faces.Length); i++)
                if (faces[i] != null)
                    faces[i].Visibility = (!Live2dActive && i == CurrentFace) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateGamepad(InputState s) {
            // 按键 按下即显示
            if (btnToCap != null) {
                foreach (var kv in btnToCap) {
                    if (caps[kv.Value] != null)
                        caps[kv.Value].Visibility = (!Live2dActive && (s.gamepadButtons & kv.Key) != 0) ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            if (btnToHand != null) {
                foreach (var kv in btnToHand) {
                    if (hands[kv.Value[0]] != null)
                        hands[kv.Value[0]].Visibility = (!Live2dActive && (s.gamepadButtons & kv.Key) != 0) ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            // 左右摇杆 按下 (XInput:左0x0040 右0x0080)
            bool lDown = (s.gamepadButtons & 0x0040) != 0;
            bool rDown = (s.gamepadButtons & 0x0080) != 0;
            if (imgStickL != null) imgStickL.Visibility = lDown ? Visibility.Collapsed : Visibility.Visible;
            if (imgStickLD != null) imgStickLD.Visibility = lDown ? Visibility.Visible : Visibility.Collapsed;
            if (imgStickR != null) imgStickR.Visibility = rDown ? Visibility.Collapsed : Visibility.Visible;
            if (imgStickRD != null) imgStickRD.Visibility = rDown ? Visibility.Visible : Visibility.Collapsed;

            // 摇杆随偏转移动+旋转
            double lm = Math.Sqrt(s.stickLX * s.stickLX + s.stickLY * s.stickLY);
            double rm = Math.Sqrt(s.stickRX * s.stickRX + s.stickRY * s.stickRY);
            // Below a magnitude of 0.15 the stick snaps back to its rest pose, which acts as a
            // dead zone.
            if (lm > 0.15) {
                double a = Math.Atan2(s.stickLY, s.stickLX) * 180.0 / Math.PI;
                // A full deflection of 1.0 moves the stick 26 units from its rest point. For
                // example, stickLX = 0.5 moves it 13 units right.
                var p = new Point(stickLPos.X + s.stickLX * 26, stickLPos.Y + s.stickLY * 26);
                // The pressed and unpressed sprites get the same pose, so a press swaps images
                // without a jump.
                PlaceStick(imgStickL, p, stickLRotBase + a + 90);
                PlaceStick(imgStickLD, p, stickLRotBase + a + 90);
            } else {
                PlaceStick(imgStickL, stickLPos, stickLRotBase);
                PlaceStick(imgStickLD, stickLPos, stickLRotBase);
            }
            if (rm > 0.15) {
                double a = Math.Atan2(s.stickRY, s.stickRX) * 180.0 / Math.PI;
                var p = new Point(stickRPos.X + s.stickRX * 26, stickRPos.Y + s.stickRY * 26);
                PlaceStick(imgStickR, p, stickRRotBase + a + 90);
                PlaceStick(imgStickRD, p, stickRRotBase + a + 90);
            } else {
                PlaceStick(imgStickR, stickRPos, stickRRotBase);
                PlaceStick(imgStickRD, stickRPos, stickRRotBase);
            }

            // 机械臂 左<-左摇杆 右<-右摇杆(随偏移旋转, 支点在窗口底部下方)
            if (imgArmL != null) {
                // The arm uses its own threshold of 0.12, separate from the stick's 0.15.
                imgArmL.Visibility = (lm > 0.12 && !Live2dActive) ? Visibility.Visible : Visibility.Collapsed;
                if (lm > 0.12)
                    RotateArm(imgArmL, new Point(stickLPos.X + s.stickLX * 40, stickLPos.Y + s.stickLY * 40),
                              new Point(winW * 0.15, winH + 60));
            }
            if (imgArmR != null) {
                imgArmR.Visibility = (rm > 0.12 && !Live2dActive) ? Visibility.Visible : Visibility.Collapsed;
                if (rm > 0.12)
                    RotateArm(imgArmR, new Point(stickRPos.X + s.stickRX * 40, stickRPos.Y + s.stickRY * 40),
                              new Point(winW * 0.85, winH + 60));
            }
        }

        /// <summary>屏幕坐标转Canvas 16:9坐标,考虑多屏工作区配置及decoration偏移。</summary>
        private Point MapScreenToCanvas(double screenX, double screenY) {
            // 取鼠标所在屏幕(或workarea配置)的物理像素区域
            double regionX = 0, regionY = 0, regionW = 1920, regionH = 1080;
            // With a workarea configured, the region runs from top_left to right_bottom. The
            // defaults give 0,0 to 1920,1080.
            if (cfg.GetBool(cfg.workarea, "workarea", false)) {
                int[] tl = cfg.GetIntArray(cfg.workarea, "top_left", new[] { 0, 0 });
                int[] rb = cfg.GetIntArray(cfg.workarea, "right_bottom", new[] { 1920, 1080 });
                regionX = tl[0]; regionY = tl[1];
                regionW = rb[0] - tl[0]; regionH = rb[1] - tl[1];
            } else {
                // 默认: 取鼠标当前所在屏幕
                var scr = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                try {
                    var win = Application.Current.MainWindow;
                    win.PointToScreen(new Point(0, 0));
                    // The screen that holds the point is used, or the nearest one if none does.
                    scr = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)screenX, (int)screenY)).Bounds;
                } catch (Exception) { }
                regionX = scr.X; regionY = scr.Y; regionW = scr.Width; regionH = scr.Height;
            }

            // Coordinates are normalised to 0..1 within the region, and a zero-sized region gives
            // 0.5. For example, on a 1920-wide screen at X 0, x = 960 gives 0.5.
            double nx = regionW > 0 ? (screenX - regionX) / regionW : 0.5;
            double ny = regionH > 0 ? (screenY - regionY) / regionH : 0.5;
            // Clamping keeps the tablet inside the bbox even when the cursor lies outside the
            // region.
            nx = Math.Max(0, Math.Min(1, nx));
            ny = Math.Max(0, Math.Min(1, ny));

            // 映射到 mousebg 的 bbox 区域 (物理像素坐标)
            var bb = skin.GetBBox("standard/mousebg");
            // An empty bbox falls back to a 1x1 rectangle at the origin.
            if (bb.IsEmpty) bb = new Rect(0, 0, 1, 1);
            // These factors convert mousebg image pixels to window units. For example, a 1280 px
            // image in a 640-wide window gives a scale of 0.5, so bbox X 200 maps to 100.
            double scale = winW / Math.Max(1, skin.GetImage("standard/mousebg") != null ? skin.GetImage("standard/mousebg").PixelWidth : 1);
            double ysc = winH / Math.Max(1, skin.GetImage("standard/mousebg") != null ? skin.GetImage("standard/mousebg").PixelHeight : 1);
            double mapX = bb.X * scale + nx * bb.Width * scale;
            double mapY = bb.Y * ysc + ny * bb.Height * ysc;

            // 应用 decoration offset
            double dx = cfg.GetIntArray(cfg.decoration, "offsetX", new[] { 0, 0 })[0] * pxToDip;
            double dy = cfg.GetIntArray(cfg.decoration, "offsetY", new[] { 0, 0 })[0] * pxToDip;
            return new Point(mapX + dx, mapY + dy);
        }

        private void UpdateTablet(InputState s) {
            if (imgTablet == null) return;
            // Mouse coordinates are screen pixels, the same units as the region, so they are passed
            // unscaled.
            Point p = MapScreenToCanvas(s.mouseX, s.mouseY);
            Canvas.SetLeft(imgTablet, p.X - imgTablet.Width / 2);
            Canvas.SetTop(imgTablet, p.Y - imgTablet.Height / 2);
            Canvas.SetLeft(imgTabletL, p.X - imgTabletL.Width / 2);
            Canvas.SetTop(imgTabletL, p.Y - imgTabletL.Height / 2);
            Canvas.SetLeft(imgTabletR, p.X - imgTabletR.Width / 2);
            Canvas.SetTop(imgTabletR, p.Y - imgTabletR.Height / 2);
            // The left and right overlays share the pen's position and show only while their
            // button is held.
            imgTabletL.Visibility = s.mouseLeft ? Visibility.Visible : Visibility.Collapsed;
            imgTabletR.Visibility = s.mouseRight ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>显示/隐藏猫(用于diy.bg=none时hide猫)。</summary>
        public void ShowCat(bool visible) {
            if (imgCat != null) imgCat.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
