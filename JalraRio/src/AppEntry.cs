/*
 * Starts a single-instance desktop app. It claims a named mutex, loads config from the
 * executable's folder, and may relaunch itself elevated through UAC and exit. Otherwise it
 * corrects the skin name and runs a WPF Application around one CatWindow. Shutdown is explicit, so
 * closing the window alone does not end the process.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows;

namespace JalraRio {
  public static class AppEntry {
    public static string BaseDir;
    public static AppConfig Cfg;
    public static CatWindow Win;
    static Mutex mutexRef; // 互斥体必须保持引用，否则可能被 GC 后自动释放

    [STAThread]
    public static void Main() {
      // 单实例保护（仅一个桌宠进程）。
      // 打包/提权重启时旧进程可能要到句柄释放后才退出，短暂轮询等待以平滑重启。
      bool first = false;
      Mutex mtx = null;
      // Each failed try disposes its handle before sleeping, so 40 tries of 250 ms give an older
      // instance about 10 seconds to release the mutex.
      for (int i = 0; i < 40 && !first; i++) {
        mtx = new Mutex(true, "JalraRio_SingleInstance", out first);
        if (first) break;
        try { mtx.Dispose(); } catch (Exception) { }
        System.Threading.Thread.Sleep(250);
      }
      if (!first) {
        MessageBox.Show("八爪桌宠已在运行，请查看系统托盘图标。", "八爪桌宠", MessageBoxButton.OK, MessageBoxImage.Information);
        return;
      }
      mutexRef = mtx;
      GC.KeepAlive(mutexRef);

      BaseDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      // 加载配置
      string cfgPath = System.IO.Path.Combine(BaseDir, "config.json");
      Cfg = AppConfig.Load(cfgPath);
      Log.W("启动 BaseDir=" + BaseDir + " mode=" + Cfg.mode + " skin=" + Cfg.skin + " elevated=" + IsElevated());

      // 非管理员则自动提权重启（UAC）。否则当管理员权限的程序（游戏、直播伴侣等）取得前台时，
      // 键鼠动作可能不同步。用户也可以直接右键程序选「以管理员身份运行」。
      if (Cfg.GetNext("auto_elevate", true) && !IsElevated()) {
        // Releasing the mutex before returning lets the elevated instance's polling loop acquire
        // it.
        if (TryLaunchElevated()) {
          // 提权启动成功：本进程让出互斥体并退出，由新的提权实例接管。
          try { mtx.ReleaseMutex(); } catch (Exception) { }
          return;
        } else {
          Log.W("提权重启失败（用户取消 UAC 或系统拒绝），继续普通权限运行");
          MessageBox.Show("未获取管理员权限。\n\n当管理员权限的程序（部分游戏、直播伴侣等）在前台时，键鼠动作可能不同步。\n\n下次启动会再次请求；也可以右键程序选「以管理员身份运行」，或在设置面板关闭此功能。", "八爪桌宠", MessageBoxButton.OK, MessageBoxImage.Information);
        }
      }

      // 全局兜底日志
      AppDomain.CurrentDomain.UnhandledException += (s, e) => {
        Log.W("未处理异常: " + (e.ExceptionObject == null ? "?" : e.ExceptionObject.ToString()));
      };

      // 启动时校验当前皮肤名是否存在；若不存在则回退到首个可用皮肤。
      var initialSkins = Skin.ListSkins(System.IO.Path.Combine(BaseDir, "skins"));
      // With no skins found, the configured name is kept; otherwise a missing name falls back to
      // the first listed skin and is saved.
      if (initialSkins.Count > 0 && !initialSkins.Contains(Cfg.skin)) {
        Cfg.skin = initialSkins[0];
        Cfg.Save();
      }

      Application app = new Application();
      app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
      app.DispatcherUnhandledException += (s, e) => {
        Log.W("UI异常: " + e.Exception.ToString());
        // Marking the exception handled logs it and keeps the dispatcher running.
        e.Handled = true;
      };

      Win = new CatWindow();
      Win.Show();
      app.Run();
    }

    public static bool IsElevated() {
      try {
        using (WindowsIdentity id = WindowsIdentity.GetCurrent()) {
          WindowsPrincipal p = new WindowsPrincipal(id);
          // Any failure while querying identity counts as not elevated, so Main will try to
          // relaunch when auto_elevate is on.
          return p.IsInRole(WindowsBuiltInRole.Administrator);
        }
      } catch (Exception) { return false; }
    }

    // 自动提权后重启：成功返回 true，用户取消/失败返回 false
    public static bool TryLaunchElevated() {
      try {
        string exe = Process.GetCurrentProcess().MainModule.FileName;
        ProcessStartInfo psi = new ProcessStartInfo(exe) {
          UseShellExecute = true,
          Verb = "runas",
          WorkingDirectory = BaseDir
        };
        // Shell execute with the "runas" verb raises the UAC prompt; a cancelled prompt throws,
        // which lands in the catch and returns false.
        return Process.Start(psi) != null;
      } catch (Exception e) {
        Log.W("提权启动失败: " + e.Message);
        return false;
      }
    }
  }
}
