/*
 * End-to-end tests over real loopback sockets. They drive Server and Client through the helpers
 * and assert on the info codes, messages and connection lookups that result. Raw TcpClient peers
 * stand in where exact bytes, a split header or a peer that never reads are needed. Other tests
 * cover reconnecting, stopping each side, logging and error paths.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using static Network.Tests.Loopback;

namespace Network.Tests
{
    public class TransferTests
    {
        [Fact]
        public void Connect_RaisesServer1064AndClient1065()
        {
            using TestServer server = new TestServer();
            using TestClient client = new TestClient(server.m_port);

            // The client's local port must equal the server's remote port, which shows both events
            // describe one connection. The client's remote port must be the listening port.
            NetClientInfo client_info = Next(client.m_infos);
            NetServerInfo server_info = Next(server.m_infos);
            Assert.Equal(1065, client_info.m_info_type);
            Assert.Equal(1064, server_info.m_info_type);
            Assert.Equal(IPEndPoint.Parse(client_info.m_end_point_l).Port, IPEndPoint.Parse(server_info.m_end_point_r).Port);
            Assert.Equal(server.m_port, IPEndPoint.Parse(client_info.m_end_point_r).Port);
        }

        [Fact]
        public void ClientSendDataAll_DeliversWholeMessagesInOrder()
        {
            using TestServer server = new TestServer();
            using TestClient client = new TestClient(server.m_port);
            Next(client.m_infos);

            string text = "你好, κόσμε ✓";
            string big = string.Concat(Enumerable.Repeat("数据", 50000)); // 300,000 bytes
            // The two sends must arrive as two whole messages in send order, with the large one
            // neither split nor merged. The large one must carry code 2.
            client.m_client.SendDataAll(text);
            client.m_client.SendDataAll(big);

            Assert.Equal(text, Next(server.m_datas).m_data);
            NetServerData big_data = Next(server.m_datas);
            Assert.Equal(big, big_data.m_data);
            Assert.Equal(2, big_data.m_code);
        }

        [Fact]
        public void ServerSendDataAll_ReachesEveryClient()
        {
            using TestServer server = new TestServer();
            using TestClient client_a = new TestClient(server.m_port);
            using TestClient client_b = new TestClient(server.m_port);
            // Draining the connect events on both sides ensures the server holds two connections
            // before it broadcasts.
            Next(client_a.m_infos);
            Next(client_b.m_infos);
            Next(server.m_infos);
            Next(server.m_infos);

            server.m_server.SendDataAll("广播");

            Assert.Equal("广播", Next(client_a.m_datas).m_data);
            Assert.Equal("广播", Next(client_b.m_datas).m_data);
        }

        [Fact]
        public void GetConnectAndSendData_ReachOnePeer()
        {
            using TestServer server = new TestServer();
            using TestClient client_a = new TestClient(server.m_port);
            using TestClient client_b = new TestClient(server.m_port);
            NetClientInfo a_info = Next(client_a.m_infos);
            Next(client_b.m_infos);
            int a_port = IPEndPoint.Parse(a_info.m_end_point_l).Port;
            // The server's two connect events can come in either order. The one whose remote port
            // matches client a's local port identifies a's connection.
            NetServerInfo to_a = new[] { Next(server.m_infos), Next(server.m_infos) }
                .Single(info => IPEndPoint.Parse(info.m_end_point_r).Port == a_port);

            server.m_server.SendData(server.m_server.GetConnect(to_a.m_end_point_r), 8, 2, "only a");
            Assert.Equal("only a", Next(client_a.m_datas).m_data);
            // Half a second of silence on client b shows the message reached one peer only.
            None(client_b.m_datas, 500);

            // The client finds its own connection by its local endpoint string, while the server
            // looks it up by the peer's remote endpoint.
            client_a.m_client.SendData(client_a.m_client.GetConnect(a_info.m_end_point_l), 8, 2, "to server");
            Assert.Equal("to server", Next(server.m_datas).m_data);

            // An endpoint with no connection yields null on both sides.
            Assert.Null(server.m_server.GetConnect("127.0.0.1:1"));
            Assert.Null(client_a.m_client.GetConnect("127.0.0.1:1"));
        }

        [Fact]
        public void ClientWithoutInfoHandler_StillReceives()
        {
            using TestServer server = new TestServer();
            // A bare Client is used because TestClient always subscribes an info handler. The
            // server's connect event is then the only sign that the link is up.
            Client client = new Client();
            BlockingCollection<NetClientData> datas = new BlockingCollection<NetClientData>();
            client.EventOnNetClientData += datas.Add;
            client.StartClient("127.0.0.1", server.m_port, "CLI");
            try
            {
                Next(server.m_infos);
                server.m_server.SendDataAll("no info handler");
                Assert.Equal("no info handler", Next(datas).m_data);
            }
            finally
            {
                client.StopClient();
            }
        }

        [Fact]
        public void ServerSendDataAll_PeerNotReading_TimesOutAndDrops()
        {
            using TestServer server = new TestServer();
            using TcpClient raw = new TcpClient { ReceiveBufferSize = 8192 };
            // The raw socket has an 8 KB receive buffer and never reads, so a 1,000,000-character
            // broadcast cannot drain into it.
            raw.Connect(IPAddress.Loopback, server.m_port);
            Next(server.m_infos);

            // Sending on its own thread lets Join bound the call. SendDataAll must return within
            // 15 s, and the server must then report 1068.
            Thread send = new Thread(() => server.m_server.SendDataAll(new string('x', 1000000)));
            send.Start();

            Assert.True(send.Join(15000), "SendDataAll blocked");
            Assert.Equal(1068, Next(server.m_infos).m_info_type);
        }
    }

    public class HeartbeatTests
    {
        [Fact]
        public void Server_SendsEmptyHeartbeatFrame_ClientRaisesNoDataForIt()
        {
            using TestServer server = new TestServer();
            using TestClient client = new TestClient(server.m_port);
            using TcpClient raw = new TcpClient { ReceiveTimeout = 12000 };
            // With a 12 s receive timeout, the read throws if the server sends no 8-byte frame
            // unprompted by then.
            raw.Connect(IPAddress.Loopback, server.m_port);
            Next(client.m_infos);

            byte[] head = new byte[8];
            raw.GetStream().ReadExactly(head);
            // The raw peer must receive exactly this frame. The managed client's first data event
            // must be the real message, so that frame raises no data on the client.
            Assert.Equal("000\0\0\0\0\0", Encoding.ASCII.GetString(head));

            server.m_server.SendDataAll("after heartbeat");
            Assert.Equal("after heartbeat", Next(client.m_datas).m_data);
        }

        [Fact]
        public void ZeroSizeFrameAndSplitHeader_GiveOneWholeMessage()
        {
            using TestServer server = new TestServer();
            using TcpClient raw = new TcpClient();
            raw.Connect(IPAddress.Loopback, server.m_port);
            Next(server.m_infos);

            NetworkStream stream = raw.GetStream();
            // The first write carries an empty 8-byte frame plus the first two bytes of the next
            // header.
            stream.Write(Encoding.ASCII.GetBytes("000\0\0\0\0\082"));
            Thread.Sleep(100); // 让服务端先读到不完整的 HEAD
            // This write completes the header and adds the five-byte body. The server must yield
            // one message and nothing for the empty frame.
            stream.Write(Encoding.ASCII.GetBytes("5\0\0\0\0\0hello"));

            Assert.Equal("hello", Next(server.m_datas).m_data);
            None(server.m_datas, 300);
        }
    }

    public class ReconnectTests
    {
        [Fact]
        public void ServerStopConnect_ClientReconnects()
        {
            using TestServer server = new TestServer();
            using TestClient client = new TestClient(server.m_port);
            Next(client.m_infos);
            NetServerInfo server_info = Next(server.m_infos);

            // The connection is dropped from the server side, so the server reports 1068 and the
            // client 1069. The client then reconnects by itself, with 8 s allowed for its 1065,
            // and the server sees a new 1064.
            server.m_server.StopConnect(server.m_server.GetConnect(server_info.m_end_point_r));

            Assert.Equal(1068, Next(server.m_infos).m_info_type);
            Assert.Equal(1069, Next(client.m_infos).m_info_type);
            Assert.Equal(1065, Next(client.m_infos, 8000).m_info_type);
            Assert.Equal(1064, Next(server.m_infos).m_info_type);
            client.m_client.SendDataAll("again");
            Assert.Equal("again", Next(server.m_datas).m_data);
            // A single copy of the message shows that reconnecting left exactly one working
            // connection.
            None(server.m_datas, 300);
        }

        [Fact]
        public void ServerStopConnect_WithoutAutoReconnect_ClientStaysDown()
        {
            using TestServer server = new TestServer();
            using TestClient client = new TestClient(server.m_port, auto_reconnect: false);
            Next(client.m_infos);
            NetServerInfo server_info = Next(server.m_infos);

            server.m_server.StopConnect(server.m_server.GetConnect(server_info.m_end_point_r));

            Assert.Equal(1069, Next(client.m_infos).m_info_type);
            // With auto_reconnect false, 7 s without further client info shows that no new
            // connection was attempted.
            None(client.m_infos, 7000);
        }
    }

    public class StopTests
    {
        [Fact]
        public void StopServer_PortRefusesConnections()
        {
            // The server is disposed by hand so the port can be checked afterwards. Until waits
            // for the OS to drop the listener before a refused connect is expected.
            TestServer server = new TestServer();
            server.Dispose();

            Until(() => !IsListening(server.m_port));
            using TcpClient raw = new TcpClient();
            Assert.Throws<SocketException>(() => raw.Connect(IPAddress.Loopback, server.m_port));
        }

        [Fact]
        public void StopClient_RaisesServer1068AndNoReconnect()
        {
            using TestServer server = new TestServer();
            TestClient client = new TestClient(server.m_port);
            Next(client.m_infos);
            NetServerInfo server_info = Next(server.m_infos);

            // Stopping the client must make the server report 1068 and forget the connection, so
            // GetConnect returns null. No further info may follow for 7 s.
            client.Dispose();

            Assert.Equal(1068, Next(server.m_infos).m_info_type);
            Assert.Null(server.m_server.GetConnect(server_info.m_end_point_r));
            None(server.m_infos, 7000);
        }

        [Fact]
        public void ClientStopConnect_NoReconnect()
        {
            using TestServer server = new TestServer();
            using TestClient client = new TestClient(server.m_port);
            NetClientInfo client_info = Next(client.m_infos);

            // Closing its own connection raises 1069 on the client, and no reconnect follows even
            // though TestClient enables auto_reconnect.
            client.m_client.StopConnect(client.m_client.GetConnect(client_info.m_end_point_l));

            Assert.Equal(1069, Next(client.m_infos).m_info_type);
            None(client.m_infos, 7000);
        }
    }

    public class ErrorPathTests
    {
        [Fact]
        public void SysLog_Target5_WritesFileAndConsole_Target1_ConsoleOnly()
        {
            // A fresh category per run names a new file, so Single sees only this run's line.
            string cate = "TEST_" + Guid.NewGuid().ToString("N");
            StringWriter console = new StringWriter();
            TextWriter console_out = Console.Out;
            // Console output is captured, and it is restored in finally so later tests write to
            // the real console again.
            Console.SetOut(console);
            try
            {
                // Target 5 writes this line to the file and the console. Target 1 writes to the
                // console only, leaving the file with exactly one line.
                SysLog.SysLog.Instance.LogMulti(SysLog.LogLevel.WARN, cate, "写入文件", 5, "S");
                SysLog.SysLog.Instance.LogMulti(SysLog.LogLevel.INFO, cate, "console only", 1, "S");
            }
            finally
            {
                Console.SetOut(console_out);
            }

            string line = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "log", cate + ".log")).Single();
            Assert.Contains("[WARN] [S] [" + cate + "] 写入文件", line);
            Assert.Contains(line, console.ToString());
            Assert.Contains("console only", console.ToString());
        }

        [Fact]
        public void StartServer_BadAddress_LogsErrorAndAcceptsNothing()
        {
            Server server = new Server();
            int port = FreePort();
            // Putting the port into the unresolvable address makes it unique, so an error line
            // left by another run cannot match.
            string address = "no-such-address-" + port;
            server.StartServer(address, port, "SRV");
            try
            {
                string log_path = Path.Combine(AppContext.BaseDirectory, "log", "NET_SERVER.log");
                Until(() => File.Exists(log_path) && File.ReadAllLines(log_path).Any(line => line.Contains("[ERROR]") && line.Contains(address)));
                Assert.False(IsListening(port));
            }
            finally
            {
                server.StopServer();
            }
        }

        [Fact]
        public void StartClient_NoListener_RaisesNoInfo_ThenConnectsOnceListening()
        {
            // The client starts with nothing listening and must raise no info for 1 s. Once a
            // server binds the same port, the client must connect within 8 s.
            int port = FreePort();
            using TestClient client = new TestClient(port);
            None(client.m_infos, 1000);

            using TestServer server = new TestServer(port);
            Assert.Equal(1065, Next(client.m_infos, 8000).m_info_type);
        }

        [Fact]
        public void ClientSendData_NullConnection_Returns()
        {
            // The test passes if SendData with a null connection returns without throwing.
            new Client().SendData(null, 8, 2, "data");
        }
    }
}
