/*
 * Runs a borderless, transparent bar window, 34 DIP high, that sits just above a CatWindow and
 * passes every mouse action on it to the host as a command string. A left press picks a mode:
 * resize if it lands within 26 DIP of either edge, drag otherwise. The press also records the
 * physical cursor position and the DPI scale, and captures the mouse. Each later move sends the
 * cursor offset since that press, converted to DIP, and the button-up sends the matching end
 * command. Presses inside the two buttons are skipped so their Click handlers fire instead. The
 * host keeps the bar aligned through SyncPos and toggles it with SafeShow and SafeHide.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace JalraRio
{
    // 桌宠上方的自绘标题栏：无边框透明窗口，跟随桌宠位置和宽度。
    // 拖动中间区域移动桌宠，拖动左右两端缩放桌宠，右侧有最小化/关闭按钮；所有操作都以命令字符串交给宿主处理。
    // 窗口带 WS_EX_TOOLWINDOW（不进 Alt+Tab）并设 WDA_EXCLUDEFROMCAPTURE（录屏/截图里不可见）。
    public class TitleBarWindow : Window
    {
        [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011; // Windows 10 2004+：窗口对屏幕/录屏画面捕获不可见
        /// <summary>
        /// Both style writers in this class read the current extended style first and then OR or
        /// mask single bits, so other extended-style bits are kept.
        /// </summary>
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr h, int i, int v);
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        /// <summary>
        /// The pet window whose position and width the bar tracks; this is separate from the
        /// inherited Window.Owner, which SafeShow sets on its own.
        /// </summary>
        private CatWindow owner;
        /// <summary>
        /// Receives every user action; the bar never moves, resizes or closes the pet itself.
        /// </summary>
        private Action<string> cmd;
        private Button btnMin, btnClose;
        /// <summary>
        /// Set by the first SafeShow and never cleared, so SafeHide does nothing only until the bar
        /// has been shown once.
        /// </summary>
        private bool shown;

        // 拖拽/缩放：GetCursorPos 物理像素差 ÷ PresentationSource 的 DPI 比例
        [StructLayout(LayoutKind.Sequential)] struct POINT { public int X; public int Y; }
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
        /// <summary>
        /// OnDown sets one of these, and OnUp clears it and sends the matching end command.
        /// </summary>
        private bool dragging, resizing;
        private Point startScr;            // 按下时屏幕（物理像素）
        /// <summary>
        /// Physical pixels per DIP along X, refreshed on each press; it stays 1.0 when the
        /// presentation source is missing or reports a factor of 0.01 or less.
        /// </summary>
        private double pxPerDip = 1.0;

        // cmd 约定：win:min / win:close / win:drag / win:move:dx:dy / win:dragend / win:rsz:tl|tr / win:resize:dx:dy / win:rszend，
        // 由宿主处理。关闭窗口时只隐藏不销毁。
        public TitleBarWindow(CatWindow owner, Action<string> cmd)
        {
            this.owner = owner;
            this.cmd = cmd;
            Title = "八爪桌宠 标题栏";
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Height = 34;
            // ActualWidth is 0 before the pet has been laid out, so the requested Width is the
            // fallback.
            Width = (owner.ActualWidth > 0 ? owner.ActualWidth : owner.Width);
            Content = BuildBar();
            MouseLeftButtonDown += OnDown;
            MouseMove += OnMove;
            MouseLeftButtonUp += OnUp;
            // Closing is cancelled and the window is only hidden, so this same instance, with its
            // handle and style bits, can be shown again through SafeShow.
            Closing += delegate(object o, CancelEventArgs e) { e.Cancel = true; Hide(); };
        }

        // 窗口句柄建好后：设置录屏排除、工具窗口样式，并按配置应用点击穿透
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                // The result is only logged; a failed capture exclusion does not stop the style
                // changes below.
                bool ok = SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);
                int es = GetWindowLong(hwnd, GWL_EXSTYLE);
                SetWindowLong(hwnd, GWL_EXSTYLE, es | WS_EX_TOOLWINDOW);

                // 点击穿透复用桌宠的 click_through 配置
                ApplyClickThrough(AppEntry.Cfg.GetNext<bool>("click_through", false));
                Log.W("标题栏窗口 创建完成 采集排除=" + ok);
            }
            catch (Exception ex)
            {
                // Any failure above is logged and the bar still works, only without the styles not
                // yet applied.
                Log.W("标题栏窗口 初始化失败: " + ex.Message);
            }
        }

        // 跟随桌宠位置（位于桌宠上方 39），宽度跟随桌宠当前实际显示宽度
        public void SyncPos()
        {
            Left = owner.Left;
            // With a 34-DIP bar, an offset of 39 leaves a 5-DIP gap between the bar's bottom and
            // the pet's top.
            Top = owner.Top - 39;
            double w = (owner.ActualWidth > 0 ? owner.ActualWidth : owner.Width);
            // The width is updated only when the reported width is over 10 and differs by more
            // than 0.5, so tiny or unlaid-out widths and sub-pixel jitter do not reassign Width on
            // every sync.
            if (w > 10 && Math.Abs(Width - w) > 0.5) Width = w;
        }
        public void SafeShow()
        {
            SyncPos();
            // 桌宠可见时把它设为 Owner，让标题栏随桌宠一起关闭/最小化
            if (Owner == null) { try { if (owner.IsVisible) Owner = owner; } catch (Exception) { } }
            Show();
            shown = true;
        }
        public void SafeHide() { if (shown) Hide(); }

        // 点击穿透：窗口句柄存在时置/复位 WS_EX_TRANSPARENT
        public void ApplyClickThrough(bool through)
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;
            int es = GetWindowLong(hwnd, GWL_EXSTYLE);
            // Only the transparent bit changes, so the tool-window bit set in OnSourceInitialized
            // survives.
            if (through) es |= WS_EX_TRANSPARENT; else es &= ~WS_EX_TRANSPARENT;
            SetWindowLong(hwnd, GWL_EXSTYLE, es);
        }

        private void OnDown(object o, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // Presses on the min or close buttons start neither a drag nor a resize and take no
            // capture.
            if (IsInButton(e.OriginalSource)) return;
            // 按下瞬间记下屏幕物理坐标 + 当前 DPI 比例（鼠标差 / pxPerDip = WPF 设备无关值）
            POINT sp; GetCursorPos(out sp);
            // GetCursorPos gives physical screen pixels, unlike e.GetPosition. Keeping the start
            // point in screen pixels means the offset does not depend on where the bar itself has
            // moved to.
            startScr = new Point(sp.X, sp.Y);
            pxPerDip = 1.0;
            try
            {
                var src = PresentationSource.FromVisual(this);
                if (src != null && src.CompositionTarget != null)
                {
                    // M11 is the horizontal device scale, for example 1.5 at 150% scaling; the
                    // same factor is used for both axes.
                    double m = src.CompositionTarget.TransformToDevice.M11;
                    if (m > 0.01) pxPerDip = m;
                }
            }
            catch (Exception) { }
            Point pt = e.GetPosition(this);
            // With a 300-DIP-wide bar, X ≤ 26 starts a top-left resize, X ≥ 274 a top-right
            // resize, and anything between starts a drag.
            if (pt.X <= 26) { resizing = true; Cursor = Cursors.SizeNWSE; cmd("win:rsz:tl"); }
            else if (pt.X >= ActualWidth - 26) { resizing = true; Cursor = Cursors.SizeNESW; cmd("win:rsz:tr"); }
            else { dragging = true; Cursor = Cursors.SizeAll; cmd("win:drag"); }
            // Capture keeps MouseMove and MouseLeftButtonUp arriving here even when the cursor
            // leaves the small bar mid-gesture.
            Mouse.Capture(this);
        }
        private void OnMove(object o, MouseEventArgs e)
        {
            Point pt = e.GetPosition(this);
            // With no gesture active, only the cursor shape is previewed, using the same 26-DIP
            // edge zones as OnDown.
            if (!dragging && !resizing)
            {
                if (pt.X <= 26) Cursor = Cursors.SizeNWSE;
                else if (pt.X >= ActualWidth - 26) Cursor = Cursors.SizeNESW;
                else Cursor = Cursors.Arrow;
                return;
            }
            POINT sp; GetCursorPos(out sp);        // 屏幕物理像素差 ÷ pxPerDip = 设备无关
            // The offset is cumulative from the press, not incremental. For example, a move from
            // (100,100) to (130,110) physical pixels at pxPerDip 1.5 gives dx 20 and dy 6.67.
            double dx = (sp.X - startScr.X) / pxPerDip;
            double dy = (sp.Y - startScr.Y) / pxPerDip;
            // Invariant culture and "0.##" keep a dot separator and at most two decimals, so the
            // colon-separated fields read the same under any locale; the example above becomes
            // "win:move:20:6.67".
            string ds = dx.ToString("0.##", CultureInfo.InvariantCulture) + ":" + dy.ToString("0.##", CultureInfo.InvariantCulture);
            if (dragging) cmd("win:move:" + ds);
            else if (resizing) cmd("win:resize:" + ds);
        }
        private void OnUp(object o, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            if (dragging) { dragging = false; cmd("win:dragend"); }
            else if (resizing) { resizing = false; cmd("win:rszend"); }
            // Capture is released even when no gesture flag was set.
            Mouse.Capture(null);
        }

        // 按钮区域别被「整窗口拖拽」逻辑吃掉（否则按下去拖动而非点按钮）
        private bool IsInButton(object src)
        {
            // Walks up from the hit element toward the window: Visual parents come from the visual
            // tree, and non-visual content such as text runs goes through the logical tree. The
            // walk stops at the window itself or at a null parent.
            DependencyObject s = src as DependencyObject;
            while (s != null && !ReferenceEquals(s, this))
            {
                if (ReferenceEquals(s, btnMin) || ReferenceEquals(s, btnClose)) return true;
                s = s is Visual ? VisualTreeHelper.GetParent(s) : LogicalTreeHelper.GetParent(s);
            }
            return false;
        }

        // 浅白半透明底 + 八爪图标 + 柔和圆角（标题栏宽度跟随桌宠实际宽度）
        private UIElement BuildBar()
        {
            Border card = new Border();
            card.CornerRadius = new CornerRadius(16);
            // An angle of 90 makes the gradient run from top to bottom.
            card.Background = new LinearGradientBrush(Color.FromArgb(0xF2, 0xFA, 0xFB, 0xFD),
                Color.FromArgb(0xE4, 0xEE, 0xF0, 0xF3), 90);
            Grid g = new Grid();
            // Column 0 takes the remaining width for the logo and title; the Auto column 1 is
            // sized to the two buttons.
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
            card.Child = g;
            StackPanel left = new StackPanel();
            left.Orientation = Orientation.Horizontal;
            left.VerticalAlignment = VerticalAlignment.Center;
            left.Margin = new Thickness(14, 0, 0, 0);
            Grid.SetColumn(left, 0);
            left.Children.Add(BuildLogo());
            left.Children.Add(BuildTitleText());
            StackPanel right = new StackPanel();
            right.Orientation = Orientation.Horizontal;
            right.VerticalAlignment = VerticalAlignment.Center;
            right.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(right, 1);
            // Both buttons are kept in fields because IsInButton matches them by reference.
            btnMin = MakeButton(false);
            btnMin.Margin = new Thickness(0, 0, 7, 0);
            btnMin.Click += delegate { cmd("win:min"); };
            btnClose = MakeButton(true);
            btnClose.Click += delegate { cmd("win:close"); };
            right.Children.Add(btnMin);
            right.Children.Add(btnClose);
            g.Children.Add(left);
            g.Children.Add(right);
            return card;
        }
        // 图标：程序目录下的 tray_icon.png，没有则回退矢量图形
        private UIElement BuildLogo()
        {
            try
            {
                // If the directory is null, it falls back to an empty string, so Combine yields a
                // bare file name resolved against the current directory.
                string dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string png = System.IO.Path.Combine(dir ?? "", "tray_icon.png");
                if (System.IO.File.Exists(png))
                {
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    // OnLoad reads the whole image during EndInit, so the file is not kept open
                    // afterward; Freeze makes the bitmap read-only.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.UriSource = new Uri(png);
                    bi.EndInit(); bi.Freeze();
                    return new Image { Source = bi, Width = 19, Height = 19, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                }
            }
            catch (Exception) { }
            // 回退矢量图标
            LinearGradientBrush fill = new LinearGradientBrush(Color.FromRgb(74, 83, 97), Color.FromRgb(46, 53, 66), 45);
            // The 24×24 drawing is scaled by the Viewbox to 19×19, the same size as the bitmap, so
            // the title text lands in the same place either way.
            Canvas c = new Canvas();
            c.Width = 24; c.Height = 24;
            Polygon ear1 = new Polygon { Fill = fill, Points = new PointCollection { new Point(7.3, 8.8), new Point(6.8, 3.6), new Point(9.7, 6.2) } };
            Polygon ear2 = new Polygon { Fill = fill, Points = new PointCollection { new Point(16.7, 8.8), new Point(17.2, 3.6), new Point(14.3, 6.2) } };
            Ellipse head = new Ellipse { Width = 11, Height = 10, Fill = fill }; Canvas.SetLeft(head, 6.5); Canvas.SetTop(head, 5.6);
            Path body = new Path(); body.Data = Geometry.Parse("M 5.5 13.6 A 6.5 6.2 0 0 0 18.5 13.6 Z"); body.Fill = fill;
            Ellipse nose = new Ellipse { Width = 3.6, Height = 3.6, Fill = new SolidColorBrush(Color.FromRgb(255, 77, 103)) }; Canvas.SetLeft(nose, 17.9); Canvas.SetTop(nose, 1.7);
            c.Children.Add(ear1); c.Children.Add(ear2); c.Children.Add(head); c.Children.Add(body); c.Children.Add(nose);
            return new Viewbox { Width = 19, Height = 19, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Child = c };
        }
        // 标题文字：深蓝灰 + 半粗 13px
        private TextBlock BuildTitleText()
        {
            TextBlock t = new TextBlock();
            // A comma-separated family list lets glyphs missing from the first font, such as the
            // Chinese title, fall back to the second.
            t.FontFamily = new FontFamily("Segoe UI, Microsoft YaHei");
            t.FontSize = 13; t.FontWeight = FontWeights.SemiBold;
            t.Foreground = new SolidColorBrush(Color.FromRgb(58, 66, 80));
            Run r = new Run("八爪桌宠"); t.Inlines.Add(r);
            return t;
        }
        // 圆角按钮：自定义 ControlTemplate + 小圆钮（浅底 + 细边，hover 变暖红/深底）
        private Button MakeButton(bool isClose)
        {
            Button b = new Button();
            b.Width = 27; b.Height = 27;
            b.Cursor = Cursors.Hand;
            b.Padding = new Thickness(0);
            // Clicking these buttons does not move keyboard focus onto them.
            b.Focusable = false;
            b.Background = new SolidColorBrush(Color.FromArgb(0xE8, 0xFF, 0xFF, 0xFF));
            b.BorderBrush = new SolidColorBrush(Color.FromArgb(0x80, 194, 200, 210));
            b.BorderThickness = new Thickness(1);
            // The custom template drops the default button chrome and its hover visuals, which is
            // why hover colors are swapped by the event handlers below.
            b.Template = MakeRoundTemplate();
            if (isClose)
            {
                Path x = new Path();
                x.Data = Geometry.Parse("M 1 1 L 11 11 M 11 1 L 1 11");
                x.Width = 12; x.Height = 12; x.Stretch = Stretch.Uniform;
                x.Stroke = new SolidColorBrush(Color.FromRgb(74, 83, 97));
                x.StrokeThickness = 1.8;
                x.StrokeStartLineCap = System.Windows.Media.PenLineCap.Round;
                x.StrokeEndLineCap = System.Windows.Media.PenLineCap.Round;
                b.Content = x;
            }
            else
            {
                Rectangle bar = new Rectangle();
                bar.Width = 10; bar.Height = 2; bar.RadiusX = 1; bar.RadiusY = 1;
                bar.Fill = new SolidColorBrush(Color.FromRgb(74, 83, 97));
                b.Content = bar;
            }
            // The normal brushes are captured once so MouseLeave can restore them exactly.
            Brush nBg = b.Background, nBd = b.BorderBrush;
            Brush hBg = isClose ? (Brush)new SolidColorBrush(Color.FromArgb(0xEB, 0xE5, 0x48, 0x4D)) : (Brush)new SolidColorBrush(Color.FromArgb(0xD9, 59, 67, 80));
            Brush hBd = isClose ? (Brush)new SolidColorBrush(Color.FromRgb(229, 72, 77)) : (Brush)new SolidColorBrush(Color.FromRgb(59, 67, 80));
            b.MouseEnter += delegate { b.Background = hBg; b.BorderBrush = hBd; };
            b.MouseLeave += delegate { b.Background = nBg; b.BorderBrush = nBd; };
            return b;
        }
        // 圆角模板：FrameworkElementFactory 装 Border(CornerRadius=9) 套住内容，背景/边框/内边距绑定到按钮自身
        private static ControlTemplate MakeRoundTemplate()
        {
            ControlTemplate t = new ControlTemplate(typeof(Button));
            FrameworkElementFactory fborder = new FrameworkElementFactory(typeof(Border));
            fborder.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            fborder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            // The TemplatedParent bindings make the Border follow the button's own Background,
            // BorderBrush and Padding, so the hover handlers only need to change properties on the
            // button.
            fborder.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            fborder.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            fborder.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            FrameworkElementFactory fcontent = new FrameworkElementFactory(typeof(ContentPresenter));
            // Centering the presenter keeps the 12-DIP cross or the 10×2 bar in the middle of the
            // 27-DIP button.
            fcontent.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            fcontent.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            fborder.AppendChild(fcontent);
            t.VisualTree = fborder;
            return t;
        }
    }
}
