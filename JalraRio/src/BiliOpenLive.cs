using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace JalraRio
{
    /// <summary>
    /// B 站直播开放平台（主播身份码）：签名请求开启应用（HMAC-SHA256，签 x-bili-* 请求头），
    /// 取 game_id、长连接地址与认证正文、主播房间号与昵称；应用每 20 秒心跳，停止时结束应用；
    /// 读 LIVE_OPEN_PLATFORM_DM 与 LIVE_OPEN_PLATFORM_SEND_GIFT。服务器地址可改（测试时指向本机）。
    /// </summary>
    public class BiliOpenLive : BiliClient
    {
        public string ApiBase = "https://live-open.biliapi.com";
        public volatile string RoomId = "";
        public volatile string AnchorName = "";

        string code = "", appId = "", keyId = "", keySecret = "";

        public void Configure(bool enable, string code, string appId, string keyId, string keySecret)
        {
            this.code = code ?? ""; this.appId = appId ?? ""; this.keyId = keyId ?? ""; this.keySecret = keySecret ?? "";
            Apply(enable, string.Join("\n", new[] { this.code, this.appId, this.keyId, this.keySecret }));
        }

        protected override void Run(CancellationToken ct)
        {
            string kid = keyId, sec = keySecret;
            long app;
            long.TryParse(appId, out app);
            var start = new Dictionary<string, object> { { "code", code }, { "app_id", app } };
            var data = BiliWire.Data(Signed("/v2/app/start", BiliWire.ToJson(start), kid, sec), "开启开放平台应用");
            string gameId = BiliWire.Str(BiliWire.Obj(data, "game_info"), "game_id");
            var wsInfo = BiliWire.Obj(data, "websocket_info");
            var anchor = BiliWire.Obj(data, "anchor_info");
            RoomId = BiliWire.Str(anchor, "room_id");
            AnchorName = BiliWire.Str(anchor, "uname");
            IList links = BiliWire.List(wsInfo, "wss_link");
            if (links == null || links.Count == 0) throw new Exception("开放平台没有返回长连接地址");
            string hbBody = BiliWire.ToJson(new Dictionary<string, object> { { "game_id", gameId } });
            Timer appHb = new Timer(_ =>
            {
                try { BiliWire.Data(Signed("/v2/app/heartbeat", hbBody, kid, sec), "应用心跳"); }
                catch (Exception e) { LastError = BiliWire.Why(e); }
            }, null, 20000, 20000);
            try
            {
                BiliWire.Session(Convert.ToString(links[0]), BiliWire.Str(wsInfo, "auth_body"), 20000, ct, Authed, SetPopularity, OnCmd);
            }
            finally
            {
                appHb.Dispose();
                try { Signed("/v2/app/end", BiliWire.ToJson(new Dictionary<string, object> { { "game_id", gameId }, { "app_id", app } }), kid, sec); }
                catch (Exception e) { Log.W("结束开放平台应用失败: " + e.Message); }
            }
        }

        // 签名：x-bili-* 头按名字排序，"名:值" 用换行连接，HMAC-SHA256(密钥) 的十六进制放进 Authorization
        string Signed(string path, string body, string kid, string sec)
        {
            var h = new SortedDictionary<string, string>(StringComparer.Ordinal);
            h["x-bili-accesskeyid"] = kid;
            h["x-bili-content-md5"] = BiliWire.Hex(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(body)));
            h["x-bili-signature-method"] = "HMAC-SHA256";
            h["x-bili-signature-nonce"] = Guid.NewGuid().ToString("N");
            h["x-bili-signature-version"] = "1.0";
            h["x-bili-timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var lines = new List<string>();
            foreach (var kv in h) lines.Add(kv.Key + ":" + kv.Value);
            using (var mac = new HMACSHA256(Encoding.UTF8.GetBytes(sec)))
                h["Authorization"] = BiliWire.Hex(mac.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", lines))));
            return BiliWire.Http("POST", ApiBase + path, body, h);
        }

        void OnCmd(Dictionary<string, object> m)
        {
            string cmd = BiliWire.Str(m, "cmd");
            var d = BiliWire.Obj(m, "data");
            if (d == null) return;
            if (cmd == "LIVE_OPEN_PLATFORM_DM") Danmaku(BiliWire.Str(d, "msg"), BiliWire.Str(d, "uname"));
            else if (cmd == "LIVE_OPEN_PLATFORM_SEND_GIFT")
                Gift(BiliWire.Str(d, "gift_name"), BiliWire.Str(d, "uname"), AppConfig.ToInt(d.ContainsKey("gift_num") ? d["gift_num"] : 1));
        }
    }
}
