using System.Collections.Generic;
using Stubs;
using Xunit;

namespace JalraRio.Tests
{
    public class BiliTests
    {
        /// <summary>
        /// The handlers lock Items because the test thread reads Count while events arrive.
        /// </summary>
        class Seen
        {
            public readonly List<string> Items = new List<string>();
            public void Hook(BiliClient c)
            {
                c.OnDanmaku += (text, uname) => { lock (Items) Items.Add("dm:" + text + "/" + uname); };
                c.OnGift += (gift, uname, num) => { lock (Items) Items.Add("gift:" + gift + "/" + uname + "/" + num); };
            }
            public int Count { get { lock (Items) return Items.Count; } }
        }

        [Fact]
        public void RoomClientReadsChatGiftsAndPopularity()
        {
            using (var stub = new BiliLiveStub())
            {
                stub.Rooms["123"] = 9001;
                stub.Start();
                // Both HTTP bases go to the one stub, with plain ws to match its http BaseUrl.
                var c = new BiliDanmaku { ApiBase = stub.BaseUrl, WebApiBase = stub.BaseUrl, WsScheme = "ws" };
                var seen = new Seen(); seen.Hook(c);
                c.Configure(true, "123", "DedeUserID=42; SESSDATA=x");
                // LastError is the assert message, so a timeout shows why the connection failed.
                Assert.True(TestUtil.WaitFor(() => c.Status == "已连接" && stub.Ws.AuthedCount == 1), c.LastError);
                // Cookie 里没有 buvid3：从 finger/spi 取来放在前面
                Assert.StartsWith("buvid3=", stub.LastCookie);
                // The user's own cookie follows the fetched buvid3 unchanged and in order.
                Assert.EndsWith("; DedeUserID=42; SESSDATA=x", stub.LastCookie);
                stub.SendDanmaku("你好主播", "观众甲");
                stub.SendGift("小心心", "观众乙", 3);
                Assert.True(TestUtil.WaitFor(() => seen.Count == 2));
                Assert.Equal(new[] { "dm:你好主播/观众甲", "gift:小心心/观众乙/3" }, seen.Items.ToArray());
                // Danmaku and gifts both count toward TotalMsgs.
                Assert.Equal(2, c.TotalMsgs);
                Assert.NotEqual("", c.LastEventTime);
                // Popularity arrives on its own schedule, so this wait is longer.
                Assert.True(TestUtil.WaitFor(() => c.Popularity == stub.Ws.Popularity, 3000));
                // 同样的设置不重连；关闭后断开
                c.Configure(true, "123", "DedeUserID=42; SESSDATA=x");
                Assert.Equal("已连接", c.Status);
                c.Configure(false, "", "");
                // Disabling closes the socket, which brings the stub's authed count back to 0.
                Assert.True(TestUtil.WaitFor(() => stub.Ws.AuthedCount == 0));
                Assert.Equal("未启用", c.Status);
            }
        }

        [Fact]
        public void ASlowOldConnectionDoesNotOverwriteTheNewStatus()
        {
            using (var stub = new BiliLiveStub())
            {
                // Only room 1 is slowed, so room 2 can connect while room 1 is still pending.
                stub.Rooms["1"] = 9001; stub.Rooms["2"] = 9002; stub.SlowRoom = "1";
                stub.Start();
                var c = new BiliDanmaku { ApiBase = stub.BaseUrl, WebApiBase = stub.BaseUrl, WsScheme = "ws" };
                c.Configure(true, "1", "buvid3=MINE; DedeUserID=42");     // room_init 拖 4 秒
                System.Threading.Thread.Sleep(300);
                c.Configure(true, "2", "buvid3=MINE; DedeUserID=42");     // Apply 只等旧连接 3 秒
                Assert.True(TestUtil.WaitFor(() => c.Status == "已连接"), c.LastError);
                // The cookie already carries buvid3, so it is sent as given without a finger/spi
                // lookup.
                Assert.Equal("buvid3=MINE; DedeUserID=42", stub.LastCookie);
                System.Threading.Thread.Sleep(2500);                      // 旧连接此时才结束
                // Room 1's attempt ends late and must not overwrite the status room 2 set.
                Assert.Equal("已连接", c.Status);
                c.Configure(false, "", "");
            }
        }

        [Fact]
        public void UnknownRoomEndsInLastErrorAndErrorStatus()
        {
            using (var stub = new BiliLiveStub())
            {
                stub.Start();
                var c = new BiliDanmaku { ApiBase = stub.BaseUrl, WebApiBase = stub.BaseUrl, WsScheme = "ws" };
                c.Configure(true, "404", "");
                // The stub's error code and its message both surface in LastError.
                Assert.True(TestUtil.WaitFor(() => c.LastError.Contains("60004")));
                Assert.Contains("直播间不存在", c.LastError);
                Assert.Contains("失败", c.Status);
                c.Configure(false, "", "");
            }
        }

        [Fact]
        public void OpenPlatformSignsStartsReadsAndEndsTheApp()
        {
            using (var stub = new BiliOpenStub())
            {
                stub.Codes["CODE123"] = 5566;
                stub.Start();
                var c = new BiliOpenLive { ApiBase = stub.BaseUrl };
                var seen = new Seen(); seen.Hook(c);
                // The arguments are the identity code, app id 1001, and the stub's key id and
                // secret.
                c.Configure(true, "CODE123", "1001", stub.KeyId, stub.KeySecret);
                Assert.True(TestUtil.WaitFor(() => c.Status == "已连接" && stub.Ws.AuthedCount == 1), c.LastError);
                // The room id and anchor name come from the start reply for that code.
                Assert.Equal("5566", c.RoomId);
                Assert.Equal(stub.AnchorName, c.AnchorName);
                stub.SendGift("辣条", "观众丙", 10);
                stub.SendDanmaku("666", "观众丁");
                Assert.True(TestUtil.WaitFor(() => seen.Count == 2));
                // Events are delivered in the order they were sent, gift first.
                Assert.Equal(new[] { "gift:辣条/观众丙/10", "dm:666/观众丁" }, seen.Items.ToArray());
                Assert.Equal(2, c.TotalMsgs);
                c.Configure(false, "", "", "", "");
                // Disabling ends the app on the platform exactly once.
                Assert.True(TestUtil.WaitFor(() => { lock (stub.Ended) return stub.Ended.Count == 1; }));
            }
        }

        [Theory]
        [InlineData("WRONG", "stub-key-secret", "身份码错误")]
        [InlineData("CODE123", "bad-secret", "签名错误")]
        public void RefusedCodeOrSignatureEndsInLastError(string code, string secret, string why)
        {
            using (var stub = new BiliOpenStub())
            {
                stub.Codes["CODE123"] = 5566;
                stub.Start();
                var c = new BiliOpenLive { ApiBase = stub.BaseUrl };
                c.Configure(true, code, "1001", stub.KeyId, secret);
                Assert.True(TestUtil.WaitFor(() => c.LastError.Contains(why)), c.LastError);
                Assert.Contains("失败", c.Status);
                c.Configure(false, "", "", "", "");
            }
        }
    }
}
