using System;
using System.IO;
using System.Text;

namespace JalraRio
{
    /// <summary>
    /// 运行日志：exe 旁 log.txt 逐行追加（带时间）；写失败静默忽略，绝不抛出。
    /// </summary>
    public static class Log
    {
        static readonly object gate = new object();

        public static void W(string msg)
        {
            try
            {
                lock (gate)
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + "\r\n", Encoding.UTF8);
            }
            catch (Exception) { }
        }
    }
}
