using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Stubs;
using Xunit;

namespace JalraRio.Tests
{
    public class UiServerTests : IDisposable
    {
        readonly UiServer ui = new UiServer();
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own temp root and a server
        /// on a free port.
        /// </summary>
        readonly string root = TestUtil.TempDir(), url;

        public UiServerTests()
        {
            ui.WebDir = Path.Combine(root, "web");
            ui.SkinsDir = Path.Combine(root, "skins");
            ui.UiFile = Path.Combine(ui.WebDir, "ui.html");
            TestUtil.Touch(ui.UiFile, "<p>设置</p>");
            TestUtil.Touch(Path.Combine(ui.WebDir, "index.html"), "<p>桌宠</p>");
            TestUtil.Touch(Path.Combine(ui.WebDir, "app.js"), "var a = 1;");
            // This file sits outside the web folder so that path traversal can be checked.
            TestUtil.Touch(Path.Combine(root, "secret.txt"), "secret");
            int port = StubHttp.FreePort();
            Assert.True(ui.Start(port));
            url = "http://127.0.0.1:" + port;
        }

        public void Dispose() { ui.Stop(); }

        [Fact]
        public void GetAndPostReachTheirDelegates()
        {
            ui.OnGetStats = () => "{\"today\":1}";
            Dictionary<string, object> got = null;
            ui.OnApply = d => { got = d; return "{\"ok\":true}"; };
            string action = null;
            ui.OnWebAction = t => { action = t; return "{\"ok\":true}"; };
            string type;
            Assert.Equal("{\"today\":1}", TestUtil.Get(url + "/api/stats", out type));
            Assert.StartsWith("application/json", type);
            Assert.Equal("{\"ok\":true}", TestUtil.Post(url + "/api/config", "{\"mode\":\"keyboard\"}"));
            Assert.Equal("keyboard", got["mode"]);
            // 动作参数拼进类型名
            TestUtil.Post(url + "/api/action", "{\"type\":\"expr_rename\",\"p\":\"笑\",\"name\":\"大笑\"}");
            // Parameters are joined with "|" in an order fixed by the server, not by the JSON.
            // Here t comes before m, and an array is kept in its JSON form.
            Assert.Equal("expr_rename|笑|大笑", action);
            TestUtil.Post(url + "/api/action", "{\"type\":\"danmaku_test\",\"m\":\"小心心\",\"t\":\"gift\"}");
            Assert.Equal("danmaku_test|gift|小心心", action);
            TestUtil.Post(url + "/api/action", "{\"type\":\"exp_key\",\"p\":\"笑\",\"key\":[17,49]}");
            Assert.Equal("exp_key|笑|[17,49]", action);
        }

        [Fact]
        public void ServesPagesAndWebFilesWithTheirType()
        {
            string type;
            Assert.Equal("<p>设置</p>", TestUtil.Get(url + "/", out type));
            Assert.Equal("<p>桌宠</p>", TestUtil.Get(url + "/pet", out type));
            Assert.StartsWith("text/html", type);
            Assert.Equal("var a = 1;", TestUtil.Get(url + "/web/app.js", out type));
            Assert.StartsWith("text/javascript", type);
        }

        [Fact]
        public void PathLeavingTheFolderAndUnknownPathsAreNotFound()
        {
            string type;
            // The slash is percent-encoded so the client sends ".." unchanged, and the server must
            // still refuse it after decoding.
            Assert.Equal("not found", TestUtil.Get(url + "/web/..%2Fsecret.txt", out type));
            Assert.Equal("not found", TestUtil.Get(url + "/nope/x", out type));
            // These come back as ordinary bodies, since Get and Post would throw on an error
            // status.
            Assert.Contains("not found", TestUtil.Post(url + "/api/nope", "{}"));
        }

        [Fact]
        public void PostFromAnotherSiteIsRefused()
        {
            bool applied = false;
            ui.OnApply = d => { applied = true; return "{\"ok\":true}"; };
            // A foreign Origin gets 403 before OnApply runs. A request whose Origin is the
            // server's own address is still accepted.
            var ex = Assert.Throws<WebException>(() => TestUtil.Post(url + "/api/config", "{}", "http://evil.example"));
            Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)ex.Response).StatusCode);
            Assert.False(applied);
            Assert.Equal("{\"ok\":true}", TestUtil.Post(url + "/api/config", "{}", url));    // 配置页自己的 POST 照常
            Assert.True(applied);
        }

        [Fact]
        public void UnboundPostAnswersNotBound()
        {
            // No delegate was set for keybind, so the reply carries the not-bound message instead
            // of failing.
            Assert.Contains("未绑定", TestUtil.Post(url + "/api/keybind", "{}"));
        }
    }
}
