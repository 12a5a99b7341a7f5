using System.Threading;
using Stubs;
using Xunit;

namespace JalraRio.Tests
{
    public class NetSyncTests
    {
        [Fact]
        public void SenderStateArrivesAtReceiverAndOffStopsDelivery()
        {
            int port = StubHttp.FreePort();
            // Key 65 is removed later to check that a change is sent again, and key 17 is there so
            // the set stays non-empty when that happens.
            var input = new InputHub();                  // 不调用 Start：不装钩子，直接改 State
            input.State.keysDown.Add(65); input.State.keysDown.Add(17);
            input.State.mouseLeft = true; input.State.mouseX = 640; input.State.gamepadOn = true; input.State.gamepadButtons = 0x1000;
            var sender = new NetSync();
            var receiver = new NetSync();
            InputState got = null;
            int count = 0;
            // The callback is counted with Interlocked and read by the polling loop on the test
            // thread, so the count is bumped atomically.
            receiver.OnRemoteState = st => { got = st; Interlocked.Increment(ref count); };
            receiver.Configure(true, false, "127.0.0.1", 0, port, null);
            Assert.True(receiver.IsReceiverActive);
            // The sender transmits to the receiver's port, and the receiver is given 0 for its
            // send port.
            sender.Configure(true, true, "127.255.255.255", port, 0, input);   // 本机回环的广播地址
            Assert.False(sender.IsReceiverActive);
            Assert.True(TestUtil.WaitFor(() => got != null, 3000));
            Assert.True(got.keysDown.SetEquals(new ushort[] { 65, 17 }));
            Assert.True(got.mouseLeft); Assert.False(got.mouseRight);
            Assert.Equal(640, got.mouseX);
            Assert.Equal(0x1000, got.gamepadButtons);

            input.State.keysDown.Remove(65);           // 变化立即再发
            Assert.True(TestUtil.WaitFor(() => !got.keysDown.Contains(65), 2000));

            // Turning the receiver off must stop delivery. Key 66 below is a change the sender
            // would normally push, and the 700 ms pause gives it time to arrive if delivery still
            // worked.
            receiver.Configure(false, false, "127.0.0.1", 0, port, null);
            Assert.False(receiver.IsReceiverActive);
            int before = count;
            input.State.keysDown.Add(66);
            Thread.Sleep(700);
            Assert.Equal(before, count);
            sender.Stop();
        }

        [Fact]
        public void MalformedDatagramsAreIgnored()
        {
            int port = StubHttp.FreePort();
            var receiver = new NetSync();
            int count = 0;
            receiver.OnRemoteState = st => Interlocked.Increment(ref count);
            receiver.Configure(true, false, "127.0.0.1", 0, port, null);
            using (var u = new System.Net.Sockets.UdpClient())
            {
                // These cover text that is not JSON, "k" that is not an array, a top-level array,
                // and "k" holding a string. None may reach OnRemoteState.
                foreach (string s in new[] { "not json", "{\"k\":5}", "[1,2]", "{\"k\":[\"x\"]}" })
                {
                    byte[] b = System.Text.Encoding.UTF8.GetBytes(s);
                    u.Send(b, b.Length, "127.0.0.1", port);
                }
                byte[] ok = System.Text.Encoding.UTF8.GetBytes("{\"k\":[32],\"ml\":true}");
                u.Send(ok, ok.Length, "127.0.0.1", port);
            }
            // The valid datagram is sent after the bad ones, so a count of 1 shows the bad ones
            // were dropped without stopping the receiver. The extra 300 ms catches late
            // duplicates.
            Assert.True(TestUtil.WaitFor(() => count == 1, 2000));
            Thread.Sleep(300);
            Assert.Equal(1, count);
            receiver.Stop();
        }
    }
}
