// 替身：自定义弹幕事件源（danmaku_url）。GET 回 {"events":[{"id","act","arg"},...]}，内容是测试交给它的事件；
// Delay 不为 0 时每次先等这么多毫秒再回（慢接口）。
using System.Collections.Generic;
using System.Net;

namespace Stubs
{
    public class DanmakuFeedStub : StubHttp
    {
        readonly List<object> events = new List<object>();
        public int Requests, Delay;

        public void Add(string id, string act, string arg)
        {
            lock (events) events.Add(new Dictionary<string, object> { { "id", id }, { "act", act }, { "arg", arg } });
        }

        protected override void Handle(HttpListenerContext ctx)
        {
            Requests++;
            if (Delay > 0) System.Threading.Thread.Sleep(Delay);
            lock (events) Json(ctx, 200, new Dictionary<string, object> { { "events", events.ToArray() } });
        }
    }
}
