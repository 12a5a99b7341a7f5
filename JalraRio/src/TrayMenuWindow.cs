/*
 * Builds and shows a borderless, transparent, topmost popup used as the tray icon's context menu:
 * a header with an icon or vector logo, then Settings, pet-mode and Exit rows. The constructor
 * builds the whole visual tree through the Build* helpers, parks the window off-screen at zero
 * opacity, and wires focus loss, Escape and item clicks to Close. Placement runs once, through
 * PlaceNow, on whichever comes first of ContentRendered or a 200 ms timer. Once the native handle
 * exists, OnSourceInitialized excludes the window from capture and adds the tool-window style.
 * Each item click closes the menu before invoking its callback, so the pet-mode switch only ever
 * shows the value passed in.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.IO;

namespace JalraRio
{
    // 托盘右键菜单：极简、干净的小面板（偏 V0 设计稿）。
    //   ■ 头部：灰 logo 小圆标 + 应用名
    //   ■ 三个圆角列表项：设置 / 桌宠模式(滑动开关) / 退出
    //   ■ 纯界面风格——落点、淡入、失焦收起，以及 SetWindowDisplayAffinity
    //     截屏排除（菜单自己不出现在录屏/截图里，避免盖住要被看的区域）
    public class TrayMenuWindow : Window
    {
        /// <summary>
        /// Affinity value passed to SetWindowDisplayAffinity in OnSourceInitialized; the next two
        /// constants let the extended style gain the tool-window bit there.
        /// </summary>
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        /// <summary>
        /// Return values of these Win32 calls are ignored, and any exception from them is swallowed
        /// in OnSourceInitialized, so the menu still opens without capture exclusion.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr h, int i);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr h, int i, int v);

        /// <summary>
        /// Cursor position from the constructor, kept until Place runs after the first render or
        /// the fallback timer.
        /// </summary>
        private double tx, ty;
        /// <summary>
        /// placed makes PlaceNow run only once; closing is set by the Closing event.
        /// </summary>
        private bool placed, closing;

        public TrayMenuWindow(double cursorX, double cursorY, bool petMode,
            Action onSettings, Action onTogglePet, Action onExit)
        {
            tx = cursorX;
            ty = cursorY;
            Title = "八爪桌宠 菜单";
            // 无装饰 + 透明：只剩圆角卡片在动。
            // ShowInTaskbar=false + ToolWindow：不进任务栏；
            // 至于「被录进视频」这件事，WDA_EXCLUDEFROMCAPTURE 已经把整个窗口
            // 从所有录屏/截图/视频采集里扣掉，观众根本看不到它。
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = true;
            Topmost = true;
            // Height example: content is 200 tall (header 48, first separator 1+4+6, three items
            // of 38 plus 2 margin each, second separator 1+6+6, body bottom margin 8), plus 2 for
            // the border and 32 for the outer 16 margin, giving 234.
            Width = 246; Height = 234;
            // 窗口在屏幕外静等；贴位+淡入放在 ContentRendered 之后，
            // 绝无「第一帧在左上角位置那里弹出一下」的瞬移。
            Left = -4000; Top = -4000;
            // Starting at 0 lets the fade in PlaceNow animate from invisible to opaque.
            Opacity = 0;
            Content = BuildPanel(petMode, onSettings, onTogglePet, onExit);
            // Losing focus closes the menu, so clicking anywhere else dismisses it like a native
            // context menu; this relies on ShowActivated so the window has focus to lose. A close
            // already under way also deactivates the window, and must not be closed again.
            Closing += (_, _) => closing = true;
            Deactivated += (_, _) => { if (!closing) Close(); };
            // PreviewKeyDown tunnels from the window root, so Escape closes the menu before any
            // child sees the key.
            PreviewKeyDown += (o, e) => { if (e.Key == Key.Escape) Close(); };
            ContentRendered += (_, _) => PlaceNow();
            // 保险机制：ContentRendered 有可能迟迟不触发。
            // 200ms 后不管怎样都贴位显示一次。
            var fuse = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            // Stopping first makes the timer fire once; if ContentRendered already placed the
            // window, PlaceNow returns at once.
            fuse.Tick += (_, _) => { fuse.Stop(); PlaceNow(); };
            fuse.Start();
        }

        // 贴位 + 淡入，全程只做一次。
        private void PlaceNow()
        {
            // Both the ContentRendered handler and the fallback timer call here, so the flag makes
            // the later call a no-op.
            if (placed) return;
            placed = true;
            Place();
            // The 110 ms fade starts only after Place, so it runs at the final position.
            BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(110)));
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            try
            {
                // The native handle exists by the time SourceInitialized fires, so this is the
                // earliest point the Win32 calls can apply to this window.
                IntPtr h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                SetWindowDisplayAffinity(h, WDA_EXCLUDEFROMCAPTURE);
                // The current extended style is read and ORed with the new bit so bits already set
                // stay in place.
                int ex = GetWindowLong(h, GWL_EXSTYLE);
                SetWindowLong(h, GWL_EXSTYLE, ex | WS_EX_TOOLWINDOW); // 不进任务栏/Alt-Tab
            }
            catch (Exception) { }
        }

        // 右键菜单式的定位：放在鼠标右下方，溢出则收回到工作区内。
        private void Place()
        {
            // ActualWidth and ActualHeight are 0 before layout, which can happen when the timer
            // places the window first; the declared size is used then.
            double w = ActualWidth > 0 ? ActualWidth : Width;
            double h = ActualHeight > 0 ? ActualHeight : Height;
            Rect wa = SystemParameters.WorkArea;
            // Example: cursor (1900, 1050), work area 0,0 to 1920x1040, size 246x234: xx = 1908
            // overflows, so 1920-246 = 1674; yy = 1058 overflows, so 1040-234 = 806.
            double xx = tx + 8, yy = ty + 8;
            if (xx + w > wa.Right) xx = wa.Right - w;
            if (yy + h > wa.Bottom) yy = wa.Bottom - h;
            // Left and top clamps run after the right and bottom ones, so a window larger than the
            // work area keeps its top-left corner visible.
            if (xx < wa.Left) xx = wa.Left;
            if (yy < wa.Top) yy = wa.Top;
            Left = xx; Top = yy;
        }

        // ——— 面板结构 ———
        private UIElement BuildPanel(bool petMode,
            Action onSettings, Action onTogglePet, Action onExit)
        {
            // The 16 margin sits inside the transparent window, giving the drop shadow (blur 26,
            // offset 10, direction 270 meaning downward) room to draw before the window edge.
            var outer = new Border
            {
                Margin = new Thickness(16),
                CornerRadius = new CornerRadius(16),
                Background = new LinearGradientBrush(
                    Color.FromRgb(0xFC, 0xFD, 0xFF),
                    Color.FromRgb(0xF3, 0xF5, 0xF8), 90),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE1, 0xE5, 0xEB)),
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(0x1C, 0x21, 0x2B),
                    Opacity = 0.30,
                    BlurRadius = 26,
                    ShadowDepth = 10,
                    Direction = 270
                }
            };
            var body = new StackPanel { Margin = new Thickness(8, 0, 8, 8) };
            outer.Child = body;

            body.Children.Add(BuildHeader());
            body.Children.Add(BuildSep(12, 4, 12, 6));
            // Only the pet-mode row gets a right-side element, and only Exit uses the danger
            // colors.
            body.Children.Add(BuildItem("设置", null, false, onSettings));
            body.Children.Add(BuildItem("桌宠模式", BuildToggle(petMode), false, onTogglePet));
            body.Children.Add(BuildSep(12, 6, 12, 6));
            body.Children.Add(BuildItem("退出", null, true, onExit));

            return outer;
        }

        // 头部：灰 logo 小卡片 + 灰应用名
        private UIElement BuildHeader()
        {
            // The Auto column fits the 28-wide mark; the star column takes the remaining width for
            // the name.
            var g = new Grid { Height = 48, Margin = new Thickness(12, 0, 12, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition
            { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition());

            var mark = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(9),
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(0x3C, 0x46, 0x54),
                    Opacity = 0.30,
                    BlurRadius = 14, ShadowDepth = 2, Direction = 270
                }
            };
            // 优先用程序图标（tray_icon.png），保持明亮质感；
            // 没有图片时退回白色矢量 logo 叠在灰渐变上。
            Image iconImg = LoadIconImage();
            // With an image the mark keeps no background; UniformToFill fills the 28x28 square,
            // cropping if the aspect ratio differs.
            if (iconImg != null)
            {
                iconImg.Stretch = Stretch.UniformToFill;
                mark.Child = iconImg;
            }
            else
            {
                // Fallback: silver gradient behind a white logo, drawn on a 24x24 canvas and
                // scaled down to 17x17 by the Viewbox.
                mark.Background = SilverBrush();
                var logo = new Viewbox
                {
                    Width = 17, Height = 17,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                logo.Child = BuildLogo(System.Windows.Media.Brushes.White);
                mark.Child = logo;
            }
            Grid.SetColumn(mark, 0);
            g.Children.Add(mark);

            var nameT = new TextBlock
            {
                Text = "八爪桌宠",
                FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI"),
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x1C, 0x21, 0x2B)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            Grid.SetColumn(nameT, 1);
            g.Children.Add(nameT);
            return g;
        }

        // 托盘 PNG → 图像元素（失败就返回 null，退回矢量 logo）
        private static Image LoadIconImage()
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string p = System.IO.Path.Combine(dir ?? "", "tray_icon.png");
                if (!File.Exists(p)) return null;
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards and decode errors surface inside this try; Freeze makes the bitmap
                // immutable.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(p);
                bi.EndInit();
                bi.Freeze();
                return new Image { Source = bi };
            }
            catch (Exception) { return null; }
        }

        // 金属银渐变
        private static LinearGradientBrush SilverBrush()
        {
            // A new brush on each call, used both behind the fallback logo and on the switch's
            // on-state track; the gradient runs diagonally from top-left to bottom-right.
            return new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop(Color.FromRgb(0x3B, 0x43, 0x50), 0.0),
                    new GradientStop(Color.FromRgb(0x23, 0x29, 0x36), 0.48),
                    new GradientStop(Color.FromRgb(0x45, 0x4E, 0x5C), 1.0)
                }
            };
        }

        private static Rectangle BuildSep(double l, double t, double r, double b)
        {
            // A 1-unit line stretched across the body; callers pass different margins, so spacing
            // above and below varies per separator.
            return new Rectangle
            {
                Height = 1,
                Fill = new SolidColorBrush(Color.FromRgb(0xE7, 0xEA, 0xEE)),
                Margin = new Thickness(l, t, r, b),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
        }

        // 菜单项：左文字 + 右侧内容（开关或空），hover 灰底浅圆角
        private Button BuildItem(string text, FrameworkElement right,
            bool danger, Action onClick)
        {
            // The custom template replaces the default button chrome; Focusable false means the
            // item never takes keyboard focus.
            var b = new Button
            {
                Height = 38,
                Margin = new Thickness(0, 2, 0, 0),
                Padding = new Thickness(14, 0, 12, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Focusable = false,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Template = ItemTemplate()
            };
            // The star column holds the label and the Auto column the optional right element,
            // which lands at the right edge.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            var tb = new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI"),
                FontSize = 13,
                Foreground = new SolidColorBrush(danger
                    ? Color.FromRgb(0xC0, 0x34, 0x2A)
                    : Color.FromRgb(0x3C, 0x44, 0x52)),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            Grid.SetColumn(tb, 0);
            grid.Children.Add(tb);
            if (right != null)
            {
                right.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(right, 1);
                grid.Children.Add(right);
            }
            b.Content = grid;
            // The template binds its Border to Button.Background, so swapping Background on enter
            // and leave is what shows the hover.
            Brush hoverBg = new SolidColorBrush(danger
                ? Color.FromRgb(0xF9, 0xE9, 0xE8)
                : Color.FromRgb(0xED, 0xF0, 0xF4));
            b.MouseEnter += (_, _) => b.Background = hoverBg;
            b.MouseLeave += (_, _) =>
                b.Background = System.Windows.Media.Brushes.Transparent;
            // Close runs first and its Closing handler sets the flag, so the Deactivated that
            // follows does not close again; the callback then runs with the menu already closing.
            b.Click += (_, _) => { Close(); onClick?.Invoke(); };
            return b;
        }

        // 圆角模板（裸 Button 自带圆角外观）
        private static ControlTemplate ItemTemplate()
        {
            // A Border with radius 11 whose Background and Padding are bound to the templated
            // Button, so the padding (14,0,12,0) and hover background set in BuildItem take
            // effect; the template has no triggers, so hover visuals come only from the event
            // handlers.
            var t = new ControlTemplate(typeof(Button));
            var bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));
            bd.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding
            {
                RelativeSource = new System.Windows.Data.RelativeSource(
                    System.Windows.Data.RelativeSourceMode.TemplatedParent),
                Path = new PropertyPath("Background")
            });
            bd.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding
            {
                RelativeSource = new System.Windows.Data.RelativeSource(
                    System.Windows.Data.RelativeSourceMode.TemplatedParent),
                Path = new PropertyPath("Padding")
            });
            var cp = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            // Stretch lets the item's grid fill the row, so the Auto column sits at the right
            // edge.
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(cp);
            t.VisualTree = bd;
            return t;
        }

        // 滑动开关：打开时灰渐变+白钮居右，关闭时淡灰底+白钮居左
        private FrameworkElement BuildToggle(bool on)
        {
            // A 40x22 pill: radius 11 is half the height; the 16 dot with a side margin of 3
            // leaves (22-16)/2 = 3 above and below too, so the gap around the knob is even.
            var g = new Grid { Width = 40, Height = 22 };
            var track = new Border
            {
                CornerRadius = new CornerRadius(11),
                BorderThickness = new Thickness(1)
            };
            // Purely visual: the state comes from the constructor argument and nothing here
            // changes it.
            if (on)
            {
                track.Background = SilverBrush();
                track.BorderBrush = System.Windows.Media.Brushes.Transparent;
                track.Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(0x3A, 0x42, 0x50),
                    Opacity = 0.30, BlurRadius = 12, ShadowDepth = 0, Direction = 270
                };
            }
            else
            {
                track.Background = new SolidColorBrush(Color.FromRgb(0xD5, 0xDA, 0xE1));
                track.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE1, 0xE5, 0xEB));
            }
            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 16, Height = 16,
                Fill = System.Windows.Media.Brushes.White,
                Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(0x28, 0x33, 0x43),
                    Opacity = 0.25, BlurRadius = 3, ShadowDepth = 1, Direction = 270
                },
                HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Margin = on ? new Thickness(0, 0, 3, 0) : new Thickness(3, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The track is added first so the dot draws on top of it.
            g.Children.Add(track);
            g.Children.Add(dot);
            return g;
        }

        // 八爪小图标（头部品牌标记那一块）
        private static Canvas BuildLogo(Brush fill)
        {
            // Coordinates are in a 24x24 space; children draw in the order they are added, so the
            // eye ends up on top.
            var c = new Canvas { Width = 24, Height = 24 };
            var ear1 = new Polygon
            {
                Fill = fill,
                Points = new PointCollection
                {
                    new Point(7.3, 8.8), new Point(6.8, 3.6), new Point(9.7, 6.2)
                }
            };
            var ear2 = new Polygon
            {
                Fill = fill,
                Points = new PointCollection
                {
                    new Point(16.7, 8.8), new Point(17.2, 3.6), new Point(14.3, 6.2)
                }
            };
            var head = new System.Windows.Shapes.Ellipse { Width = 11, Height = 10, Fill = fill };
            Canvas.SetLeft(head, 6.5); Canvas.SetTop(head, 5.6);
            // The arc runs from (5.5,13.6) to (18.5,13.6), 13 units apart, twice the 6.5 x radius,
            // so it is half an ellipse; sweep flag 0 bends it below the chord and Z closes it back
            // along the chord.
            var arms = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 5.5 13.6 A 6.5 6.2 0 0 0 18.5 13.6 Z"),
                Fill = fill
            };
            // The eye uses its own fixed color, not the fill argument, so it keeps that color
            // whatever brush the caller passes.
            var eye = new System.Windows.Shapes.Ellipse
            {
                Width = 3.6, Height = 3.6,
                Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0x4D, 0x67))
            };
            Canvas.SetLeft(eye, 17.9); Canvas.SetTop(eye, 1.7);
            c.Children.Add(ear1); c.Children.Add(ear2);
            c.Children.Add(head); c.Children.Add(arms); c.Children.Add(eye);
            return c;
        }
    }
}
