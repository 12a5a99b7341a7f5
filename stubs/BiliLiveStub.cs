// 替身：B 站直播间接口（room_init、getDanmuInfo）、nav（WBI 口令）、finger/spi（buvid）+ 弹幕长连接。
// 只认 Rooms 里登记的房间号，其它房间号像真服务一样回 code 60004；getDanmuInfo 没有 buvid3 Cookie、
// 或 w_rid 与本替身按自己的口令从请求算出的不符时回 -352；令牌按真实房间号与 buvid 发放，认证时核对。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Stubs
{
    public class BiliLiveStub : StubHttp
    {
        public readonly Dictionary<string, long> Rooms = new Dictionary<string, long>();   // 短号/长号 → 真实房间号
        public readonly BiliWsServer Ws = new BiliWsServer();
        public string LastCookie;
        public string SlowRoom;                   // 查这个房间号时 room_init 拖 4 秒才答
        readonly Dictionary<string, KeyValuePair<long, string>> tokens = new Dictionary<string, KeyValuePair<long, string>>();
        // 本替身自己的 WBI 口令（每个实例随机）
        readonly string imgKey = Guid.NewGuid().ToString("N"), subKey = Guid.NewGuid().ToString("N");
        static readonly int[] Tab = {
            46, 47, 18, 2, 53, 8, 23, 32, 15, 50, 10, 31, 58, 3, 45, 35, 27, 43, 5, 49, 33, 9, 42, 19, 29, 28, 14, 39, 12, 38, 41, 13,
            37, 48, 7, 16, 24, 55, 40, 61, 26, 17, 0, 1, 60, 51, 30, 4, 22, 25, 54, 21, 56, 59, 6, 63, 57, 62, 11, 36, 20, 34, 44, 52 };

        public override void Start()
        {
            Ws.CheckAuth = body =>
            {
                var a = Ser.Deserialize<Dictionary<string, object>>(body);
                string key = Convert.ToString(a["key"]), buvid = a.ContainsKey("buvid") ? Convert.ToString(a["buvid"]) : "";
                lock (tokens) return tokens.ContainsKey(key) && tokens[key].Key == Convert.ToInt64(a["roomid"]) && tokens[key].Value == buvid;
            };
            Ws.Start();
            base.Start();
        }

        protected override void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath, id = ctx.Request.QueryString["id"] ?? "";
            LastCookie = ctx.Request.Headers["Cookie"];
            if (path == "/room/v1/Room/room_init")
            {
                long real;
                if (id == SlowRoom) System.Threading.Thread.Sleep(4000);
                if (!Rooms.TryGetValue(id, out real)) { Json(ctx, 200, new Dictionary<string, object> { { "code", 60004 }, { "msg", "直播间不存在" }, { "message", "直播间不存在" } }); return; }
                Json(ctx, 200, new Dictionary<string, object> { { "code", 0 }, { "data", new Dictionary<string, object> { { "room_id", real }, { "short_id", 0 } } } });
            }
            else if (path == "/x/web-interface/nav")
            {
                var wbi = new Dictionary<string, object> { { "img_url", BaseUrl + "/bfs/wbi/" + imgKey + ".png" }, { "sub_url", BaseUrl + "/bfs/wbi/" + subKey + ".png" } };
                Json(ctx, 200, new Dictionary<string, object> { { "code", -101 }, { "message", "账号未登录" }, { "data", new Dictionary<string, object> { { "isLogin", false }, { "wbi_img", wbi } } } });
            }
            else if (path == "/x/frontend/finger/spi")
                Json(ctx, 200, new Dictionary<string, object> { { "code", 0 }, { "data", new Dictionary<string, object> { { "b_3", Guid.NewGuid().ToString().ToUpper() + "infoc" }, { "b_4", Guid.NewGuid().ToString("N") } } } });
            else if (path == "/xlive/web-room/v1/index/getDanmuInfo")
            {
                long real;
                var buvid = ctx.Request.Cookies["buvid3"];
                if (buvid == null || buvid.Value == "" || ctx.Request.QueryString["w_rid"] != Sign(ctx.Request.QueryString))
                { Json(ctx, 200, new Dictionary<string, object> { { "code", -352 }, { "message", "-352" } }); return; }
                if (!long.TryParse(id, out real) || !Rooms.ContainsValue(real)) { Json(ctx, 200, new Dictionary<string, object> { { "code", 1 }, { "message", "参数错误" } }); return; }
                string token = Guid.NewGuid().ToString("N");
                lock (tokens) tokens[token] = new KeyValuePair<long, string>(real, buvid.Value);
                var host = new Dictionary<string, object> { { "host", "127.0.0.1" }, { "port", Ws.Port }, { "ws_port", Ws.Port }, { "wss_port", Ws.Port } };
                Json(ctx, 200, new Dictionary<string, object> { { "code", 0 }, { "data", new Dictionary<string, object> { { "token", token }, { "host_list", new[] { host } } } } });
            }
            else Json(ctx, 404, new Dictionary<string, object> { { "code", -404 }, { "message", "啥都木有" } });
        }

        // 按请求里除 w_rid 外的参数重算签名：名字排序、值去 !'()*、大写百分号编码，拼上口令重排后的前 32 位取 MD5
        string Sign(System.Collections.Specialized.NameValueCollection q)
        {
            if (q["wts"] == null) return "";
            string raw = imgKey + subKey, mixin = new string(Tab.Select(i => raw[i]).ToArray()).Substring(0, 32);
            string s = string.Join("&", q.AllKeys.Where(k => k != "w_rid").OrderBy(k => k, StringComparer.Ordinal)
                .Select(k => Uri.EscapeDataString(k) + "=" + Uri.EscapeDataString(new string(q[k].Where(c => "!'()*".IndexOf(c) < 0).ToArray()))));
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(s + mixin)).Select(b => b.ToString("x2")));
        }

        public void SendDanmaku(string text, string uname)
        {
            Ws.Push(new Dictionary<string, object> { { "cmd", "DANMU_MSG:4:0:2:2:2:0" }, { "info", new object[] { new object[] { 0, 1, 25 }, text, new object[] { 10001, uname } } } });
        }

        public void SendGift(string gift, string uname, int num)
        {
            Ws.Push(new Dictionary<string, object> { { "cmd", "SEND_GIFT" }, { "data", new Dictionary<string, object> { { "giftName", gift }, { "uname", uname }, { "num", num } } } });
        }

        public override void Dispose() { base.Dispose(); Ws.Dispose(); }
    }
}
