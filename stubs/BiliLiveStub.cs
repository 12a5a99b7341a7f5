// 替身：B 站直播间接口（room_init、getDanmuInfo）+ 弹幕长连接。只认 Rooms 里登记的房间号，
// 其它房间号像真服务一样回 code 60004；令牌按真实房间号发放，认证时核对。
using System;
using System.Collections.Generic;
using System.Net;

namespace Stubs
{
    public class BiliLiveStub : StubHttp
    {
        public readonly Dictionary<string, long> Rooms = new Dictionary<string, long>();   // 短号/长号 → 真实房间号
        public readonly BiliWsServer Ws = new BiliWsServer();
        public string LastCookie;
        readonly Dictionary<string, long> tokens = new Dictionary<string, long>();

        public override void Start()
        {
            Ws.CheckAuth = body =>
            {
                var a = Ser.Deserialize<Dictionary<string, object>>(body);
                string key = Convert.ToString(a["key"]);
                lock (tokens) return tokens.ContainsKey(key) && tokens[key] == Convert.ToInt64(a["roomid"]);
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
                if (!Rooms.TryGetValue(id, out real)) { Json(ctx, 200, new Dictionary<string, object> { { "code", 60004 }, { "msg", "直播间不存在" }, { "message", "直播间不存在" } }); return; }
                Json(ctx, 200, new Dictionary<string, object> { { "code", 0 }, { "data", new Dictionary<string, object> { { "room_id", real }, { "short_id", 0 } } } });
            }
            else if (path == "/xlive/web-room/v1/index/getDanmuInfo")
            {
                long real;
                if (!long.TryParse(id, out real) || !Rooms.ContainsValue(real)) { Json(ctx, 200, new Dictionary<string, object> { { "code", 1 }, { "message", "参数错误" } }); return; }
                string token = Guid.NewGuid().ToString("N");
                lock (tokens) tokens[token] = real;
                var host = new Dictionary<string, object> { { "host", "127.0.0.1" }, { "port", Ws.Port }, { "ws_port", Ws.Port }, { "wss_port", Ws.Port } };
                Json(ctx, 200, new Dictionary<string, object> { { "code", 0 }, { "data", new Dictionary<string, object> { { "token", token }, { "host_list", new[] { host } } } } });
            }
            else Json(ctx, 404, new Dictionary<string, object> { { "code", -404 }, { "message", "啥都木有" } });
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
