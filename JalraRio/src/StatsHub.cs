using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace JalraRio
{
    /// <summary>
    /// 按键统计：今日/累计的键盘、鼠标、手柄次数，今日各键次数（热力图），连击与今日最佳，
    /// 10 秒巅峰窗口（新纪录且超过下限时由后台线程触发一次 OnPeak）。跨天自动清零今日数据；
    /// stats.json 定时与退出时保存。时间参数为毫秒（Environment.TickCount）。
    /// </summary>
    public class StatsHub
    {
        public const double ComboGapMs = 1000;   // 两次按键间隔不超过它算连击
        public const double PeakWindowMs = 10000;
        public const int PeakFloor = 20;         // 10 秒内至少这么多次才算巅峰

        // (次数, 每秒次数, 时刻 HH:mm:ss)
        public event Action<int, double, string> OnPeak;

        readonly object gate = new object();
        string path;
        string day = DateTime.Now.ToString("yyyy-MM-dd");
        long todayKeys, todayMouse, todayPad, allKeys, allMouse, allPad;
        int bestComboToday, bestComboAll, peakToday, peakAll, peakAnnounced;
        string peakTime = "", peakAllDay = "";
        Dictionary<string, int> heat = new Dictionary<string, int>();
        int combo;
        double lastPressMs = -1e12, lastTickMs;
        readonly Queue<double> window = new Queue<double>();
        bool dirty;
        Thread worker;
        volatile bool running;

        public void Init(string path)
        {
            this.path = path;
            try
            {
                if (File.Exists(path)) Load(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8)));
            }
            catch (Exception e) { Log.W("stats.json 读取失败: " + e.Message); }
            lock (gate) RollDay();
            running = true;
            worker = new Thread(Loop) { IsBackground = true, Name = "StatsHub" };
            worker.Start();
        }

        public void Shutdown()
        {
            running = false;
            Save();
        }

        // 后台：每 500ms 查巅峰，约每 30 秒存盘一次
        void Loop()
        {
            int n = 0;
            while (running)
            {
                Thread.Sleep(500);
                try
                {
                    CheckPeak(Environment.TickCount);
                    if (++n % 60 == 0 && dirty) Save();
                }
                catch (Exception e) { Log.W("统计后台失败: " + e.Message); }
            }
        }

        // 当前 10 秒窗口已回落到纪录以下 = 这一波巅峰已过，纪录够格则庆祝一次
        void CheckPeak(double nowMs)
        {
            int n = 0; string t = null;
            lock (gate)
            {
                Trim(nowMs);
                if (peakToday >= PeakFloor && peakToday > peakAnnounced && window.Count < peakToday)
                { peakAnnounced = peakToday; n = peakToday; t = peakTime; }
            }
            if (n > 0 && OnPeak != null) OnPeak(n, n / (PeakWindowMs / 1000), t);
        }

        // TickCount 约 24.9 天后由正跳成负：时间倒退超过一个窗口即为回绕，窗口作废、连击中断
        void Trim(double nowMs)
        {
            if (window.Count > 0 && window.Peek() - nowMs > PeakWindowMs) window.Clear();
            while (window.Count > 0 && nowMs - window.Peek() > PeakWindowMs) window.Dequeue();
        }

        bool ComboAlive(double nowMs) { double gap = nowMs - lastPressMs; return gap <= ComboGapMs && gap > -PeakWindowMs; }

        void RollDay()
        {
            string d = DateTime.Now.ToString("yyyy-MM-dd");
            if (d == day) return;
            day = d;
            ClearToday();
        }

        void ClearToday()
        {
            todayKeys = todayMouse = todayPad = 0;
            bestComboToday = peakToday = peakAnnounced = 0;
            peakTime = "";
            heat.Clear();
            combo = 0;
            window.Clear();
            dirty = true;
        }

        public void Tick(double nowMs) { lock (gate) { lastTickMs = nowMs; RollDay(); } }

        public void CountKey(ushort vk, double nowMs)
        {
            lock (gate)
            {
                Press(nowMs);
                todayKeys++; allKeys++;
                string k = vk.ToString();
                int c; heat.TryGetValue(k, out c); heat[k] = c + 1;
            }
        }
        public void CountMouse(double nowMs) { lock (gate) { Press(nowMs); todayMouse++; allMouse++; } }
        public void CountPad(int button, double nowMs) { lock (gate) { Press(nowMs); todayPad++; allPad++; } }

        void Press(double nowMs)
        {
            RollDay();
            combo = ComboAlive(nowMs) ? combo + 1 : 1;
            lastPressMs = nowMs;
            if (combo > bestComboToday) bestComboToday = combo;
            if (combo > bestComboAll) bestComboAll = combo;
            Trim(nowMs);
            window.Enqueue(nowMs);
            if (window.Count > peakToday) { peakToday = window.Count; peakTime = DateTime.Now.ToString("HH:mm:ss"); }
            if (window.Count > peakAll) { peakAll = window.Count; peakAllDay = day; }
            dirty = true;
        }

        // 连击中断（超过间隔没按）即为 0
        public int ComboNow() { lock (gate) return ComboAlive(lastTickMs) ? combo : 0; }
        public int BestComboToday() { lock (gate) return bestComboToday; }

        public void ResetToday() { lock (gate) ClearToday(); Save(); }

        public string SnapshotJson(double nowMs)
        {
            lock (gate)
            {
                RollDay();
                Trim(nowMs);
                var o = Dump();
                o["combo"] = ComboAlive(nowMs) ? combo : 0;
                o["window"] = window.Count;
                return new JavaScriptSerializer().Serialize(o);
            }
        }

        Dictionary<string, object> Dump()
        {
            var o = new Dictionary<string, object>();
            o["day"] = day;
            o["today"] = new Dictionary<string, object> {
                { "keys", todayKeys }, { "mouse", todayMouse }, { "pad", todayPad }, { "total", todayKeys + todayMouse + todayPad },
                { "bestCombo", bestComboToday }, { "peak", peakToday }, { "peakTime", peakTime }, { "peakShown", peakAnnounced },
                { "heat", new Dictionary<string, int>(heat) } };
            o["all"] = new Dictionary<string, object> {
                { "keys", allKeys }, { "mouse", allMouse }, { "pad", allPad }, { "total", allKeys + allMouse + allPad },
                { "bestCombo", bestComboAll }, { "peak", peakAll }, { "peakDay", peakAllDay } };
            return o;
        }

        void Load(Dictionary<string, object> o)
        {
            if (o == null) return;
            lock (gate)
            {
                day = Str(o, "day", day);
                var t = o.ContainsKey("today") ? o["today"] as Dictionary<string, object> : null;
                var a = o.ContainsKey("all") ? o["all"] as Dictionary<string, object> : null;
                if (t != null)
                {
                    todayKeys = Num(t, "keys"); todayMouse = Num(t, "mouse"); todayPad = Num(t, "pad");
                    bestComboToday = (int)Num(t, "bestCombo"); peakToday = (int)Num(t, "peak");
                    peakAnnounced = (int)Num(t, "peakShown"); peakTime = Str(t, "peakTime", "");
                    var h = t.ContainsKey("heat") ? t["heat"] as Dictionary<string, object> : null;
                    if (h != null) foreach (var kv in h) heat[kv.Key] = AppConfig.ToInt(kv.Value);
                }
                if (a != null)
                {
                    allKeys = Num(a, "keys"); allMouse = Num(a, "mouse"); allPad = Num(a, "pad");
                    bestComboAll = (int)Num(a, "bestCombo"); peakAll = (int)Num(a, "peak"); peakAllDay = Str(a, "peakDay", "");
                }
            }
        }

        static long Num(Dictionary<string, object> d, string k)
        {
            try { return d.ContainsKey(k) && d[k] != null ? Convert.ToInt64(d[k]) : 0; } catch (Exception) { return 0; }
        }
        static string Str(Dictionary<string, object> d, string k, string def) { return d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : def; }

        void Save()
        {
            if (path == null) return;
            try
            {
                string json;
                lock (gate) { json = new JavaScriptSerializer().Serialize(Dump()); dirty = false; }
                File.WriteAllText(path, json, new UTF8Encoding(false));
            }
            catch (Exception e) { Log.W("stats.json 保存失败: " + e.Message); }
        }
    }
}
