// 替身：B 站直播开放平台（/v2/app/start、heartbeat、end）+ 弹幕长连接。
// 核对 x-bili-* 签名（HMAC-SHA256，密钥 KeySecret）与正文 MD5；只认 Codes 里登记的身份码。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Stubs
{
    public class BiliOpenStub : StubHttp
    {
        public string KeyId = "stub-key-id", KeySecret = "stub-key-secret";
        public readonly Dictionary<string, long> Codes = new Dictionary<string, long>();   // 身份码 → 主播房间号
        public string AnchorName = "替身主播";
        public readonly BiliWsServer Ws = new BiliWsServer();
        public readonly List<string> Ended = new List<string>();
        public int AppHeartbeats;
        readonly HashSet<string> games = new HashSet<string>(), authBodies = new HashSet<string>();

        public override void Start()
        {
            Ws.CheckAuth = body => { lock (authBodies) return authBodies.Contains(body); };
            Ws.Start();
            base.Start();
        }

        protected override void Handle(HttpListenerContext ctx)
        {
            byte[] raw = Body(ctx);
            string why = CheckSign(ctx, raw);
            if (why != null) { Json(ctx, 200, new Dictionary<string, object> { { "code", -401 }, { "message", why } }); return; }
            var req = Ser.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(raw)) ?? new Dictionary<string, object>();
            string path = ctx.Request.Url.AbsolutePath;
            if (path == "/v2/app/start")
            {
                string code = req.ContainsKey("code") ? Convert.ToString(req["code"]) : "";
                long room;
                if (!Codes.TryGetValue(code, out room)) { Json(ctx, 200, new Dictionary<string, object> { { "code", 7007 }, { "message", "身份码错误" } }); return; }
                string game = Guid.NewGuid().ToString(), auth = "{\"key\":\"" + Guid.NewGuid().ToString("N") + "\",\"roomid\":" + room + "}";
                lock (games) games.Add(game);
                lock (authBodies) authBodies.Add(auth);
                var data = new Dictionary<string, object> {
                    { "game_info", new Dictionary<string, object> { { "game_id", game } } },
                    { "websocket_info", new Dictionary<string, object> { { "auth_body", auth }, { "wss_link", new[] { "ws://127.0.0.1:" + Ws.Port + "/sub" } } } },
                    { "anchor_info", new Dictionary<string, object> { { "room_id", room }, { "uname", AnchorName } } } };
                Json(ctx, 200, new Dictionary<string, object> { { "code", 0 }, { "message", "0" }, { "data", data } });
            }
            else if (path == "/v2/app/heartbeat" || path == "/v2/app/end")
            {
                string game = req.ContainsKey("game_id") ? Convert.ToString(req["game_id"]) : "";
                bool known; lock (games) known = games.Contains(game);
                if (!known) { Json(ctx, 200, new Dictionary<string, object> { { "code", 7003 }, { "message", "心跳过期或 GameId 错误" } }); return; }
                if (path == "/v2/app/end") { lock (games) games.Remove(game); lock (Ended) Ended.Add(game); }
                else AppHeartbeats++;
                Json(ctx, 200, new Dictionary<string, object> { { "code", 0 }, { "message", "0" }, { "data", new Dictionary<string, object>() } });
            }
            else Json(ctx, 404, new Dictionary<string, object> { { "code", -404 }, { "message", "not found" } });
        }

        string CheckSign(HttpListenerContext ctx, byte[] body)
        {
            var h = ctx.Request.Headers;
            if (h["x-bili-accesskeyid"] != KeyId) return "access key id 错误";
            string md5 = string.Concat(MD5.Create().ComputeHash(body).Select(b => b.ToString("x2")));
            if (h["x-bili-content-md5"] != md5) return "content md5 不符";
            var names = h.AllKeys.Where(k => k.StartsWith("x-bili-", StringComparison.OrdinalIgnoreCase)).Select(k => k.ToLowerInvariant()).OrderBy(k => k, StringComparer.Ordinal);
            string text = string.Join("\n", names.Select(k => k + ":" + h[k]));
            using (var mac = new HMACSHA256(Encoding.UTF8.GetBytes(KeySecret)))
            {
                string sig = string.Concat(mac.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
                return h["Authorization"] == sig ? null : "签名错误";
            }
        }

        public void SendDanmaku(string text, string uname)
        {
            Ws.Push(new Dictionary<string, object> { { "cmd", "LIVE_OPEN_PLATFORM_DM" }, { "data", new Dictionary<string, object> { { "msg", text }, { "uname", uname } } } });
        }

        public void SendGift(string gift, string uname, int num)
        {
            Ws.Push(new Dictionary<string, object> { { "cmd", "LIVE_OPEN_PLATFORM_SEND_GIFT" }, { "data", new Dictionary<string, object> { { "gift_name", gift }, { "uname", uname }, { "gift_num", num } } } });
        }

        public override void Dispose() { base.Dispose(); Ws.Dispose(); }
    }
}
