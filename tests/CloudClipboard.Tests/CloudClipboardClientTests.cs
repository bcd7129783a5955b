/*
 * Tests CloudClipboardClient against a loopback TcpListener that plays the server. The listener
 * sends and reads raw frames: bytes AA 55, a 4-byte length in machine byte order, then the data.
 * xUnit builds a new instance for each test, so every test gets its own listener, port and
 * unconnected client, and Dispose closes both. Client events fire on other threads, so results are
 * collected through BlockingCollection, Interlocked and Volatile, and every wait has a timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CloudClipboard.Tests
{
    // 对端是本机 TcpListener，事件来自其它线程，一律带超时等待
    public class CloudClipboardClientTests : IDisposable
    {
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Port 0 lets the OS pick a free port; the constructor reads the real one back from
        /// LocalEndpoint.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly int port;
        readonly CloudClipboardClient client;

        public CloudClipboardClientTests()
        {
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            client = new CloudClipboardClient("127.0.0.1", port);
        }

        public void Dispose()
        {
            client.Close();
            listener.Stop();
        }

        // 接受一个连接，读超时 5 秒
        NetworkStream Accept()
        {
            // A connection the client already made waits in the listener backlog, so Accept may be
            // called after connecting or sending. The read timeout makes a stalled read throw
            // instead of hanging the test.
            NetworkStream peer = listener.AcceptTcpClient().GetStream();
            peer.ReadTimeout = 5000;
            return peer;
        }

        // 包头 AA 55，4 字节长度，数据
        static byte[] Pack(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            // Pack("abc") gives AA 55 03 00 00 00 61 62 63, 9 bytes, on a little-endian machine.
            return new byte[] { 0xAA, 0x55 }.Concat(BitConverter.GetBytes((uint)data.Length)).Concat(data).ToArray();
        }

        [Fact]
        public void ConnectRaisesOnConnect_NothingListeningClosesWithoutThrow()
        {
            int connects = 0;
            client.OnConnect += (s, e) => connects++;
            client.ConnectToServer();
            // OnConnect has already fired when ConnectToServer returns.
            Assert.Equal(1, connects);
            Assert.True(client.IsConnected);

            // 没有服务端在听
            listener.Stop();
            // The listener is stopped, so this connect is refused; the failure shows up as OnClose
            // and IsConnected false, not an exception.
            var offline = new CloudClipboardClient("127.0.0.1", port);
            bool closed = false;
            offline.OnClose += (s, e) => closed = true;
            offline.ConnectToServer();
            Assert.False(offline.IsConnected);
            Assert.True(closed);
            Assert.Equal(0, offline.SendData(new byte[] { 1 }));
        }

        [Fact]
        public void SendConnectsAndWritesOnePacket_NullOrEmptyWritesNothing()
        {
            int sends = 0;
            client.OnSend += (s, e) => sends++;

            // Null and empty data return 0 and raise no OnSend, even before any connection exists.
            Assert.Equal(0, client.SendData(null));
            Assert.Equal(0, client.SendData(new byte[0]));
            Assert.Equal(0, sends);

            // SendData connects by itself and returns 6 header bytes plus 3 data bytes.
            Assert.Equal(9, client.SendData(Encoding.UTF8.GetBytes("abc")));
            Assert.Equal(1, sends);
            byte[] wire = new byte[9];
            NetworkStream peer = Accept();
            peer.ReadExactly(wire);
            Assert.Equal(new byte[] { 0xAA, 0x55, 3, 0, 0, 0, 0x61, 0x62, 0x63 }, wire);

            // 对端不读，发到发送缓存满、SendData 在等可写；这时对端挂断，SendData 返回而不抛异常
            var sending = Task.Factory.StartNew(() => { while (client.SendData(new byte[1024]) > 0) { } }, TaskCreationOptions.LongRunning);
            int last;
            // Polls every 200 ms until the send count stops growing, taken to mean SendData is
            // blocked on a full buffer.
            do
            {
                last = Volatile.Read(ref sends);
                Thread.Sleep(200);
            }
            while (Volatile.Read(ref sends) != last);
            // Shutting down the peer's send side must unblock SendData, which returns 0 instead of
            // throwing.
            peer.Socket.Shutdown(SocketShutdown.Send);
            Assert.True(sending.Wait(Wait));
            Assert.False(client.IsConnected);
        }

        [Fact]
        public void ReceiveRaisesEachWholePacketInOrder()
        {
            int reads = 0;
            var got = new BlockingCollection<string>();
            client.OnRecving += (s, e) => Interlocked.Increment(ref reads);
            client.OnRecvComplete += (s, e) => got.Add(Encoding.UTF8.GetString(e.Data));
            client.ConnectToServer();
            NetworkStream peer = Accept();

            // 一个杂字节，两个包，一次写出
            peer.Write(new byte[] { 7 }.Concat(Pack("one")).Concat(Pack("two")).ToArray());
            Assert.True(got.TryTake(out string first, Wait));
            Assert.True(got.TryTake(out string second, Wait));
            Assert.Equal(new[] { "one", "two" }, new[] { first, second });

            // 一个包分两次写出
            byte[] three = Pack("three");
            int before = Volatile.Read(ref reads);
            peer.Write(three, 0, 4);
            // OnRecving counts reads, so a new read proves the client took the first 4 bytes alone
            // and must join the rest from a later read.
            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref reads) > before, Wait));
            peer.Write(three, 4, three.Length - 4);
            Assert.True(got.TryTake(out string third, Wait));
            Assert.Equal("three", third);

            // 旧的接收循环还卡在事件里时重新连接：放开后它不再读或关新连接，新连接挂断只关一次
            var gate = new ManualResetEventSlim();
            // Handlers run in subscription order, so "four" is collected first, and then this
            // handler holds the old receive loop.
            client.OnRecvComplete += (s, e) => gate.Wait(Wait);
            peer.Write(Pack("four"));
            Assert.True(got.TryTake(out string fourth, Wait));
            client.ConnectToServer();
            NetworkStream peer2 = Accept();
            peer2.Write(Pack("five"));
            // "five" arrives while the old loop is still held, so the new connection is being read
            // by a loop of its own.
            Assert.True(got.TryTake(out string fifth, Wait));
            Assert.Equal("five", fifth);
            int closes = 0;
            // Subscribed only now, so this counter excludes any close caused by the reconnect.
            client.OnClose += (s, e) => Interlocked.Increment(ref closes);
            // Releases the old loop before the hang-up; if it still owned the socket, a second
            // close would follow.
            gate.Set();
            peer2.Socket.Close();
            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref closes) > 0, Wait));
            // Must stay false for 500 ms: exactly one OnClose for the hang-up.
            Assert.False(SpinWait.SpinUntil(() => Volatile.Read(ref closes) > 1, 500));
        }

        [Fact]
        public void HangUpClosesAndNextSendReconnects()
        {
            int closes = 0;
            var got = new BlockingCollection<string>();
            client.OnClose += (s, e) => Interlocked.Increment(ref closes);
            client.OnRecvComplete += (s, e) => got.Add(Encoding.UTF8.GetString(e.Data));
            client.ConnectToServer();

            // 挂断前只发了半个包
            NetworkStream peer = Accept();
            // 8 of the 10 bytes: header, length and only "lo" of the data.
            peer.Write(Pack("lost"), 0, 8);
            peer.Socket.Close();
            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref closes) > 0, Wait));
            Assert.False(client.IsConnected);

            Assert.Equal(9, client.SendData(Encoding.UTF8.GetBytes("new")));
            byte[] wire = new byte[9];
            NetworkStream peer2 = Accept();
            peer2.ReadExactly(wire);
            Assert.Equal(Pack("new"), wire);

            // 新连接的包不接在上个连接剩下的半个包后面
            peer2.Write(Pack("next"));
            Assert.True(got.TryTake(out string next, Wait));
            Assert.Equal("next", next);
        }
    }
}
