using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Network.Tests
{
    /// <summary>
    /// 测试用服务端：127.0.0.1 上系统分配的端口，收集事件，Dispose 时停止
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        public readonly Server m_server = new Server();
        public readonly BlockingCollection<NetServerInfo> m_infos = new BlockingCollection<NetServerInfo>();
        public readonly BlockingCollection<NetServerData> m_datas = new BlockingCollection<NetServerData>();
        public readonly int m_port;

        public TestServer(int port = 0)
        {
            // Port 0 asks for a fresh free port. A fixed port lets a test start a client before
            // any server exists.
            m_port = port == 0 ? Loopback.FreePort() : port;
            // Events raised on network threads are queued here, and the test thread takes them in
            // the order they arrived.
            m_server.EventOnNetServerInfo += m_infos.Add;
            m_server.EventOnNetServerData += m_datas.Add;
            m_server.StartServer("127.0.0.1", m_port, "SRV");
            // Returns only once the OS lists a listener on the port, so clients built right after
            // find it accepting.
            Loopback.Until(() => Loopback.IsListening(m_port));
        }

        public void Dispose() => m_server.StopServer();
    }

    /// <summary>
    /// 测试用客户端：连接 127.0.0.1，收集事件，Dispose 时停止
    /// </summary>
    internal sealed class TestClient : IDisposable
    {
        public readonly Client m_client = new Client();
        public readonly BlockingCollection<NetClientInfo> m_infos = new BlockingCollection<NetClientInfo>();
        public readonly BlockingCollection<NetClientData> m_datas = new BlockingCollection<NetClientData>();

        public TestClient(int port, bool auto_reconnect = true)
        {
            m_client.EventOnNetClientInfo += m_infos.Add;
            m_client.EventOnNetClientData += m_datas.Add;
            m_client.StartClient("127.0.0.1", port, "CLI", auto_reconnect);
        }

        public void Dispose() => m_client.StopClient();
    }

    /// <summary>
    /// 有时限的等待
    /// </summary>
    internal static class Loopback
    {
        public static int FreePort()
        {
            // Binding port 0 makes the OS pick an unused port, which is read back and released for
            // the caller to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool IsListening(int port) =>
            IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(end_point => end_point.Port == port);

        public static void Until(Func<bool> condition, int timeout_ms = 5000)
        {
            DateTime deadline = DateTime.Now.AddMilliseconds(timeout_ms);
            while (!condition())
            {
                // Fails once the condition is still false past the deadline. Checks run every 50
                // ms, so the default 5000 ms allows about 100 polls.
                Assert.True(DateTime.Now < deadline, "condition not met within " + timeout_ms + " ms");
                Thread.Sleep(50);
            }
        }

        public static T Next<T>(BlockingCollection<T> events, int timeout_ms = 5000)
        {
            // Fails the test if no item arrives within the timeout. Otherwise it returns the
            // oldest queued item.
            Assert.True(events.TryTake(out T item, timeout_ms), "no event within " + timeout_ms + " ms");
            return item;
        }

        /// <summary>
        /// Passes only if no item appears during the whole timeout. An item that does arrive is
        /// consumed by the check.
        /// </summary>
        public static void None<T>(BlockingCollection<T> events, int timeout_ms) =>
            Assert.False(events.TryTake(out T _, timeout_ms), "unexpected event");
    }
}
