using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace JalraRio.Tests
{
    public class StatsHubTests
    {
        /// <summary>
        /// JavaScriptSerializer turns small JSON integers back into int, which is why the asserts
        /// compare against int literals.
        /// </summary>
        static Dictionary<string, object> Snap(StatsHub h, double now) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(h.SnapshotJson(now)); }
        static Dictionary<string, object> Part(Dictionary<string, object> s, string k) { return (Dictionary<string, object>)s[k]; }

        [Fact]
        public void CountsKeysMouseAndPadIntoTheSnapshot()
        {
            var h = new StatsHub();
            h.Init(Path.Combine(TestUtil.TempDir(), "stats.json"));
            h.CountKey(65, 1000); h.CountKey(65, 1100); h.CountKey(32, 1200);
            h.CountMouse(1300); h.CountPad(0, 1400); h.CountPad(3, 1500);
            var t = Part(Snap(h, 1600), "today");
            // Total is 3 keys + 1 click + 2 pad presses = 6.
            Assert.Equal(3, t["keys"]); Assert.Equal(1, t["mouse"]); Assert.Equal(2, t["pad"]); Assert.Equal(6, t["total"]);
            var heat = (Dictionary<string, object>)t["heat"];
            // Heat is keyed by the key code as a string, with one count per press.
            Assert.Equal(2, heat["65"]); Assert.Equal(1, heat["32"]);
            Assert.Equal(6, Part(Snap(h, 1600), "all")["total"]);
            // ResetToday clears only today. The all-time total stays at 6.
            h.ResetToday();
            Assert.Equal(0, Part(Snap(h, 1700), "today")["total"]);
            Assert.Equal(6, Part(Snap(h, 1700), "all")["total"]);
        }

        [Fact]
        public void ComboBreaksAfterTheGap()
        {
            var h = new StatsHub();
            // Keys exactly ComboGapMs apart still chain, giving a combo of 3.
            h.CountKey(65, 1000); h.CountKey(66, 1000 + StatsHub.ComboGapMs); h.CountKey(67, 1000 + StatsHub.ComboGapMs * 2);
            h.Tick(3000);
            Assert.Equal(3, h.ComboNow());
            // The fourth key starts a fresh combo of 1, while the day's best keeps 3.
            h.CountKey(68, 3000 + StatsHub.ComboGapMs + 1);
            h.Tick(4500);
            Assert.Equal(1, h.ComboNow());
            Assert.Equal(3, h.BestComboToday());
            // A tick two gaps after the last key, with no new key, drops the live combo to 0.
            h.Tick(4500 + StatsHub.ComboGapMs * 2);
            Assert.Equal(0, h.ComboNow());
        }

        [Fact]
        public void TickCountWrapDropsTheWindowAndBreaksTheCombo()
        {
            var h = new StatsHub();
            double before = int.MaxValue - 500, after = int.MinValue + 100;   // TickCount 由正跳成负
            for (int i = 0; i < 5; i++) h.CountKey(65, before + i * 100);
            h.CountKey(66, after);
            h.Tick(after);
            // The wrap is not taken as elapsed time. The combo restarts at 1 and the window holds
            // only the new key, while the peak of 5 from before the wrap is kept.
            Assert.Equal(1, h.ComboNow());
            var s = Snap(h, after + 100);
            Assert.Equal(1, s["window"]);
            Assert.Equal(5, Part(s, "today")["peak"]);
        }

        [Fact]
        public void PeakFiresOncePerNewBestAboveTheFloor()
        {
            var h = new StatsHub();
            var fired = new List<int>();
            // The handler runs off the test thread, hence the lock. The expected rate is n / 10,
            // so 25 keys gives 2.5.
            h.OnPeak += (n, cps, time) => { lock (fired) fired.Add(n); Assert.Equal(n / 10.0, cps); Assert.Matches(@"^\d\d:\d\d:\d\d$", time); };
            h.Init(Path.Combine(TestUtil.TempDir(), "stats.json"));
            // Bursts 15 s apart with keys 100 ms apart fall into separate windows. The sleeps give
            // the peak check time to fire.
            double past = Environment.TickCount - 60000;
            Action<int, double> burst = (n, at) => { for (int i = 0; i < n; i++) h.CountKey(65, at + i * 100); };
            burst(StatsHub.PeakFloor - 1, past);                 // 不到下限：不庆祝
            System.Threading.Thread.Sleep(1200);
            Assert.Empty(fired);
            burst(25, past + 15000);
            Assert.True(TestUtil.WaitFor(() => { lock (fired) return fired.Count == 1; }, 3000));
            // 22 is below the record of 25, so nothing fires.
            burst(22, past + 30000);                             // 没破纪录
            burst(30, past + 45000);                             // 新纪录
            Assert.True(TestUtil.WaitFor(() => { lock (fired) return fired.Count == 2; }, 3000));
            System.Threading.Thread.Sleep(1200);
            Assert.Equal(new[] { 25, 30 }, fired.ToArray());
            h.Shutdown();
        }

        [Fact]
        public void SavedStatsLoadAgainAndANewDayClearsToday()
        {
            string f = Path.Combine(TestUtil.TempDir(), "stats.json");
            var h = new StatsHub();
            h.Init(f);
            h.CountKey(65, 1000); h.CountKey(65, 1100); h.CountMouse(1200);
            h.Shutdown();
            var again = new StatsHub();
            again.Init(f);
            var s = Snap(again, 5000);
            Assert.Equal(2, Part(s, "today")["keys"]);
            // Two keys plus one click chain into a best combo of 3.
            Assert.Equal(3, Part(s, "today")["bestCombo"]);      // 点击也算连击
            Assert.Equal(3, Part(s, "all")["total"]);
            again.Shutdown();

            // 昨天的文件：今日清零，累计保留
            var ser = new JavaScriptSerializer();
            var old = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(f));
            // Backdating the saved day makes the next load see a new day.
            old["day"] = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            File.WriteAllText(f, ser.Serialize(old));
            var next = new StatsHub();
            next.Init(f);
            s = Snap(next, 5000);
            Assert.Equal(0, Part(s, "today")["total"]);
            Assert.Empty((Dictionary<string, object>)Part(s, "today")["heat"]);
            Assert.Equal(3, Part(s, "all")["total"]);
            // Loading also moves the stored day forward to today.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), s["day"]);
            next.Shutdown();
        }
    }
}
