using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace JalraRio.Tests
{
    /// <summary>
    /// 安装程序与卸载程序作为独立进程在 Mono + Xvfb（DISPLAY）下运行，对话框由测试用 xdotool 点按钮。
    /// </summary>
    public class InstallerTests
    {
        /// <summary>
        /// Installed sets InstallLocation here. A confirmed uninstall must delete the key, and a
        /// cancelled one must keep it.
        /// </summary>
        const string UninstallKey = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\JalraRioPet";

        static string Xdo(params string[] args)
        {
            // timeout caps each xdotool call at 30 s, so a window that never appears fails the
            // test instead of hanging it.
            var psi = new ProcessStartInfo("timeout", "30 xdotool " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o.Trim(); }
        }

        // 等到名为 name 的按钮（Mono 的对话框按钮是独立 X 窗口）出现并点它。
        // 只用一条 X 连接等（search --sync，Xdo 限 30 秒）：程序启动时若不断有新连接开关，Xvfb 偶尔会拒绝它的连接
        static void Click(string name)
        {
            // The anchors make only a window named exactly name match.
            string w = Xdo("search", "--sync", "--onlyvisible", "--name", "'^" + name + "$'");
            Assert.True(w.Length > 0, "没有出现按钮 " + name);
            // Uses the first matching window and clicks at 5,5 inside it.
            Xdo("mousemove", "--window", w.Split('\n')[0], "5", "5", "click", "1");
        }

        static Process Run(string exe, string home, string cwd)
        {
            // 输出要读走，否则 Mono WinForms 的警告写满管道会卡住进程
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, WorkingDirectory = cwd, RedirectStandardOutput = true, RedirectStandardError = true };
            // HOME is redirected, so Mono's registry and the desktop folder land under the temp
            // dir that the asserts read.
            psi.EnvironmentVariables["HOME"] = home;
            // The cmd stub's build folder comes first on PATH, so cmd resolves to the stub.
            psi.EnvironmentVariables["PATH"] = Path.Combine(TestUtil.RepoRoot(), "stubs", "cmd", "bin", "Debug") + ":" + Environment.GetEnvironmentVariable("PATH");
            var p = Process.Start(psi);
            // The handlers are empty: the output is read and thrown away only so the pipes drain.
            p.OutputDataReceived += (s, e) => { }; p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            return p;
        }

        [Fact]
        public void SetupUnpacksThePayloadAndKeepsUserData()
        {
            string home = TestUtil.TempDir(), target = Path.Combine(home, ".local", "share", "JalraRioPet");
            // The user's config and stats exist beforehand. Setup must leave both unchanged.
            TestUtil.Touch(Path.Combine(target, "config.json"), "{\"skin\":\"我的\"}");
            TestUtil.Touch(Path.Combine(target, "stats.json"), "{\"day\":\"mine\"}");
            using (var p = Run(Path.Combine(TestUtil.RepoRoot(), "Setup", "bin", "Debug", "Setup.exe"), home, home))
            {
                // Mono 没有 COM：第 4 步建快捷方式失败，弹出失败提示
                Click("OK");
                Assert.True(p.WaitForExit(30000));
                // Exit code 1 comes from the failed shortcut step.
                Assert.Equal(1, p.ExitCode);
            }
            foreach (string f in new[] { "八爪桌宠.exe", "uninstall.exe", "Microsoft.Web.WebView2.Wpf.dll", "about.txt", "web/ui.html", "web/index.html", "skins/白哥侧身模版/img/standard/cat.png", "sounds/library/金币.wav" })
                Assert.True(File.Exists(Path.Combine(target, f)), f);
            Assert.Equal("{\"skin\":\"我的\"}", File.ReadAllText(Path.Combine(target, "config.json")));
            Assert.Equal("{\"day\":\"mine\"}", File.ReadAllText(Path.Combine(target, "stats.json")));
            // WebView2 引导程序替身已把运行时登记在 HasWebView2 查的位置
            string pv = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "edgeupdate", "clients", "{f3017226-fe2a-4295-8bdf-00c3a9a7e4c5}", "values.xml");
            Assert.Contains("pv", File.ReadAllText(pv));
        }

        // 安装目录、桌面与开始菜单快捷方式（Mono 下开始菜单文件夹是相对工作目录的同名文件夹）、注册表项
        static string[] Installed(out string home, out string app, out string cwd)
        {
            home = TestUtil.TempDir(); app = Path.Combine(home, "app"); cwd = Path.Combine(home, "cwd");
            // The uninstaller runs from inside the folder it deletes, as it does after a real
            // install.
            File.Copy(Path.Combine(TestUtil.RepoRoot(), "Uninstall", "bin", "Debug", "uninstall.exe"), Path.Combine(Directory.CreateDirectory(app).FullName, "uninstall.exe"));
            TestUtil.Touch(Path.Combine(app, "skins", "a.png"));
            // Both desktop shortcut names and the start menu shortcut must go.
            string[] marks = { Path.Combine(home, "Desktop", "八爪桌宠.lnk"), Path.Combine(home, "Desktop", "主播窝桌宠.lnk"), Path.Combine(cwd, "八爪桌宠", "八爪桌宠.lnk") };
            foreach (string m in marks) TestUtil.Touch(m);
            using (var k = Registry.LocalMachine.CreateSubKey(UninstallKey)) k.SetValue("InstallLocation", app);
            return marks;
        }

        [Fact]
        public void UninstallConfirmedRemovesEntryShortcutsAndFolder()
        {
            string home, app, cwd;
            string[] marks = Installed(out home, out app, out cwd);
            using (var p = Run(Path.Combine(app, "uninstall.exe"), home, cwd))
            {
                Click("OK");                 // 确认框：默认是取消，点「OK」
                // Waits until the confirm dialog has closed. Otherwise the next search could find
                // its OK again.
                Assert.True(TestUtil.WaitFor(() => Xdo("search", "--onlyvisible", "--name", "'^Cancel$'").Length == 0, 10000));
                Click("OK");                 // 完成提示
                Assert.True(p.WaitForExit(30000));
            }
            foreach (string m in marks) Assert.False(File.Exists(m), m);
            Assert.False(Directory.Exists(Path.Combine(cwd, "八爪桌宠")));
            Assert.Null(Registry.LocalMachine.OpenSubKey(UninstallKey));
            // cmd.exe 替身等约两秒后删掉整个安装目录
            Assert.True(TestUtil.WaitFor(() => !Directory.Exists(app), 15000));
        }

        [Fact]
        public void UninstallCancelledRemovesNothing()
        {
            string home, app, cwd;
            string[] marks = Installed(out home, out app, out cwd);
            using (var p = Run(Path.Combine(app, "uninstall.exe"), home, cwd))
            {
                Click("Cancel");
                Assert.True(p.WaitForExit(30000));
            }
            // Waits past the cmd stub's delay of about two seconds, so any scheduled deletion
            // would already have happened.
            Thread.Sleep(3000);
            foreach (string m in marks) Assert.True(File.Exists(m), m);
            Assert.True(File.Exists(Path.Combine(app, "uninstall.exe")));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(UninstallKey));
            // Removes the key this test left behind, so it does not carry into other tests.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey);
        }
    }
}
