using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace JalraRio
{
    /// <summary>
    /// 网络同步：发送端把本机 InputHub.State 以 UDP（JSON 文本）发到 sendIp:sendPort，
    /// 有变化时约每 20ms 一包、无变化时每 500ms 一包；接收端监听 receivePort，每个数据报还原成
    /// InputState 交给 OnRemoteState。格式不对的数据报直接丢弃。
    /// </summary>
    public class NetSync
    {
        public Action<InputState> OnRemoteState;

        volatile bool running;
        bool receiver;
        Thread worker;
        UdpClient udp;

        public bool IsReceiverActive { get { return running && receiver; } }

        public void Configure(bool on, bool isSender, string sendIp, int sendPort, int receivePort, InputHub input)
        {
            Stop();
            if (!on) return;
            try
            {
                receiver = !isSender;
                if (isSender)
                {
                    udp = new UdpClient();
                    udp.EnableBroadcast = true;   // send_ip 可以是广播地址（如 192.168.0.255）
                    udp.Connect(sendIp, sendPort);
                    worker = new Thread(() => SendLoop(input)) { IsBackground = true, Name = "NetSync-send" };
                }
                else
                {
                    udp = new UdpClient(new IPEndPoint(IPAddress.Any, receivePort));
                    worker = new Thread(ReceiveLoop) { IsBackground = true, Name = "NetSync-recv" };
                }
                running = true;
                worker.Start();
                Log.W("网络同步: " + (isSender ? "发送到 " + sendIp + ":" + sendPort : "接收端口 " + receivePort));
            }
            catch (Exception e) { Log.W("网络同步启动失败: " + e.Message); Stop(); }
        }

        public void Stop()
        {
            running = false;
            UdpClient u = udp; udp = null;
            if (u != null) { try { u.Close(); } catch (Exception) { } }
            Thread t = worker; worker = null;
            if (t != null && t != Thread.CurrentThread) t.Join(1000);
        }

        void SendLoop(InputHub input)
        {
            UdpClient u = udp;
            string last = null;
            int lastAt = 0;
            while (running)
            {
                try
                {
                    string msg = Encode(input.State);
                    if (msg != last || Environment.TickCount - lastAt >= 500)
                    {
                        byte[] b = Encoding.UTF8.GetBytes(msg);
                        u.Send(b, b.Length);
                        last = msg; lastAt = Environment.TickCount;
                    }
                }
                catch (Exception) { if (!running) break; }
                Thread.Sleep(20);
            }
        }

        void ReceiveLoop()
        {
            UdpClient u = udp;
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            while (running)
            {
                byte[] b;
                try { b = u.Receive(ref from); }
                catch (Exception) { if (!running) break; continue; }
                InputState st = Decode(b);
                Action<InputState> h = OnRemoteState;
                if (st != null && h != null && running) h(st);
            }
        }

        static string Encode(InputState s)
        {
            var d = new Dictionary<string, object>();
            d["k"] = new List<ushort>(s.keysDown).ToArray();   // 输入线程每次换新集合，不会改写这一个
            d["mx"] = s.mouseX; d["my"] = s.mouseY;
            d["ml"] = s.mouseLeft; d["mr"] = s.mouseRight; d["ms"] = s.mouseSide; d["mw"] = s.mouseWheelDelta;
            d["gp"] = s.gamepadOn; d["gb"] = (int)s.gamepadButtons;
            d["lx"] = s.stickLX; d["ly"] = s.stickLY; d["rx"] = s.stickRX; d["ry"] = s.stickRY;
            d["tl"] = s.triggerL; d["tr"] = s.triggerR;
            return new JavaScriptSerializer().Serialize(d);
        }

        static InputState Decode(byte[] b)
        {
            try
            {
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(b));
                if (d == null || !(d.ContainsKey("k") && d["k"] is ArrayList)) return null;
                InputState s = new InputState();
                foreach (object k in (ArrayList)d["k"]) s.keysDown.Add(Convert.ToUInt16(k));
                s.mouseX = Dbl(d, "mx"); s.mouseY = Dbl(d, "my");
                s.mouseLeft = Flag(d, "ml"); s.mouseRight = Flag(d, "mr"); s.mouseSide = Flag(d, "ms");
                s.mouseWheelDelta = (int)Dbl(d, "mw");
                s.gamepadOn = Flag(d, "gp"); s.gamepadButtons = (ushort)Dbl(d, "gb");
                s.stickLX = Dbl(d, "lx"); s.stickLY = Dbl(d, "ly"); s.stickRX = Dbl(d, "rx"); s.stickRY = Dbl(d, "ry");
                s.triggerL = Dbl(d, "tl"); s.triggerR = Dbl(d, "tr");
                return s;
            }
            catch (Exception) { return null; }
        }

        static double Dbl(Dictionary<string, object> d, string k) { return d.ContainsKey(k) && d[k] != null ? Convert.ToDouble(d[k]) : 0; }
        static bool Flag(Dictionary<string, object> d, string k) { return d.ContainsKey(k) && AppConfig.ToBool(d[k]); }
    }
}
