// 替身：WebView2 引导安装程序。/silent /install 时在当前用户的 EdgeUpdate 客户端键下写入 pv（版本号），
// 也就是安装程序 HasWebView2 检查的位置；不下载、不安装任何东西。
using System;
using Microsoft.Win32;

static class WebView2Setup
{
    const string ClientKey = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    static int Main(string[] args)
    {
        if (Array.IndexOf(args, "/install") < 0) return 1;
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ClientKey))
            k.SetValue("pv", "131.0.2903.70");
        return 0;
    }
}
