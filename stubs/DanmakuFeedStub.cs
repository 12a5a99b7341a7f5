// 替身：自定义弹幕事件源（danmaku_url）。GET 回 {"events":[{"id","act","arg"},...]}，内容是测试交给它的事件。
using System.Collections.Generic;
using System.Net;

namespace Stubs
{
    public class DanmakuFeedStub : StubHttp
    {
        readonly List<object> events = new List<object>();
        public int Requests;

        public void Add(string id, string act, string arg)
        {
            lock (events) events.Add(new Dictionary<string, object> { { "id", id }, { "act", act }, { "arg", arg } });
        }

        protected override void Handle(HttpListenerContext ctx)
        {
            Requests++;
            lock (events) Json(ctx, 200, new Dictionary<string, object> { { "events", events.ToArray() } });
        }
    }
}
