using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace JalraRio
{
    /// <summary>
    /// B 站直播间弹幕（房间号 + 可选登录 Cookie）：查真实房间号 → 取弹幕令牌与服务器（WBI 签名 + buvid）→
    /// 连接弹幕长连接，认证后每 30 秒心跳；读 DANMU_MSG（弹幕）与 SEND_GIFT（礼物），
    /// 人气来自心跳回复。服务器地址可改（测试时指向本机）。
    /// </summary>
    public class BiliDanmaku : BiliClient
    {
        public string ApiBase = "https://api.live.bilibili.com";
        public string WebApiBase = "https://api.bilibili.com";   // nav（WBI 口令）与 finger/spi（buvid）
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
            // getDanmuInfo 要 buvid Cookie 与 WBI 签名，否则回 -352
            string buvid = CookieValue(ck, "buvid3");
            if (buvid == "")
            {
                var spi = BiliWire.Data(BiliWire.Http("GET", WebApiBase + "/x/frontend/finger/spi", null, null), "获取 buvid");
                buvid = BiliWire.Str(spi, "b_3");
                hdr["Cookie"] = "buvid3=" + buvid + "; buvid4=" + BiliWire.Str(spi, "b_4") + (ck.Length > 0 ? "; " + ck : "");
            }
            // nav 未登录时 code 为 -101，但照样带 wbi_img
            var wbi = BiliWire.Obj(BiliWire.Obj(BiliWire.Json(BiliWire.Http("GET", WebApiBase + "/x/web-interface/nav", null, hdr)), "data"), "wbi_img");
            if (wbi == null) throw new Exception("获取 WBI 口令失败");
            var ps = new SortedDictionary<string, string>(StringComparer.Ordinal) { { "id", realId.ToString() }, { "type", "0" }, { "web_location", "444.8" } };
            string query = WbiSign(ps, KeyOf(BiliWire.Str(wbi, "img_url")) + KeyOf(BiliWire.Str(wbi, "sub_url")), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var info = BiliWire.Data(BiliWire.Http("GET", ApiBase + "/xlive/web-room/v1/index/getDanmuInfo?" + query, null, hdr), "获取弹幕服务器");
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
            auth["buvid"] = buvid;
            BiliWire.Session(url, BiliWire.ToJson(auth), 30000, ct, Authed, SetPopularity, OnCmd);
        }

        static long CookieUid(string cookie)
        {
            long uid;
            return long.TryParse(CookieValue(cookie, "DedeUserID"), out uid) ? uid : 0;
        }

        static string CookieValue(string cookie, string name)
        {
            foreach (string part in cookie.Split(';'))
            {
                string[] kv = part.Trim().Split(new[] { '=' }, 2);
                if (kv.Length == 2 && kv[0] == name) return kv[1];
            }
            return "";
        }

        // 口令 = wbi_img 里图片地址的文件名（不含扩展名）
        static string KeyOf(string url) { return System.IO.Path.GetFileNameWithoutExtension(url); }

        // WBI 重排表（服务方协议里固定的 64 项）
        static readonly int[] MixinTab = {
            46, 47, 18, 2, 53, 8, 23, 32, 15, 50, 10, 31, 58, 3, 45, 35, 27, 43, 5, 49, 33, 9, 42, 19, 29, 28, 14, 39, 12, 38, 41, 13,
            37, 48, 7, 16, 24, 55, 40, 61, 26, 17, 0, 1, 60, 51, 30, 4, 22, 25, 54, 21, 56, 59, 6, 63, 57, 62, 11, 36, 20, 34, 44, 52 };

        /// <summary>
        /// WBI 签名：img_key+sub_key 按重排表取字符、留前 32 位为 mixin_key；参数加 wts（Unix 秒）后按名排序，
        /// 值去掉 !'()* 再 URL 编码（大写 %XX，空格 %20）；w_rid = MD5(查询串 + mixin_key) 小写十六进制。
        /// </summary>
        internal static string WbiSign(SortedDictionary<string, string> ps, string rawKey, long wts)
        {
            var mixin = new StringBuilder();
            foreach (int i in MixinTab) if (i < rawKey.Length && mixin.Length < 32) mixin.Append(rawKey[i]);
            ps["wts"] = wts.ToString();
            var q = new List<string>();
            foreach (var kv in ps) q.Add(Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(Regex.Replace(kv.Value, "[!'()*]", "")));
            string query = string.Join("&", q);
            using (var md5 = MD5.Create())
                return query + "&w_rid=" + BiliWire.Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(query + mixin)));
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
