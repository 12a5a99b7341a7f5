// 替身：cmd.exe。只认卸载程序的命令行：/c ping -n N 主机 >nul & rd /s /q "%变量%"
// ping -n N 等 N-1 秒（每次回显间隔一秒）；rd /s /q 展开环境变量后递归删除文件夹。
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

static class Cmd
{
    static int Main(string[] args)
    {
        if (args.Length == 0 || !args[0].Equals("/c", StringComparison.OrdinalIgnoreCase)) return 1;
        var cmd = new List<string>();
        for (int i = 1; i <= args.Length; i++)
        {
            if (i == args.Length || args[i] == "&") { Run(cmd); cmd.Clear(); }
            else if (!args[i].StartsWith(">")) cmd.Add(args[i]);
        }
        return 0;
    }

    static void Run(List<string> c)
    {
        if (c.Count == 0) return;
        if (c[0] == "ping")
        {
            int n = 4;
            int at = c.IndexOf("-n");
            if (at >= 0 && at + 1 < c.Count) int.TryParse(c[at + 1], out n);
            // This only sleeps. The real ping also sends N echo requests one second apart.
            Thread.Sleep(Math.Max(0, n - 1) * 1000);
        }
        else if (c[0] == "rd" || c[0] == "rmdir")
        {
            string dir = Environment.ExpandEnvironmentVariables(c[c.Count - 1].Trim('"'));
            bool recurse = c.Contains("/s");
            try { Directory.Delete(dir, recurse); } catch (Exception e) { Console.Error.WriteLine(e.Message); }
        }
    }
}
