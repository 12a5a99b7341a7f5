using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace JalraRio
{
    // 后台轮询直播间弹幕接口。接口约定：
    //   GET 返回 JSON：{"events":[{"id":"唯一id","act":"face|expr|motion|sound","arg":"名称"},...]}（也可直接返回事件数组）
    // 只把 act 为 face/expr/motion/sound 的事件经 OnEvent 投递出去，其它 act 忽略；按 id 去重（保留最近 500 个）。
    // 轮询和回调都在后台线程，切回 UI 线程由调用方负责。
    public class DanmakuHub
    {
        /// <summary>
        /// Guards url, enabled, pollMs and the seen set and queue. The polling thread reads the
        /// settings under it once per round, so a change takes effect on the next request.
        /// </summary>
        private readonly object lk = new object();
        private volatile Thread thread;
        /// <summary>
        /// The stop flag is volatile so the polling thread sees it without taking the lock. Both
        /// the loop and Sleep check it, and that thread is still the current one: an old thread
        /// that outlived the join sees the flag set again for its successor and must stop too.
        /// </summary>
        private volatile bool running;
        private bool enabled;
        private string url = "";
        private int pollMs = 3000;
        private HashSet<string> seen = new HashSet<string>();
        private Queue<string> seenOrder = new Queue<string>();
        private JavaScriptSerializer ser = new JavaScriptSerializer();

        public volatile string LastError = "";
        public long LastOkTicks;

        public event Action<string, string> OnEvent; // act, arg（在轮询线程触发）

        public void Configure(bool enable, string u, int intervalMs)
        {
            if (u == null) u = "";
            u = u.Trim();
            // The interval is clamped to 500 to 60000 ms. It is also the upper bound for the
            // request timeouts in Loop.
            if (intervalMs < 500) intervalMs = 500;
            if (intervalMs > 60000) intervalMs = 60000;
            bool changed;
            lock (lk)
            {
                changed = (enabled != enable) || (url != u) || (pollMs != intervalMs);
                // An empty address never counts as enabled, so Restart stops the thread and starts
                // none.
                enabled = enable && u.Length > 0;
                url = u;
                pollMs = intervalMs;
            }
            // Calling with the same settings again leaves the running thread and its dedup set
            // alone.
            if (!changed) return;
            Restart();
        }

        private void Restart()
        {
            bool en;
            lock (lk) { en = enabled; }
            // The old thread is stopped before a new one starts. Because Sleep checks the flag
            // every 200 ms, the 1.5 s join usually covers one wait step plus an in-flight request.
            if (thread != null)
            {
                running = false;
                try { thread.Join(1500); } catch (Exception) { }
                thread = null;
            }
            if (!en) return;
            running = true;
            thread = new Thread(Loop);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Loop()
        {
            while (running && thread == Thread.CurrentThread)
            {
                string u;
                int iv;
                lock (lk) { u = url; iv = pollMs; }
                if (u.Length == 0) { Sleep(iv); continue; }
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(u);
                    req.Method = "GET";
                    // With the default 3000 ms interval, both timeouts are 3000 ms. Intervals of
                    // 8000 ms or more give 8000 ms.
                    req.Timeout = Math.Min(8000, iv);
                    req.ReadWriteTimeout = Math.Min(8000, iv);
                    req.UserAgent = "JalraRio";
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string body = sr.ReadToEnd();
                        // These are only updated after the whole body has been read. A parse
                        // failure in HandleBody can still set LastError afterwards.
                        LastError = "";
                        LastOkTicks = DateTime.Now.Ticks;
                        HandleBody(body);
                    }
                }
                catch (Exception ex)
                {
                    // Errors never stop the loop. The next attempt comes one interval later.
                    LastError = ex.Message;
                }
                Sleep(iv);
            }
        }

        private void HandleBody(string body)
        {
            try
            {
                var root = ser.DeserializeObject(body);
                System.Collections.IEnumerable evs = null;
                var dict = root as Dictionary<string, object>;
                // Accepts either {"events":[...]} or a bare array. Any other top-level shape
                // yields no events.
                if (dict != null && dict.ContainsKey("events"))
                    evs = dict["events"] as System.Collections.IEnumerable;
                else
                    evs = root as System.Collections.IEnumerable;
                if (evs == null) return;
                foreach (var raw in evs)
                {
                    var e = raw as Dictionary<string, object>;
                    if (e == null) continue;
                    string act = Convert.ToString(e.ContainsKey("act") ? e["act"] : "");
                    string arg = e.ContainsKey("arg") ? Convert.ToString(e["arg"]) : "";
                    // Events with an unknown act are dropped before an id is made, so they never
                    // use up dedup slots.
                    if (act != "face" && act != "expr" && act != "motion" && act != "sound") continue;
                    string id = Convert.ToString(e.ContainsKey("id") ? e["id"] : "");
                    // Without an id, the key depends on the body's hash. The same event in an
                    // unchanged response is skipped, but it fires again once the body text
                    // changes.
                    if (id.Length == 0) id = act + ":" + arg + ":" + body.GetHashCode().ToString("x");
                    lock (lk)
                    {
                        if (seen.Contains(id)) continue;
                        seen.Add(id);
                        seenOrder.Enqueue(id);
                        while (seenOrder.Count > 500) seen.Remove(seenOrder.Dequeue());
                    }
                    // The handler runs outside the lock and on the polling thread. Events are
                    // delivered in response order.
                    var handler = OnEvent;
                    if (handler != null) handler(act, arg);
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
        }

        private void Sleep(int ms)
        {
            // Sleeps in 200 ms steps so a stop is noticed quickly. The total rounds up to the next
            // step: 500 ms waits 600 ms, and 3000 ms waits 3000 ms.
            int step = 200, done = 0;
            while (running && thread == Thread.CurrentThread && done < ms)
            {
                Thread.Sleep(step);
                done += step;
            }
        }
    }
}
