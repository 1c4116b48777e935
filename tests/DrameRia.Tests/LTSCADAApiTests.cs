/*
 * Runs LTSCADAApi against the in-process ScadaServer to check connecting, logging in, single and
 * queued tag writes and reads, model change, MQTT publish, lower-computer status, reset and
 * shutdown. xUnit builds a new instance for each test, so every test gets its own server on an
 * OS-chosen loopback port with an empty tag store, and Dispose tears both down afterwards.
 * Failures are checked through the returned bool and the fixed prefixes of the errMsg text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SuperSocketServer;
using Xunit;

namespace DrameRia.Tests
{
    /// <summary>
    /// Each test runs LTSCADAApi against its own stand-in server; lower computer 2 is online.
    /// </summary>
    public class LTSCADAApiTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free loopback port, which the tests read back through
        /// server.Port.
        /// </summary>
        private readonly ScadaServer server = new ScadaServer(0, "admin", "PASSWORD_PLACEHOLDER", new[] { "2" });
        private readonly LTSCADAApi api = new LTSCADAApi();
        private string errMsg;

        public LTSCADAApiTests() => server.Start();

        public void Dispose()
        {
            api.Dispose();
            server.Stop();
        }

        private void LogIn() => Assert.True(api.Connect2("127.0.0.1", server.Port, 0, out errMsg), errMsg);

        /// <summary>
        /// Binds port 0, reads the port the OS assigned and releases it at once, giving a port with
        /// nothing listening, used both as a refused target and as a local port to bind.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void Connect2_LogsInOverTheSocketHandedIn_AndAWrongPasswordIsRefused_AndARetryClosesItsSocket()
        {
            // The socket handed in is not yet connected; the test expects Connect2 to connect and
            // use it.
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Assert.True(api.Connect2("127.0.0.1", server.Port, 0, out errMsg, socket), errMsg);
            Assert.True(socket.Connected);
            Assert.True(api.IsConnected(out errMsg), errMsg);

            // The password here differs from the one the shared server accepts, so every login
            // against this server is refused.
            var other = new ScadaServer(0, "admin", "another", new string[0]);
            other.Start();
            var first = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            using (var refused = new LTSCADAApi())
            {
                // The refused login leaves first with the client; the ObjectDisposedException on
                // first.Available below shows the retry closed it.
                Assert.False(refused.Connect2("127.0.0.1", other.Port, 0, out errMsg, first));
                Assert.False(refused.Connect2("127.0.0.1", other.Port, 0, out errMsg));
            }
            other.Stop();
            Assert.Throws<ObjectDisposedException>(() => first.Available);
            // errMsg comes from the retry: the connection-failure prefix is followed directly by
            // the prefix that refused requests give in the other tests.
            Assert.StartsWith("连接SCADA服务失败:请求失败:", errMsg);
        }

        [Fact]
        public void Connect2_WithNothingListening_Fails()
        {
            Assert.False(api.Connect2("127.0.0.1", FreePort(), 0, out errMsg));
            Assert.StartsWith("连接SCADA服务失败:", errMsg);
        }

        [Fact]
        public void ConnectAndConnectManager_ReachTheServerWithoutLogin_AndCloseTheSocketTheyReplace()
        {
            Assert.True(api.Connect("127.0.0.1", server.Port, "127.0.0.1", 0));
            Assert.True(api.IsConnected(out errMsg), errMsg);
            using (var manager = new LTSCADAApi())
            {
                Assert.True(manager.ConnectManager("127.0.0.1", server.Port, 0, out errMsg), errMsg);
                Assert.True(manager.IsConnected(out errMsg), errMsg);
            }
            Assert.False(api.Connect("127.0.0.1", FreePort(), "127.0.0.1", 0));

            // A bare listener that never reads or replies, so each socket the client opens can be
            // counted from the server side.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Four connections arrive in order (probe, connection, probe, connection); the loop
            // accepts only the first three, the ones expected to be closed.
            Assert.True(api.ConnectManager("127.0.0.1", port, 0, out errMsg), errMsg);
            Assert.True(api.ConnectManager("127.0.0.1", port, 0, out errMsg), errMsg);
            // The first probe, the first connection, which the second call replaced, and the second probe are closed.
            for (int i = 0; i < 3; i++)
                using (var accepted = listener.AcceptSocket())
                {
                    // Receive returning 0 means the client closed its end; the 5 s timeout turns a
                    // socket left open into a SocketException instead of a hang.
                    accepted.ReceiveTimeout = 5000;
                    Assert.Equal(0, accepted.Receive(new byte[1]));
                }
            listener.Stop();
        }

        [Fact]
        public void Connect_BindsTheLocalPort_AndASilentServerTimesOut()
        {
            // The connection is accepted through the backlog but never answered, so the request
            // can only end by timing out.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            int localPort = FreePort();
            Assert.True(api.Connect("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port, "127.0.0.1", localPort));
            using (var accepted = silent.AcceptTcpClient())
                Assert.Equal(localPort, ((IPEndPoint)accepted.Client.RemoteEndPoint).Port);

            // The check below expects the timeout in milliseconds: with 200, failing must take
            // between 200 and 5000 ms of Environment.TickCount.
            api.TimeRecOut = 200;
            int start = Environment.TickCount; // the clock the SDK times the reply with
            Assert.False(api.IsConnected(out errMsg));
            Assert.Equal("接收数据超时！", errMsg);
            Assert.InRange(Environment.TickCount - start, 200, 5000);
            silent.Stop();
        }

        [Fact]
        public void WrittenTagReadsBack_AndATagNeverWrittenIsRefused()
        {
            LogIn();
            Assert.True(api.DoFctWriteSingle("T01.Power", "1500", out errMsg), errMsg);
            Assert.True(api.DoFctReadSingle("T01.Power", out var value, out errMsg), errMsg);
            Assert.Equal("1500", value);
            Assert.False(api.DoFctReadSingle("T01.Never", out value, out errMsg));
            Assert.StartsWith("请求失败:", errMsg);
        }

        [Fact]
        public void QueuedWritesAreSentOnce_AndReadBackById()
        {
            LogIn();
            // Queuing id 1 a second time is refused and keeps the first value, so id 1 reads back
            // "a", not "b".
            Assert.True(api.DoAddParWriteMultiple(1, "a"));
            Assert.False(api.DoAddParWriteMultiple(1, "b"));
            Assert.True(api.DoAddParWriteMultiple(2, "b"));
            Assert.True(api.DoFctWriteMultiple(out errMsg), errMsg);
            // Each row is id then value; id 3 was never written and is left out, so two rows come
            // back, not three.
            Assert.Equal(new[,] { { "1", "a" }, { "2", "b" } }, api.DoFctReadMultiple(new[] { 1, 2, 3 }));

            // Adding id 1 succeeds again because the send above emptied the queue.
            Assert.True(api.DoAddParWriteMultiple(1, "c"));
            // Dropping the queued "c" means the next send writes nothing and id 1 still reads "a".
            api.InitParWriteMultiple();
            Assert.True(api.DoFctWriteMultiple(out errMsg), errMsg);
            Assert.True(api.ToFctWriteMultiple(new Dictionary<int, string> { { 3, "z" } }, out errMsg), errMsg);
            Assert.Equal(new[,] { { "1", "a" }, { "3", "z" } }, api.DoFctReadMultiple(new[] { 1, 3 }));
        }

        [Fact]
        public void ChangeModelAndMqttPublish_AreTaken_AndAnEmptyTopicIsRefused()
        {
            LogIn();
            Assert.True(api.DoDoChangeModel("Line1", "WT2500", out errMsg), errMsg);
            Assert.True(api.DoMqttPublish("scada/alarm", "1", out errMsg), errMsg);
            Assert.False(api.DoMqttPublish("", "1", out errMsg));
            Assert.StartsWith("请求失败:", errMsg);
        }

        [Fact]
        public void LowerComputerStatus_GivesEachIdItsStatus()
        {
            LogIn();
            // Id 1 is not in the server's online set and gets 0; id 2 is and gets 1.
            Assert.Equal(new short[,] { { 1, 0 }, { 2, 1 } }, api.GetLowerComputerStatus(new short[] { 1, 2 }, out errMsg));
        }

        [Fact]
        public void ResetDataServer_DropsWrittenTags()
        {
            LogIn();
            Assert.True(api.DoFctWriteSingle("T01.Power", "1500", out errMsg), errMsg);
            Assert.True(api.DoReSETDataServer(out errMsg), errMsg);
            Assert.False(api.DoFctReadSingle("T01.Power", out _, out errMsg));
        }

        [Fact]
        public void AfterDisConnectOrDispose_CallsReturnFalse_AndAFailedSendStillEmptiesTheQueue()
        {
            LogIn();
            api.DisConnect();
            Assert.False(api.IsConnected(out errMsg));
            Assert.True(api.DoAddParWriteMultiple(1, "a"));
            Assert.False(api.DoFctWriteMultiple(out errMsg));
            // Id 1 can be queued again, which the duplicate check would refuse had the failed send
            // not emptied the queue.
            Assert.True(api.DoAddParWriteMultiple(1, "a"));

            var disposed = new LTSCADAApi();
            Assert.True(disposed.Connect2("127.0.0.1", server.Port, 0, out errMsg), errMsg);
            disposed.Dispose();
            Assert.False(disposed.DoFctWriteSingle("T01.Power", "1500", out errMsg));
        }

        [Fact]
        public void GetLocalIP_IsAnAddressOfThisHost()
        {
            // The returned text must parse as an IP address and be one of those DNS gives for this
            // host name.
            Assert.Contains(IPAddress.Parse(api.getLocalIP()), Dns.GetHostEntry(Dns.GetHostName()).AddressList);
        }

        [Fact]
        public void LongMultiByteValues_ReadBackWhole()
        {
            LogIn();
            // A fixed seed makes the lengths and characters the same on every run.
            var random = new Random(1);
            for (int i = 0; i < 5; i++)
            {
                var text = new string(Enumerable.Range(0, random.Next(20000, 100000)).Select(_ => (char)random.Next(0x4E00, 0x9FA5)).ToArray());
                Assert.True(api.DoFctWriteSingle("T01.Note", text, out errMsg), errMsg);
                Assert.True(api.DoFctReadSingle("T01.Note", out var value, out errMsg), errMsg);
                Assert.True(text == value, "value " + i + " came back changed");
            }
        }
    }
}
