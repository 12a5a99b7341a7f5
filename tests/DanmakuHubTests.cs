using System.Collections.Generic;
using Stubs;
using Xunit;

namespace JalraRio.Tests
{
    public class DanmakuHubTests
    {
        [Fact]
        public void DeliversKnownActsOncePerIdAndIgnoresOthers()
        {
            using (var feed = new DanmakuFeedStub())
            {
                feed.Start();
                // dance is not a known act and is dropped, so only three of the four arrive.
                feed.Add("1", "face", "2"); feed.Add("2", "dance", "x"); feed.Add("3", "expr", "笑"); feed.Add("4", "motion", "1");
                var got = new List<string>();
                var hub = new DanmakuHub();
                hub.OnEvent += (act, arg) => { lock (got) got.Add(act + ":" + arg); };
                hub.Configure(true, feed.BaseUrl + "/events", 500);
                Assert.True(TestUtil.WaitFor(() => { lock (got) return got.Count == 3; }));
                feed.Add("5", "sound", "金币");
                Assert.True(TestUtil.WaitFor(() => { lock (got) return got.Count == 4; }));
                int polls = feed.Requests;
                // The feed returns every event on each poll, but ids already delivered are not
                // delivered again.
                Assert.True(TestUtil.WaitFor(() => feed.Requests >= polls + 2));    // 再轮询几次也不重复
                hub.Configure(false, "", 500);
                // Delivery keeps the order the events were added.
                Assert.Equal(new[] { "face:2", "expr:笑", "motion:1", "sound:金币" }, got.ToArray());
                Assert.Equal("", hub.LastError);
            }
        }

        [Fact]
        public void NewSettingsStopTheThreadStillWaitingOnTheOldFeed()
        {
            using (var slow = new DanmakuFeedStub { Delay = 2000 })
            using (var feed = new DanmakuFeedStub())
            {
                slow.Start(); feed.Start();
                var hub = new DanmakuHub();
                // The slow feed holds each reply for 2 s, so the switch below happens while the
                // first request is still open.
                hub.Configure(true, slow.BaseUrl + "/events", 3000);
                Assert.True(TestUtil.WaitFor(() => slow.Requests == 1));
                hub.Configure(true, feed.BaseUrl + "/events", 60000);   // 旧请求 1.5 s 内回不来
                Assert.True(TestUtil.WaitFor(() => feed.Requests >= 1));
                Assert.False(TestUtil.WaitFor(() => feed.Requests > 1, 5000));   // 一分钟一次：旧线程没有跟着轮询
                hub.Configure(false, "", 500);
            }
        }

        [Fact]
        public void FeedDownSetsLastError()
        {
            var hub = new DanmakuHub();
            // Nothing listens on the freed port, so every poll fails.
            hub.Configure(true, "http://127.0.0.1:" + StubHttp.FreePort() + "/events", 500);
            Assert.True(TestUtil.WaitFor(() => hub.LastError != ""));
            hub.Configure(false, "", 500);
        }
    }
}
