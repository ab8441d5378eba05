/*
 * Holds the per-socket state that Client and Server share. This covers the TcpClient and its
 * stream, the read-side header and body buffers reused from one message to the next, the body
 * being written with its offset, and the last parsed header. A client connection also keeps the
 * target and buffer settings needed to rebuild its socket. InitReadWriteObject must run once the
 * socket is connected and before any read or write.
 */
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace Network
{
    public class Connection
    {
        public bool m_available;
        public string m_node_type; // 客户端/服务端节点类型
        public TcpClient m_tcp_client;
        public NetworkStream m_net_stream;
        /// <summary>
        /// Manual-reset and initially unsignaled. SendData resets it and waits on it; a completed
        /// write, a failed write or a stop sets it.
        /// </summary>
        public EventWaitHandle m_can_send_data = new EventWaitHandle(false, EventResetMode.ManualReset);

        public EndPoint m_local_end_point;
        public EndPoint m_remote_end_point;

        public int m_read_head_offset;
        public int m_read_body_length;
        public int m_buff_body_length;
        public List<byte> m_list_buff_body;
        public byte[] m_read_head_bytes;
        public byte[] m_read_body_bytes;

        public int m_write_body_offset;
        public int m_write_body_length;
        public byte[] m_write_body_bytes;

        public int m_type; // type == 0 心跳数据；type == 1 二进制数据；type == 2 文本数据
        public int m_code; // code == 0 心跳数据；code == 1 配置更新；code == 2 正常数据
        public int m_size; // 数据长度

        // 客户端初始化时使用到的数据
        public string m_address;
        public int m_port;
        /// <summary>
        /// True while a retry started by the client's reconnect thread is pending or has failed.
        /// ConnectCallback uses it to avoid adding the connection to the list twice.
        /// </summary>
        public bool m_is_reconnect;
        public bool m_auto_reconnect;
        public int m_send_buff_size;
        public int m_recv_buff_size;

        private Connection() { }

        public Connection(TcpClient tcp_client, string node_type)
        {
            this.m_tcp_client = tcp_client;
            this.m_node_type = node_type;
        }

        /// <summary>
        /// 客户端发起连接时初始化参数
        /// </summary>
        public void InitForAutoReconnect(string address, int port, bool auto_reconnect, int send_buff_size, int recv_buff_size)
        {
            this.m_address = address;
            this.m_port = port;
            this.m_is_reconnect = false;
            this.m_auto_reconnect = auto_reconnect;
            this.m_send_buff_size = send_buff_size;
            this.m_recv_buff_size = recv_buff_size;
        }

        /// <summary>
        /// 客户端/服务端收到连接请求后初始化相关对象
        /// </summary>
        public void InitReadWriteObject()
        {
            m_available = true;
            m_net_stream = m_tcp_client.GetStream();
            m_local_end_point = m_tcp_client.Client.LocalEndPoint;
            m_remote_end_point = m_tcp_client.Client.RemoteEndPoint;

            m_read_head_offset = 0;
            m_read_body_length = 0;
            m_buff_body_length = 0;
            m_list_buff_body = new List<byte>();
            m_read_head_bytes = new byte[8];
            // Sized from ReceiveBufferSize, which must already be set. Body reads never request
            // more than this length.
            m_read_body_bytes = new byte[m_tcp_client.ReceiveBufferSize];

            m_write_body_offset = 0;
            m_write_body_length = 0;
            m_write_body_bytes = null;

            m_type = 0;
            m_code = 0;
            m_size = 0;
        }

        /// <summary>
        /// Changes only the flag: clearing it stops further client retries but leaves the socket
        /// open.
        /// </summary>
        public void SetAutoReconnect(bool auto_reconnect)
        {
            this.m_auto_reconnect = auto_reconnect;
        }
    }
}
