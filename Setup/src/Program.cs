/*
 * Installs the app for the current user from resources embedded in this executable, while a small
 * always-on-top window with a marquee bar shows progress. A background STA thread does the work.
 * It checks for the WebView2 runtime through registry probes and runs an embedded silent installer
 * if needed. It then stops running copies of the new and old executables and extracts the embedded
 * zip to a unique temp folder. Next it copies the files into a fixed folder under
 * LocalApplicationData, creates shortcuts, removes the old name's leftovers, writes an uninstall
 * entry and launches the app. The worker reaches the UI only through BeginInvoke on the shared
 * static form, and a failure recorded in lastError becomes exit code 1 once the message loop ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Setup
{
    static class Program
    {
        /// <summary>
        /// Set only by the worker's catch block and read by Main after Application.Run returns to
        /// pick the exit code; it stays null on success.
        /// </summary>
        static string lastError = null;
        /// <summary>
        /// Shared between the UI thread and the worker; the worker never touches controls directly,
        /// only queues delegates through form.BeginInvoke.
        /// </summary>
        static Form form;
        static Label label;
        static ProgressBar bar;

        static string AppName()    { return "八爪桌宠"; }
        /// <summary>
        /// Name of the earlier release, used to find processes to kill and to delete its shortcut,
        /// Start-menu folder and executable.
        /// </summary>
        static string OldAppName() { return "主播窝桌宠"; }

        /// <summary>
        /// Index 0 is the window title, 1–5 and 10–11 are progress steps, 6–7 are completion
        /// messages, 8 is the failure prefix, 9 is the dialog caption and 12 is the warning shown
        /// when WebView2 is still missing after the install attempt; any other index yields an
        /// empty string.
        /// </summary>
        static string S(int i)
        {
            switch (i)
            {
                case 0:  return "八爪桌宠 安装";
                case 1:  return "正在结束旧版进程…";
                case 2:  return "正在解压文件…";
                case 3:  return "正在安装文件…";
                case 4:  return "正在创建快捷方式…";
                case 5:  return "正在启动桌宠…";
                case 6:  return "安装完成，桌宠已启动！";
                case 7:  return "安装完成。";
                case 8:  return "安装失败";
                case 9:  return "提示";
                case 10: return "正在安装 WebView2 Runtime...";
                case 11: return "检查运行环境 WebView2 Runtime...";
                case 12: return "WebView2 Runtime" + "\u5b89\u88c5\u5931\u8d25\uff01" + "\n" + "\u8bf7\u8054\u7f51\u540e\u91cd\u65b0\u8fd0\u884c\u5b89\u88c5\u7a0b\u5e8f";
                default: return "";
            }
        }

        static void SetStatus(int i)
        {
            // Called from the worker thread; BeginInvoke queues the update without blocking, and
            // it needs a window handle, so once the form is gone the update is dropped.
            if (form != null && form.IsHandleCreated)
                form.BeginInvoke((MethodInvoker)delegate { label.Text = S(i); });
        }

        static void ShowDone(int msgIdx)
        {
            if (form != null && form.IsHandleCreated)
                form.BeginInvoke((MethodInvoker)delegate
                {
                    // Index 8 gets an error icon and every other index an information icon;
                    // closing the form afterwards makes Application.Run in Main return.
                    MessageBox.Show(form, S(msgIdx), S(9), MessageBoxButtons.OK,
                        msgIdx == 8 ? MessageBoxIcon.Error : MessageBoxIcon.Information);
                    form.Close();
                });
        }

        [STAThread]
        static void Main()
        {
            string name    = AppName();
            string exeName = name + ".exe";
            // Fixed per-user install folder reused on every run, so a reinstall overwrites files
            // in place.
            string target  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalraRioPet");
            // A GUID gives an eight-hex-digit suffix, e.g. JalraRioPet_3f9a1c2b, so separate runs
            // extract into different folders.
            string tmp     = Path.Combine(Path.GetTempPath(), "JalraRioPet_" + Guid.NewGuid().ToString("N").Substring(0, 8));

            form              = new Form();
            form.Text         = S(0);
            form.StartPosition = FormStartPosition.CenterScreen;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox  = false;
            form.MinimizeBox  = false;
            form.Size         = new System.Drawing.Size(420, 150);
            form.ShowInTaskbar = true;
            form.TopMost      = true;

            label            = new Label();
            label.Text       = S(2);
            label.TextAlign  = System.Drawing.ContentAlignment.MiddleLeft;
            label.SetBounds(20, 25, 360, 24);
            form.Controls.Add(label);

            bar                = new ProgressBar();
            bar.Style          = ProgressBarStyle.Marquee;
            bar.SetBounds(20, 60, 360, 20);
            form.Controls.Add(bar);

            // The whole install runs here so the window keeps pumping messages; an exception from
            // any step skips the remaining steps and lands in the catch below.
            Thread worker = new Thread(delegate()
            {
                try
                {
                    // 先检查 WebView2 Runtime，没有就先装
                    SetStatus(11);
                    if (!HasWebView2())
                    {
                        SetStatus(10);
                        InstallWebView2();
                        // The registry is probed again after the installer exits; if the runtime
                        // is still absent, only a warning is queued and the install carries on.
                        if (!HasWebView2())
                        {
                            if (form != null && form.IsHandleCreated)
                                form.BeginInvoke((MethodInvoker)delegate {
                                    MessageBox.Show(form, S(12), S(9), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                });
                        }
                    }

                    // 1) 杀掉正在跑的桌宠进程（新版 + 旧版）
                    SetStatus(1);
                    // Processes under both names are stopped before copying, because Windows won't
                    // let File.Copy overwrite an executable that is running.
                    foreach (string n in new string[] { name, OldAppName() })
                    {
                        Process[] procs = Process.GetProcessesByName(n);
                        if (procs == null || procs.Length == 0) continue;
                        foreach (Process p in procs) { try { p.Kill(); } catch (Exception) { } }
                        // Waits up to 5 s per process and then disposes it, ignoring failures to
                        // kill or wait; the one-second pause runs only when that name had
                        // processes.
                        foreach (Process p in procs) { try { p.WaitForExit(5000); } catch (Exception) { } p.Dispose(); }
                        Thread.Sleep(1000);
                    }

                    // 2) 解压 payload 到临时目录
                    SetStatus(2);
                    Assembly asm = Assembly.GetExecutingAssembly();
                    // If the payload.zip resource is missing, GetManifestResourceStream returns
                    // null and the ZipArchive constructor throws, which fails the install.
                    using (Stream zip = asm.GetManifestResourceStream("payload.zip"))
                    using (ZipArchive archive = new ZipArchive(zip))
                    {
                        archive.ExtractToDirectory(tmp);
                    }

                    // 3) 复制到目标目录（已存在的 config.json / stats.json 不覆盖）
                    SetStatus(3);
                    Directory.CreateDirectory(target);
                    // Recreates the temp folder's subdirectory tree under target by swapping the
                    // path prefix, so every file copied next has an existing parent folder.
                    foreach (string dir in Directory.GetDirectories(tmp, "*", SearchOption.AllDirectories))
                        Directory.CreateDirectory(dir.Replace(tmp, target));
                    foreach (string file in Directory.GetFiles(tmp, "*", SearchOption.AllDirectories))
                    {
                        string dest = file.Replace(tmp, target);
                        string fn   = Path.GetFileName(file).ToLowerInvariant();
                        // Existing config.json and stats.json files at any depth, with names
                        // matched case-insensitively, are left untouched. On a first install they
                        // don't exist yet and come from the payload, while every other file is
                        // overwritten.
                        if (File.Exists(dest) && (fn == "config.json" || fn == "stats.json"))
                            continue;  // 保留已有的用户数据
                        File.Copy(file, dest, true);
                    }
                    // Temp cleanup is best-effort, and a failure here doesn't stop the install.
                    try { Directory.Delete(tmp, true); } catch (Exception) { }

                    // 4) 快捷方式：桌面 + 开始菜单
                    SetStatus(4);
                    // Both shortcuts target the installed exe and use the install folder as
                    // working directory.
                    CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".lnk"),
                        Path.Combine(target, exeName), target);
                    string startDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), name);
                    Directory.CreateDirectory(startDir);
                    CreateShortcut(Path.Combine(startDir, name + ".lnk"),
                        Path.Combine(target, exeName), target);

                    // 5) 删除旧版的快捷方式、开始菜单文件夹和 exe
                    try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), OldAppName() + ".lnk")); } catch (Exception) { }
                    // Each deletion of old-release leftovers swallows its own exception, so it is
                    // not an error when the old version was never installed.
                    try { Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), OldAppName()), true); } catch (Exception) { }
                    try { File.Delete(Path.Combine(target, OldAppName() + ".exe")); } catch (Exception) { }

                    // 6) 写 HKLM 卸载注册表项，设置/控制面板的"应用和功能"才能看到并卸载
                    WriteUninstallEntry(target, exeName);

                    // 7) 启动桌宠
                    SetStatus(5);
                    // Started through the shell with the install folder as working directory, the
                    // same as the shortcuts.
                    Process.Start(new ProcessStartInfo(Path.Combine(target, exeName)) { WorkingDirectory = target, UseShellExecute = true });

                    ShowDone(6);
                }
                catch (Exception ex)
                {
                    // Recorded so Main sets exit code 1 after the form closes.
                    lastError = ex.Message;
                    try { Directory.Delete(tmp, true); } catch (Exception) { }  // 解压到一半或复制失败时不留临时目录
                    // Without a form handle, the error dialog is shown straight from this thread
                    // with no owner window.
                    if (form != null && form.IsHandleCreated)
                        form.BeginInvoke((MethodInvoker)delegate {
                            MessageBox.Show(form, S(8) + ": " + ex.Message, S(9), MessageBoxButtons.OK, MessageBoxIcon.Error);
                            form.Close();
                        });
                    else
                        MessageBox.Show(S(8) + ": " + ex.Message, S(9), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            });
            // As a background thread, the worker can't keep the process alive after the form
            // closes; the STA apartment is where CreateShortcut creates its COM object.
            worker.IsBackground = true;
            worker.SetApartmentState(ApartmentState.STA);

            // 等窗口显示后再开始安装
            form.Shown += delegate { worker.Start(); };
            // Blocks until the form closes, which happens after the success or failure dialog is
            // dismissed.
            Application.Run(form);
            if (lastError != null) Environment.ExitCode = 1;
        }

        static string Publisher()
        {
            return "示例工作室";
        }

        /// <summary>
        /// Writes the uninstall entry under the HKLM WOW6432Node path. CreateSubKey opens the key
        /// if it already exists, so a reinstall overwrites the values. NoModify and NoRepair are
        /// DWORD 1, and UninstallString quotes the path to uninstall.exe in the install folder. If
        /// writing throws, the worker's catch reports failure after the files and shortcuts are
        /// already in place.
        /// </summary>
        static void WriteUninstallEntry(string target, string exeName)
        {
            const string keyPath = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\JalraRioPet";
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                k.SetValue("DisplayName", AppName());
                k.SetValue("DisplayVersion", "1.0");
                k.SetValue("DisplayIcon", Path.Combine(target, exeName) + ",0");
                k.SetValue("UninstallString", "\"" + Path.Combine(target, "uninstall.exe") + "\"");
                k.SetValue("Publisher", Publisher());
                k.SetValue("InstallLocation", target);
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Reports the runtime present if a pv value exists under either the WOW6432Node or the
        /// native path, in HKLM or HKCU, which makes four probes. A registry exception on one path
        /// skips only the remaining probe of that path.
        /// </summary>
        static bool HasWebView2()
        {
            const string subKey = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
            foreach (string root in new string[] { subKey, @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}" })
            {
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(root))
                    {
                        if (k != null && k.GetValue("pv") != null) return true;
                    }
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(root))
                    {
                        if (k != null && k.GetValue("pv") != null) return true;
                    }
                }
                catch (Exception) { }
            }
            return false;
        }

        static void InstallWebView2()
        {
            // The embedded webview2setup.exe is written to a fixed temp file name, replacing any
            // earlier copy, then run silently with no window and deleted afterwards.
            string exePath = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream stream = asm.GetManifestResourceStream("webview2setup.exe"))
            using (FileStream fs = File.Create(exePath))
                stream.CopyTo(fs);
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = exePath, Arguments = "/silent /install",
                UseShellExecute = false, CreateNoWindow = true
            };
            // Waits at most 5 × 60 × 1000 = 300000 ms; after a timeout the worker's HasWebView2
            // recheck decides whether a warning is shown.
            using (Process p = Process.Start(psi))
                p.WaitForExit(5 * 60 * 1000);
            try { File.Delete(exePath); } catch (Exception) { }
        }

        // 用 WScript.Shell COM 对象创建快捷方式（.NET Framework 没有原生支持）
        static void CreateShortcut(string lnkPath, string targetExe, string workDir)
        {
            // The COM object is driven by late binding through InvokeMember; CreateShortcut
            // returns a shortcut object for lnkPath, which is written to disk only when Save is
            // called.
            object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            object sc = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
            SetProp(sc, "TargetPath", targetExe);
            SetProp(sc, "WorkingDirectory", workDir);
            // Uses icon index 0 of the target exe.
            SetProp(sc, "IconLocation", targetExe + ",0");
            sc.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, new object[0]);
            // Releases both COM references explicitly instead of leaving them to finalization.
            Marshal.ReleaseComObject(sc);
            Marshal.ReleaseComObject(shell);
        }

        /// <summary>
        /// Sets a property on a late-bound COM object by name through reflection.
        /// </summary>
        static void SetProp(object comObj, string prop, object value)
        {
            comObj.GetType().InvokeMember(prop, BindingFlags.SetProperty, null, comObj, new object[] { value });
        }
    }
}
