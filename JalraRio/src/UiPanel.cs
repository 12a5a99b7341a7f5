using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace JalraRio
{
/// <summary>
/// 设置面板。
/// 使用独立的 WebView2 引擎资料夹（wv2data_ui）。
/// </summary>
public class WebSettingsWindow : Window
{
    WebView2 wv;
    Border frame;
    /// <summary>
    /// Set by win:drag and cleared by win:dragend. While it is set, each win:move offset is
    /// measured from dragStartL/dragStartT, the position saved when the drag began, so offsets are
    /// cumulative rather than per step.
    /// </summary>
    bool dragging;
    double dragStartL, dragStartT;

    public WebSettingsWindow()
    {
        Title = "八爪桌宠 · 设置";
        // 桌宠·半适应小窗：1400×900
        Width = 1400; Height = 900;
        MinWidth = 1000; MinHeight = 640;
        // 无边框窗：移动 + 缩放
        ResizeMode = ResizeMode.CanResize;
        ShowInTaskbar = true;
        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EEF0F3"));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // 无边框：关闭系统标题栏与 Aero 玻璃
        var chrome = new WindowChrome
        {
            CaptionHeight = 0,
            GlassFrameThickness = new Thickness(0),
            ResizeBorderThickness = new Thickness(6),
            UseAeroCaptionButtons = false,
        };
        // A caption height of 0 removes the system title bar, and the 6-pixel resize border keeps
        // the window resizable from its edges.
        WindowChrome.SetWindowChrome(this, chrome);

        wv = new WebView2();
        frame = new Border { Child = wv };
        Content = frame;
        // InitAsync is async void, so the constructor returns before WebView2 is ready; its
        // failures are handled inside it and never reach the caller.
        InitAsync();
    }

    // ---- DWM：直接让 DWM 渲染圆角细边，失败时回退到 WPF 边框 ----
    [DllImport("dwmapi.dll", PreserveSig = true)]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);

    /// <summary>
    /// The window handle exists only once the source is initialized, so the DWM calls are made
    /// here. The result of the corner call is ignored, and only the border-color result decides
    /// whether the WPF border is drawn instead.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        try
        {
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // 圆角（Win11）
            int round = 2; // DWMWCP_ROUND
            DwmSetWindowAttribute(hwnd, 33, ref round, sizeof(int));
            // 边框色（Win11 22000+）：浅灰，与回退边框同色
            int col = 0x00C0B2A8; // BGR: R=A8 G=B2 B=C0
            int hr = DwmSetWindowAttribute(hwnd, 34, ref col, sizeof(int));
            // 若失败（旧系统），回退到 WPF 边框
            if (hr != 0)
            {
                frame.BorderThickness = new Thickness(1);
                frame.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A8B2C0"));
            }
        }
        catch (Exception) { }
    }

    async void InitAsync()
    {
        try
        {
            string dataDir = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(typeof(WebSettingsWindow).Assembly.Location),
                "wv2data_ui");
            if (!System.IO.Directory.Exists(dataDir)) System.IO.Directory.CreateDirectory(dataDir);

            var opts = new CoreWebView2EnvironmentOptions(null, null, null, false);
            opts.AdditionalBrowserArguments = "--disable-features=msWebOOUI,msPdfOOUI,msSmartScreenProtection --noerrdialogs";
            // Passing a null browser folder makes WebView2 use the installed runtime. The separate
            // data folder keeps this window's profile apart from the DIY editor's.
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir, opts);
            await wv.EnsureCoreWebView2Async(env);

            var c = wv.CoreWebView2;
            c.Settings.AreDefaultContextMenusEnabled = false;
            c.Settings.AreBrowserAcceleratorKeysEnabled = false;
            c.Settings.IsZoomControlEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            c.Settings.AreDevToolsEnabled = false;
            // Marking the event handled stops the page from opening any new window.
            c.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
            c.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e)
            {
                try
                {
                    // Any exception in this handler, including one from a message that is not a
                    // string, is swallowed by the catch below, so a bad message never reaches the
                    // window.
                    string msg = e.TryGetWebMessageAsString();
                    Log.W("设置面板消息: " + msg);
                    if (msg == "win:min")
                    {
                        WindowState = WindowState.Minimized;
                    }
                    else if (msg == "win:close")
                    {
                        Close();
                    }
                    else if (msg == "win:drag")
                    {
                        dragging = true;
                        dragStartL = Left;
                        dragStartT = Top;
                    }
                    else if (msg != null && msg.StartsWith("win:move:"))
                    {
                        // A move that arrives without a prior win:drag is dropped.
                        if (!dragging) return;
                        // Substring(9) removes the "win:move:" prefix. For example,
                        // "win:move:12.5:-30" with a drag starting at (100, 200) moves the window
                        // to Left 112.5 and Top 170. Invariant culture means the page must send
                        // "." as the decimal point.
                        string[] p = msg.Substring(9).Split(':');
                        double dx, dy;
                        if (p.Length == 2
                            && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out dx)
                            && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out dy))
                        {
                            Left = dragStartL + dx;
                            Top = dragStartT + dy;
                        }
                    }
                    else if (msg == "win:dragend")
                    {
                        dragging = false;
                    }
                }
                catch (Exception) { }
            };

            int port = AppEntry.Cfg != null ? AppEntry.Cfg.GetNext<int>("ui_port", 8765) : 8765;
            // The _t tick value changes on every open, so the browser cannot serve a cached copy
            // of the page.
            c.Navigate("http://127.0.0.1:" + port + "/?_t=" + DateTime.UtcNow.Ticks);
        }
        catch (Exception ex)
        {
            Log.W("设置面板 WebView2 初始化失败: " + ex.Message);
            try
            {
                // If WebView2 cannot start, the same local page is opened in the default browser
                // and this window closes itself.
                int port = AppEntry.Cfg != null ? AppEntry.Cfg.GetNext<int>("ui_port", 8765) : 8765;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://127.0.0.1:" + port + "/") { UseShellExecute = true });
            }
            catch (Exception) { }
            Close();
        }
    }
}

public class DiyEditorWindow : Window
{
    WebView2 wv;

    public DiyEditorWindow()
    {
        Title = "DIY 键盘编辑器";
        Width = 1280; Height = 880;
        MinWidth = 760; MinHeight = 540;
        // 编辑器可自由移动/缩放
        ResizeMode = ResizeMode.CanResize;
        ShowInTaskbar = true;
        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EEF0F3"));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // 恢复上次位置/尺寸
        try
        {
            // The expected format is "left,top,width,height", as written by SaveRect. The saved
            // bounds are used only if every part parses, the size is at least the minimum, and the
            // window lies within the virtual screen plus 40 pixels of slack. For example, on a
            // screen spanning 0 to 1920, left 1900 with width 1280 ends at 3180, which is past
            // 1960, so the window stays centered.
            string geo = AppEntry.Cfg.GetNext<string>("diywin", null);
            if (geo != null)
            {
                string[] p = geo.Split(',');
                double l, t, w, h;
                if (p.Length == 4
                    && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out l)
                    && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out t)
                    && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out w)
                    && double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out h)
                    && w >= MinWidth && h >= MinHeight
                    // 位置须落在虚拟屏幕（多屏）范围内，避免窗口被拉到屏外
                    && l >= SystemParameters.VirtualScreenLeft - 40
                    && t >= SystemParameters.VirtualScreenTop - 40
                    && l + w <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth + 40
                    && t + h <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight + 40)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = l; Top = t; Width = w; Height = h;
                }
            }
        }
        catch (Exception) { }
        // SaveRect runs on every close, including the close made when WebView2 fails to start.
        Closing += delegate { SaveRect(); };
        wv = new WebView2();
        // 直接占满窗口
        Content = wv;
        InitAsync();
    }

    void SaveRect()
    {
        try
        {
            // Bounds are stored only in the Normal state, so a minimized or maximized size never
            // replaces the last normal one, although the config is saved either way.
            if (WindowState == WindowState.Normal)
                AppEntry.Cfg.next["diywin"] = Math.Round(Left) + "," + Math.Round(Top) + "," + Math.Round(Width) + "," + Math.Round(Height);
            AppEntry.Cfg.Save();
        }
        catch (Exception) { }
    }

    async void InitAsync()
    {
        try
        {
            string dataDir = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(typeof(DiyEditorWindow).Assembly.Location),
                "wv2data_diy");
            if (!System.IO.Directory.Exists(dataDir)) System.IO.Directory.CreateDirectory(dataDir);

            var opts = new CoreWebView2EnvironmentOptions(null, null, null, false);
            opts.AdditionalBrowserArguments = "--disable-features=msWebOOUI,msPdfOOUI,msSmartScreenProtection --noerrdialogs";
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir, opts);
            await wv.EnsureCoreWebView2Async(env);

            var c = wv.CoreWebView2;
            c.Settings.AreDefaultContextMenusEnabled = false;
            c.Settings.AreBrowserAcceleratorKeysEnabled = false;
            c.Settings.IsZoomControlEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            c.Settings.AreDevToolsEnabled = false;
            c.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };

            int port = AppEntry.Cfg != null ? AppEntry.Cfg.GetNext<int>("ui_port", 8765) : 8765;
            // The editor loads diy.html from the same local server as the settings page.
            c.Navigate("http://127.0.0.1:" + port + "/web/diy.html?_t=" + DateTime.UtcNow.Ticks);
        }
        catch (Exception ex)
        {
            Log.W("DIY编辑器 WebView2 初始化失败: " + ex.Message);
            // Unlike the settings window, the editor has no browser fallback and simply closes.
            Close();
        }
    }
}

/// <summary>RGB色板：传入/传出 #rrggbb</summary>
public static class Palette
{
    /// <summary>
    /// Surrounding whitespace and any leading '#' are stripped, then exactly six hex digits are
    /// required, so "#ff8800" gives (255, 136, 0). Null input, a three-digit form such as "#fff",
    /// or any non-hex character returns Lime.
    /// </summary>
    public static Color ParseHex(string s)
    {
        try
        {
            if (s == null) return Colors.Lime;
            s = s.Trim().TrimStart('#');
            if (s.Length == 6)
                return Color.FromRgb(Convert.ToByte(s.Substring(0, 2), 16),
                                     Convert.ToByte(s.Substring(2, 2), 16),
                                     Convert.ToByte(s.Substring(4, 2), 16));
        }
        catch (Exception) { }
        return Colors.Lime;
    }
}

}
