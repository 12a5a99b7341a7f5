/*
 * Removes an installed desktop program after the user confirms. It kills running processes under
 * the current and older names, then deletes the uninstall registry entry and, for both names, the
 * desktop shortcut and Start menu folder. Finally it starts a hidden shell that waits and then
 * deletes the folder holding this executable, which this process cannot delete while it is running
 * from there.
 */
using System;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Cryptography;

namespace Setup {
    static class Uninstall {
        static string AppName() { return new string(new char[] { '八','爪','桌','宠' }); }
        static string OldAppName() { return new string(new char[] { '主','播','窝','桌','宠' }); }
        /// <summary>
        /// Returns the dialog caption for 0, the confirmation prompt for 1 and the completion
        /// message for 2; any other index gives an empty string.
        /// </summary>
        static string S(int i){switch(i){
            case 0:return new string(new char[]{'卸','载','八','爪','桌','宠'});
            case 1:return new string(new char[]{'确','定','要','完','全','卸','载','八','爪','桌','宠','吗','？','配','置','与','用','户','数','据','将','一','并','删','除','。'});
            case 2:return new string(new char[]{'卸','载','完','成','。'});
        default:return "";}}
        [STAThread]
        static void Main() {
            string appName = AppName();
            string installDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Cancel is the default button, so pressing Enter aborts; any result but OK exits with
            // nothing removed.
            if (MessageBox.Show(S(1), S(0), MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            string[] targets = new string[] { appName, OldAppName() };
            foreach (string t in targets) {
                Process[] procs = Process.GetProcessesByName(t);
                if (procs == null || procs.Length == 0) continue;
                // Every process is killed before any is waited on, and errors are swallowed so
                // cleanup continues.
                foreach (Process p in procs) { try { p.Kill(); } catch { } }
                foreach (Process p in procs) { try { p.WaitForExit(5000); } catch { } p.Dispose(); }
                // This pause only happens when a process with that name was found.
                Thread.Sleep(800);
            }
            // Each removal ignores its own failure, such as a missing key or folder, so later
            // steps still run.
            try { Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\JalraRioPet"); } catch { }
            foreach (string t in targets) {
                try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), t + ".lnk")); } catch { }
                try { Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), t), true); } catch { }
            }
            MessageBox.Show(S(2), S(0), MessageBoxButtons.OK, MessageBoxIcon.Information);
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "cmd.exe";
            // The ping delays about two seconds so this process can exit before rd removes the
            // folder.
            psi.Arguments = "/c ping -n 3 127.0.0.1 >nul & rd /s /q \"%UNINSTALL_TARGET_DIR%\"";
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            // The path goes in through an environment variable rather than being spliced into the
            // command text; setting it requires UseShellExecute to be false.
            psi.EnvironmentVariables["UNINSTALL_TARGET_DIR"] = installDir;
            Process.Start(psi);
        }
    }
}
