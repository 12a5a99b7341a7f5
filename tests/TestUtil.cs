using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Xunit;

// AppEntry.BaseDir 是全局静态量，测试逐个运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalraRio.Tests
{
    static class TestUtil
    {
        // AppEntry 有一个 CatWindow 类型的静态字段；Mono 没有 WPF，装载 AppEntry 时找不到 Window 的程序集。
        // 这里只给它一个空的 System.Windows.Window 类型让字段类型能解析（不执行任何 WPF 代码）。
        static TestUtil()
        {
            // Only PresentationFramework is answered. Every other failed load still fails, because
            // the handler returns null for it.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                if (!e.Name.StartsWith("PresentationFramework,")) return null;
                var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(e.Name), AssemblyBuilderAccess.Run);
                ab.DefineDynamicModule("m").DefineType("System.Windows.Window", TypeAttributes.Public).CreateType();
                return ab;
            };
        }

        /// <summary>
        /// Calling through TestUtil runs the static constructor first, so the resolver is in place
        /// before AppEntry is loaded.
        /// </summary>
        public static void UseBaseDir(string dir) { SetBaseDir(dir); }
        /// <summary>
        /// NoInlining keeps the AppEntry reference out of the caller, so AppEntry is only loaded
        /// once SetBaseDir itself is compiled, after the resolver exists.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void SetBaseDir(string dir) { AppEntry.BaseDir = dir; }

        public static string TempDir()
        {
            // Eight hex characters of a GUID keep parallel or repeated runs apart. The folders are
            // never removed.
            string d = Path.Combine(Path.GetTempPath(), "jr_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string RepoRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "JalraRio.sln"))) d = Path.GetDirectoryName(d.TrimEnd(Path.DirectorySeparatorChar));
            return d;
        }

        public static bool WaitFor(Func<bool> ok, int ms = 10000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { if (ok()) return true; Thread.Sleep(50); }
            // One last check after time runs out, so a condition that became true during the final
            // sleep still passes.
            return ok();
        }

        public static void Touch(string path, string text = "x")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// GetResponse throws WebException on an error status. The Forbidden test relies on that.
        /// </summary>
        public static string Get(string url, out string type)
        {
            using (var r = (HttpWebResponse)WebRequest.Create(url).GetResponse())
            using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
            { type = r.ContentType; return sr.ReadToEnd(); }
        }

        public static string Post(string url, string body, string origin = null)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            if (origin != null) req.Headers["Origin"] = origin;
            byte[] b = Encoding.UTF8.GetBytes(body);
            req.ContentLength = b.Length;
            using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            using (var r = req.GetResponse())
            using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
        }
    }
}
