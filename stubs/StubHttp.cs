// 替身：本机回环 HTTP 服务器的共用外壳（HttpListener，随机空闲端口），各替身只写路由。
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
    public abstract class StubHttp : IDisposable
    {
        protected static readonly JavaScriptSerializer Ser = new JavaScriptSerializer();
        HttpListener http;
        public int Port { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port; } }

        public static int FreePort()
        {
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int p = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            return p;
        }

        public virtual void Start()
        {
            Port = FreePort();
            http = new HttpListener();
            http.Prefixes.Add(BaseUrl + "/");
            http.Start();
            new Thread(() =>
            {
                while (http != null && http.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = http.GetContext(); } catch (Exception) { break; }
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { Handle(ctx); }
                        catch (Exception e) { try { Reply(ctx, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message)); } catch (Exception) { } }
                    });
                }
            }) { IsBackground = true }.Start();
        }

        protected abstract void Handle(HttpListenerContext ctx);

        protected static byte[] Body(HttpListenerContext ctx)
        {
            using (var ms = new MemoryStream()) { ctx.Request.InputStream.CopyTo(ms); return ms.ToArray(); }
        }

        protected static void Reply(HttpListenerContext ctx, int status, string type, byte[] data)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        protected static void Json(HttpListenerContext ctx, int status, object o)
        {
            Reply(ctx, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Ser.Serialize(o)));
        }

        public virtual void Dispose()
        {
            var h = http; http = null;
            if (h != null) { try { h.Stop(); h.Close(); } catch (Exception) { } }
        }
    }
}
