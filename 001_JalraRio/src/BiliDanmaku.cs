using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace JalraRio
{
    /// <summary>
    /// B 站直播间弹幕（房间号 + 可选登录 Cookie）：查真实房间号 → 取弹幕令牌与服务器 →
    /// 连接弹幕长连接，认证后每 30 秒心跳；读 DANMU_MSG（弹幕）与 SEND_GIFT（礼物），
    /// 人气来自心跳回复。服务器地址可改（测试时指向本机）。
    /// </summary>
    public class BiliDanmaku : BiliClient
    {
        public string ApiBase = "https://api.live.bilibili.com";
        public string WsScheme = "wss";      // wss 用 wss_port，ws 用 ws_port

        string room = "", cookie = "";

        public void Configure(bool enable, string room, string cookie)
        {
            this.room = room ?? ""; this.cookie = cookie ?? "";
            Apply(enable, this.room + "\n" + this.cookie);
        }

        protected override void Run(CancellationToken ct)
        {
            string rm = room, ck = cookie;
            var hdr = new Dictionary<string, string> { { "Cookie", ck } };
            var init = BiliWire.Data(BiliWire.Http("GET", ApiBase + "/room/v1/Room/room_init?id=" + Uri.EscapeDataString(rm), null, hdr), "查询直播间 " + rm);
            long realId = Convert.ToInt64(init["room_id"]);
            var info = BiliWire.Data(BiliWire.Http("GET", ApiBase + "/xlive/web-room/v1/index/getDanmuInfo?id=" + realId + "&type=0", null, hdr), "获取弹幕服务器");
            IList hosts = BiliWire.List(info, "host_list");
            if (hosts == null || hosts.Count == 0) throw new Exception("没有可用的弹幕服务器");
            var h = (Dictionary<string, object>)hosts[0];
            string port = BiliWire.Str(h, WsScheme == "wss" ? "wss_port" : "ws_port");
            string url = WsScheme + "://" + BiliWire.Str(h, "host") + ":" + port + "/sub";

            var auth = new Dictionary<string, object>();
            auth["uid"] = CookieUid(ck);
            auth["roomid"] = realId;
            auth["protover"] = 2;            // zlib，.NET 4.8 自带可解
            auth["platform"] = "web";
            auth["type"] = 2;
            auth["key"] = BiliWire.Str(info, "token");
            BiliWire.Session(url, BiliWire.ToJson(auth), 30000, ct, Authed, SetPopularity, OnCmd);
        }

        static long CookieUid(string cookie)
        {
            foreach (string part in cookie.Split(';'))
            {
                string[] kv = part.Trim().Split(new[] { '=' }, 2);
                long uid;
                if (kv.Length == 2 && kv[0] == "DedeUserID" && long.TryParse(kv[1], out uid)) return uid;
            }
            return 0;
        }

        // cmd 可能带后缀，如 DANMU_MSG:4:0:2:2:2:0
        void OnCmd(Dictionary<string, object> m)
        {
            string cmd = BiliWire.Str(m, "cmd");
            if (cmd.StartsWith("DANMU_MSG"))
            {
                IList info = BiliWire.List(m, "info");
                if (info == null || info.Count < 3) return;
                IList user = info[2] as IList;
                Danmaku(Convert.ToString(info[1]), user != null && user.Count > 1 ? Convert.ToString(user[1]) : "");
            }
            else if (cmd.StartsWith("SEND_GIFT"))
            {
                var d = BiliWire.Obj(m, "data");
                if (d == null) return;
                Gift(BiliWire.Str(d, "giftName"), BiliWire.Str(d, "uname"), AppConfig.ToInt(d.ContainsKey("num") ? d["num"] : 1));
            }
        }
    }
}
