using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace JalraRio
{
    /// <summary>
    /// Live2D 桌宠层：透明背景的 WebView2（独立资料夹 wv2data_pet）显示 web/index.html。
    /// 桌宠窗口 AllowsTransparency，且这一层夹在两层 WPF 画布之间，HwndHost 版的 WebView2 在这种窗口里不显示、
    /// 也压不住上层，所以用合成版 WebView2CompositionControl；
    /// skins 文件夹映射到虚拟主机 zhuobassets，web 文件夹映射到 zhuobaweb。
    /// 页面就绪前的调用先排队，就绪后按序发出；页面发来的 "win:" 消息交给 OnWinCommand。
    /// </summary>
    public class Live2DHost
    {
        public event Action<string> OnWinCommand;

        readonly string webDir, skinsDir;
        WebView2CompositionControl wv;
        bool ready;
        bool visible = true;
        int loads;   // 每次 LoadModel 换一个 ?mv=，页面才会重载同一模型
        // 未就绪时的待发消息：(类别, JSON)；state/overlay/model/diy/pet 只留最新一条，cmd 全部保留
        readonly List<KeyValuePair<string, string>> pending = new List<KeyValuePair<string, string>>();
        static readonly JavaScriptSerializer ser = new JavaScriptSerializer();

        public Live2DHost(string webDir, string skinsDir)
        {
            this.webDir = webDir;
            this.skinsDir = skinsDir;
        }

        public bool VisibleNow { get { return visible && wv != null && wv.IsVisible; } }

        public UIElement CreateControl()
        {
            wv = new WebView2CompositionControl();
            wv.DefaultBackgroundColor = System.Drawing.Color.Transparent;
            return wv;
        }

        public async void InitAsync()
        {
            try
            {
                string dataDir = Path.Combine(Path.GetDirectoryName(typeof(Live2DHost).Assembly.Location), "wv2data_pet");
                Directory.CreateDirectory(dataDir);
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
                c.SetVirtualHostNameToFolderMapping("zhuobassets", skinsDir, CoreWebView2HostResourceAccessKind.Allow);
                c.SetVirtualHostNameToFolderMapping("zhuobaweb", webDir, CoreWebView2HostResourceAccessKind.Allow);
                c.NewWindowRequested += (s, e) => { e.Handled = true; };
                c.WebMessageReceived += (s, e) =>
                {
                    try
                    {
                        string msg = e.TryGetWebMessageAsString();
                        if (msg != null && msg.StartsWith("win:") && OnWinCommand != null) OnWinCommand(msg);
                    }
                    catch (Exception) { }
                };
                c.NavigationCompleted += (s, e) =>
                {
                    if (!e.IsSuccess) { Log.W("桌宠层页面加载失败: " + e.WebErrorStatus); return; }
                    ready = true;
                    foreach (var kv in pending) Post(kv.Key, kv.Value);
                    pending.Clear();
                };
                c.Navigate("https://zhuobaweb/index.html?host=1");
            }
            catch (Exception ex) { Log.W("桌宠层 WebView2 初始化失败: " + ex.Message); }
        }

        // 每条消息 = {"t":类别,"d":数据}
        void Send(string kind, string json)
        {
            if (!ready)
            {
                if (kind != "cmd") pending.RemoveAll(kv => kv.Key == kind);
                pending.Add(new KeyValuePair<string, string>(kind, json));
                return;
            }
            Post(kind, json);
        }

        void Post(string kind, string json)
        {
            try { wv.CoreWebView2.PostWebMessageAsJson("{\"t\":\"" + kind + "\",\"d\":" + json + "}"); }
            catch (Exception e) { Log.W("桌宠层消息失败: " + e.Message); }
        }

        public void LoadModel(string skinRelDir, string modelJson, bool flip, double correct, double ox, double oy)
        {
            var m = new Dictionary<string, object>();
            string url = "https://zhuobassets/";
            foreach (string seg in (skinRelDir + "/cat_model").Split('/')) url += Uri.EscapeDataString(seg) + "/";
            m["url"] = url + Uri.EscapeDataString(modelJson ?? "") + "?mv=" + (++loads);
            m["flip"] = flip ? 1 : 0; m["correct"] = correct; m["ox"] = ox; m["oy"] = oy;
            Send("model", ser.Serialize(m));
        }

        public void SetVisible(bool v)
        {
            visible = v;
            if (wv != null) wv.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
        }

        public void Push(string stateJson) { Send("state", stateJson); }
        public void Cmd(string name, int arg) { Send("cmd", "{\"c\":" + ser.Serialize(name) + ",\"a\":" + arg + "}"); }
        public void CmdStr(string name, string arg) { Send("cmd", "{\"c\":" + ser.Serialize(name) + ",\"n\":" + ser.Serialize(arg ?? "") + "}"); }
        public void SetOverlay(string json) { Send("overlay", json); }
        public void SetDiy(string json) { Send("diy", json); }
        public void SetPetMode(bool on) { Send("pet", on ? "1" : "0"); }
    }
}
