/*
 * Runs a TCP client that opens one or more connections, reads framed messages from each, and
 * raises events for connection changes and received text. StartClient builds a Connection and
 * begins an asynchronous connect. ConnectCallback records it in m_connect_list and starts a read
 * loop that alternates between ReadHeadCallback, which collects an 8-byte header, and
 * ReadBodyCallback, which collects the body and raises EventOnNetClientData. SendData writes the
 * header and hands the body to WriteHeadCallback while the caller waits on the connection's
 * handle. One background thread, ThreadAutoReconnect, periodically rebuilds every connection that
 * is down and still marked for auto reconnect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using SysLog;

namespace Network
{
    /// <summary>
    /// Payload of EventOnNetClientInfo. Client raises only 1065, after each successful connect or
    /// reconnect, and 1069, on each drop it detects. The end points are the text forms of the
    /// socket's local and remote addresses.
    /// </summary>
    public class NetClientInfo
    {
        public int m_info_type; // 连接信息类型（1065：发起连接，1066：连接完成，1067：断开完成，1068：侦收断开，1069：侦收中断）
        public string m_node_type; // 客户端/服务端节点类型
        public string m_end_point_l;
        public string m_end_point_r;

        /// <summary>
        /// Private so that every instance is built through the four-argument constructor.
        /// </summary>
        private NetClientInfo() { }

        public NetClientInfo(int info_type, string node_type, string end_point_l, string end_point_r)
        {
            m_info_type = info_type;
            m_node_type = node_type;
            m_end_point_l = end_point_l;
            m_end_point_r = end_point_r;
        }
    }

    /// <summary>
    /// Payload of EventOnNetClientData: the code from the message header and the body decoded as
    /// UTF-8. The header's type field is parsed but not passed on.
    /// </summary>
    public class NetClientData
    {
        public string m_node_type; // 客户端/服务端节点类型
        public int m_code;
        public string m_data;

        private NetClientData() { }

        public NetClientData(string node_type, int code, string data)
        {
            m_node_type = node_type;
            m_code = code;
            m_data = data;
        }
    }

    public class Client : IF_Client
    {
        #region  *** Log ***
        /// <summary>
        /// Marked ThreadStatic because socket callbacks format and log on several threads at once.
        /// A shared static could be overwritten between string.Format and LogMulti.
        /// </summary>
        [ThreadStatic] private static string m_log_text; // 每个线程各自的日志文本
        private readonly string m_log_cate = "NET_CLIENT"; // 日志分类
        private readonly string m_log_flag = "S"; // T 事件 R 请求 ... Single
        private readonly byte m_log_target = 5; // Console | File
        private SysLog.SysLog m_logger = SysLog.SysLog.Instance;
        #endregion

        /// <summary>
        /// Every Connection this client has started, guarded by locking the list itself. Entries
        /// are added by ConnectCallback and removed only by StopClient, so dropped connections stay
        /// here for the reconnect thread.
        /// </summary>
        private ArrayList m_connect_list = new ArrayList();
        private bool m_auto_reconnect_running = false; // 自动重连线程是否正在运行
        /// <summary>
        /// The one thread allowed to keep looping; an older reconnect thread that sees a different
        /// value here exits.
        /// </summary>
        private System.Threading.Thread m_thread_auto_reconnect; // 当前的自动重连线程

        /// <summary>
        /// 连接信息事件处理
        /// </summary>
        public event OnNetClientInfo EventOnNetClientInfo;
        /// <summary>
        /// 侦听数据事件处理
        /// </summary>
        public event OnNetClientData EventOnNetClientData;

        /// <summary>
        /// 启动客户端。
        /// <para>risk：本次连接风险控速为 1/5秒</para>
        /// </summary>
        /// <param name="address">服务端 IP 地址</param>
        /// <param name="port">服务端监听端口</param>
        /// <param name="node_type">客户端节点名称</param>
        /// <param name="auto_reconnect">自动重连</param>
        /// <param name="send_buff_size">发送缓冲区大小</param>
        /// <param name="recv_buff_size">接收缓冲区大小</param>
        /// <returns></returns>
        public bool StartClient(string address, int port, string node_type, bool auto_reconnect = true, int send_buff_size = 8192, int recv_buff_size = 8192)
        {
            try
            {
                // Only the first call, or the first call after the thread has ended, starts a
                // reconnect thread. Later calls share it.
                if (!m_auto_reconnect_running)
                {
                    m_auto_reconnect_running = true;
                    m_thread_auto_reconnect = new System.Threading.Thread(new System.Threading.ThreadStart(ThreadAutoReconnect));
                    m_thread_auto_reconnect.Start();
                }

                // Buffer sizes are set before connecting because InitReadWriteObject later
                // allocates the receive array from ReceiveBufferSize.
                TcpClient tcp_client = new TcpClient { SendBufferSize = send_buff_size, ReceiveBufferSize = recv_buff_size };
                Connection connection = new Connection(tcp_client, node_type);
                // Saves the target and buffer sizes so the reconnect thread can build a fresh
                // TcpClient with the same settings. It also clears m_is_reconnect, so a successful
                // first connect is added to the list.
                connection.InitForAutoReconnect(address, port, auto_reconnect, send_buff_size, recv_buff_size);
                AsyncCallback aCallback = new AsyncCallback(ConnectCallback);
                // The connection is added to m_connect_list by ConnectCallback. If the first connect
                // fails, it is added only with auto_reconnect on, and then retried like a dropped one.
                tcp_client.BeginConnect(address, port, aCallback, connection);
            }
            catch (Exception e)
            {
                // Only synchronous failures, such as an out-of-range port, arrive here. A refused
                // or unreachable server is reported later in ConnectCallback, and this method has
                // already returned true.
                m_log_text = string.Format("客户端 创建连接 {0}:{1} 发生异常！{2}", address, port, e.Message);
                m_logger.LogMulti(LogLevel.ERR, m_log_cate, m_log_text, m_log_target, m_log_flag);
                return false;
            }
            return true;
        }

        private void ThreadAutoReconnect()
        {
            m_logger.LogMulti(LogLevel.INFO, m_log_cate, "客户端 自动重连线程 启动。", m_log_target, m_log_flag);
            // The identity check lets a thread started by a later StartClient replace this one.
            // After StopClient and StartClient in quick succession, the old thread wakes, finds it
            // is no longer m_thread_auto_reconnect, and leaves.
            while (m_auto_reconnect_running && m_thread_auto_reconnect == System.Threading.Thread.CurrentThread)
            {
                try
                {
                    // 降低自动重连频率。每 5 × 1000ms 执行一次重连
                    for (int loop = 0; loop < 5; loop++)
                    {
                        // Sleeping in 1 s steps rather than one 5 s sleep lets StopClient end the
                        // thread within about a second.
                        System.Threading.Thread.Sleep(1000);

                        if (!m_auto_reconnect_running)
                            break;
                    }

                    // Holding the list lock keeps ConnectCallback from adding entries during
                    // enumeration. BeginConnect only starts each connect, so the lock is not held
                    // for the connect itself.
                    lock (m_connect_list)
                    {
                        foreach (object obj in m_connect_list)
                        {
                            Connection con = obj as Connection;
                            // A TcpClient cannot be reused after Close, so each retry closes the old
                            // one, which also ends a connect still pending on it, and creates a
                            // new one with the saved buffer sizes. m_is_reconnect stops
                            // ConnectCallback from adding the connection to the list a second
                            // time.
                            if (con.m_available == false && con.m_auto_reconnect == true)
                            {
                                con.m_tcp_client.Close();
                                con.m_tcp_client = new TcpClient { SendBufferSize = con.m_send_buff_size, ReceiveBufferSize = con.m_recv_buff_size };
                                con.m_is_reconnect = true;
                                AsyncCallback aCallback = new AsyncCallback(ConnectCallback);
                                con.m_tcp_client.BeginConnect(con.m_address, con.m_port, aCallback, con);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    m_log_text = string.Format("客户端 自动重连 发生异常！{0}", e.Message);
                    m_logger.LogMulti(LogLevel.ERR, m_log_cate, m_log_text, m_log_target, m_log_flag);
                    // Any exception ends the reconnect thread for good. The flag is cleared
                    // afterwards, unless a newer thread has taken over, so a later StartClient
                    // can start a new thread.
                    break;
                }
            }
            if (m_thread_auto_reconnect == System.Threading.Thread.CurrentThread)
                m_auto_reconnect_running = false;
            m_logger.LogMulti(LogLevel.WARN, m_log_cate, "客户端 自动重连线程 退出！", m_log_target, m_log_flag);
        }

        /// <summary>
        /// Completes a connect started either by StartClient (m_is_reconnect false) or by the
        /// reconnect thread (true). That flag decides whether the connection is added to the list
        /// and which log text is written.
        /// </summary>
        private void ConnectCallback(IAsyncResult result)
        {
            Connection connection = result.AsyncState as Connection;
            try
            {
                connection.m_tcp_client.EndConnect(result);

                // Must precede the read started below, because it sets m_available, fetches
                // m_net_stream and allocates the header and body buffers. On a reconnect it
                // replaces the old buffers, so any partly read message is discarded.
                connection.InitReadWriteObject();

                if (connection.m_is_reconnect == false)
                {
                    lock (m_connect_list)
                        m_connect_list.Add(connection);
                    m_log_text = string.Format("客户端 发起连接：{0} <-- {1}", connection.m_local_end_point, connection.m_remote_end_point);
                    m_logger.LogMulti(LogLevel.INFO, m_log_cate, m_log_text, this.m_log_target, m_log_flag);
                }
                else
                {
                    // Restored to the normal connected state; the reconnect thread sets it again
                    // before each retry.
                    connection.m_is_reconnect = false;
                    m_log_text = string.Format("客户端 发起重连：{0} <-- {1}", connection.m_local_end_point, connection.m_remote_end_point);
                    m_logger.LogMulti(LogLevel.INFO, m_log_cate, m_log_text, this.m_log_target, m_log_flag);
                }

                // Raised after the list has been updated, so a handler can already look the
                // connection up with GetConnect by its local end point.
                EventOnNetClientInfo?.Invoke(new NetClientInfo(1065, connection.m_node_type, connection.m_local_end_point.ToString(), connection.m_remote_end_point.ToString()));
                
                // 持续读取数据
                connection.m_net_stream.BeginRead(connection.m_read_head_bytes, 0, 8, new AsyncCallback(ReadHeadCallback), connection);
            }
            catch (Exception e)
            {
                // A failed first connect without auto reconnect is simply logged: it never enters
                // the list and raises no event. A failed retry leaves m_is_reconnect true and the
                // entry in the list, so the thread tries again on its next pass.
                m_log_text = string.Format("客户端 发起连接发生异常！{0}", e.Message);
                m_logger.LogMulti(LogLevel.ERR, m_log_cate, m_log_text, this.m_log_target, m_log_flag);

                // 首次连接未建立且自动重连：加入列表，由自动重连线程重试
                if (connection.m_is_reconnect == false && connection.m_net_stream == null && connection.m_auto_reconnect == true)
                    lock (m_connect_list)
                        m_connect_list.Add(connection);
            }
        }

        /// <summary>
        /// Collects the 8-byte header, which may arrive over several reads, then parses it and
        /// starts either a body read or the next header read. Byte 0 is the type and byte 1 the
        /// code, each one hex digit; bytes 2 to 7 hold the body length as hex text padded with NUL
        /// bytes. Example: '8','2','1','f','4',0,0,0 gives type 8, code 2 and size 0x1f4 = 500.
        /// </summary>
        private void ReadHeadCallback(IAsyncResult result)
        {
            Connection connection = result.AsyncState as Connection;
            try
            {
                int count = connection.m_net_stream.EndRead(result);
                // A read of 0 bytes means the peer closed its side. Throwing sends it through the
                // same drop handling as a socket error.
                if (count == 0)
                    throw new Exception("连接被动关闭。");

                // The offset persists between callbacks, so a split header continues where it
                // stopped. After 3 bytes, the next read asks for the remaining 5 at offset 3.
                connection.m_read_head_offset += count;
                if (connection.m_read_head_offset < 8)
                {
                    int length = 8 - connection.m_read_head_offset;
                    connection.m_net_stream.BeginRead(connection.m_read_head_bytes, connection.m_read_head_offset, length, new AsyncCallback(ReadHeadCallback), connection);
                }
                else if (connection.m_read_head_offset == 8)
                {
                    // Reset before parsing so the next header starts at offset 0 whichever branch
                    // follows.
                    connection.m_read_head_offset = 0;
                    // Convert.ToInt32 with base 16 throws on non-hex text, so a malformed header
                    // lands in the catch and the connection is handled as dropped.
                    connection.m_type = Convert.ToInt32(System.Text.Encoding.UTF8.GetString(connection.m_read_head_bytes, 0, 1), 16);
                    connection.m_code = Convert.ToInt32(System.Text.Encoding.UTF8.GetString(connection.m_read_head_bytes, 1, 1), 16);
                    connection.m_size = Convert.ToInt32(System.Text.Encoding.UTF8.GetString(connection.m_read_head_bytes, 2, 6).Replace("\0", null), 16);

                    if (connection.m_size > 0)
                    {
                        connection.m_buff_body_length = 0;
                        connection.m_list_buff_body.Clear();

                        connection.m_read_body_length = connection.m_size;
                        // m_read_body_bytes holds ReceiveBufferSize bytes, so each read requests
                        // at most that many. With size 20000 and 8192-byte buffers, the reads
                        // request 8192, 8192 and 3616 bytes, or more reads if the stream returns
                        // less.
                        if (connection.m_size < connection.m_tcp_client.ReceiveBufferSize)
                        {
                            connection.m_net_stream.BeginRead(connection.m_read_body_bytes, 0, connection.m_size, new AsyncCallback(ReadBodyCallback), connection);
                        }
                        else
                        {
                            connection.m_net_stream.BeginRead(connection.m_read_body_bytes, 0, connection.m_tcp_client.ReceiveBufferSize, new AsyncCallback(ReadBodyCallback), connection);
                        }
                    }
                    else
                    {
                        // A size of 0, such as the server's heartbeat, raises no data event;
                        // reading resumes at the next header.
                        connection.m_net_stream.BeginRead(connection.m_read_head_bytes, 0, 8, new AsyncCallback(ReadHeadCallback), connection);
                    }
                }
                else
                {
                    // An offset past 8 is treated as a drop: the socket is closed, 1069 is raised,
                    // and no further read is started on this connection.
                    m_log_text = string.Format("客户端 HEAD 数据读取错误！{0}：{1} > {2}", connection.m_remote_end_point, connection.m_read_head_offset, 8);
                    m_logger.LogMulti(LogLevel.ERR, m_log_cate, m_log_text, this.m_log_target, m_log_flag);

                    connection.m_available = false;
                    connection.m_tcp_client.Close();
                    EventOnNetClientInfo?.Invoke(new NetClientInfo(1069, connection.m_node_type, connection.m_local_end_point.ToString(), connection.m_remote_end_point.ToString()));
                }
            }
            catch (Exception e)
            {
                m_log_text = string.Format("客户端 HEAD 数据读取发生异常！{0}：{1}", connection.m_remote_end_point, e.Message);
                m_logger.LogMulti(LogLevel.ERR, m_log_cate, m_log_text, this.m_log_target, m_log_flag);

                // m_available false hides the connection from SendDataAll and, with auto reconnect
                // on, hands it to the reconnect thread. The entry stays in m_connect_list.
                connection.m_available = false;
                connection.m_tcp_client.Close();
                EventOnNetClientInfo?.Invoke(new NetClientInfo(1069, connection.m_node_type, connection.m_local_end_point.ToString(), connection.m_remote_end_point.ToString()));
            }
        }

        /// <summary>
        /// Appends each chunk to m_list_buff_body until the length from the header is reached, then
        /// decodes the whole body at once. A multibyte UTF-8 character split between two reads is
        /// therefore still decoded correctly.
        /// </summary>
        private void ReadBodyCallback(IAsyncResult result)
        {
            Connection connection = result.AsyncState as Connection;
            try
            {
                int count = connection.m_net_stream.EndRead(result);
                if (count == 0)
                    throw new Exception("连接被动关闭。");

                // Only the first count bytes of the reused buffer are new; the rest may still hold
                // an earlier chunk.
                connection.m_list_buff_body.AddRange(connection.m_read_body_bytes.Take(count));
                connection.m_buff_body_length += count;

                // A message is delivered only once the accumulated length equals the size taken
                // from the header. The data event reports the code the header carried.
                if (connection.m_buff_body_length == connection.m_read_body_length)
                {
                    string body = System.Text.Encoding.UTF8.GetString(connection.m_list_buff_body.ToArray());
                    EventOnNetClientData?.Invoke(new NetClientData(connection.m_node_type, connection.m_code, body));
                    // The next header read starts only after the event handlers return, so a slow
                    // handler delays all further reads on this connection.
                    connection.m_net_stream.BeginRead(connection.m_read_head_bytes, 0, 8, new AsyncCallback(ReadHeadCallback), connection);
                }
                else if (connection.m_buff_body_length < connection.m_read_body_length)
                {
                    // Never requests more than the remainder, so a body read cannot consume bytes
                    // of the following header.
                    int length = connection.m_read_body_length - connection.m_buff_body_length;
                    if (length < connection.m_tcp_client.ReceiveBufferSize)
                    {
                        connection.m_net_stream.BeginRead(connection.m_read_body_bytes, 0, length, new AsyncCallback(ReadBodyCallback), connection);
                    }
                    else
                    {
                        connection.m_net_stream.BeginRead(connection.m_read_body_bytes, 0, connection.m_tcp_client.ReceiveBufferSize, new AsyncCallback(ReadBodyCallback), connection);
                    }
                }
                else
                {
                    m_log_text = string.Format("客户端 BODY 数据读取错误！{0}：{1} > {2}", connection.m_remote_end_point, connection.m_buff_body_length, connection.m_read_body_length);
                    m_logger.LogMulti(LogLevel.ERR, m_log_cate, m_log_text, this.m_log_target, m_log_flag);

                    connection.m_available = false;
                    connection.m_tcp_client.Close();
                    EventOnNetClientInfo?.Invoke(new NetClientInfo(1069, connection.m_node_type, connection.m_local_end_point.ToString(), connection.m_remote_end_point.ToString()));
                }
            }
            catch (Exception e)
            {
                m_log_text = string.Format("客户端 BODY 数据读取发生异常！{0}：{1}", connection.m_remote_end_point, e.Message);
                m_logger.LogMulti(LogLevel.ERR, m_log_cate, m_log_text, this.m_log_target, m_log_flag);

                connection.m_available = false;
                connection.m_tcp_client.Close();
                EventOnNetClientInfo?.Invoke(new NetClientInfo(1069, connection.m_node_type, connection.m_local_end_point.ToString(), connection.m_remote_end_point.ToString()));
            }
        }

        /// <summary>
        /// 发送数据给所有节点
        /// </summary>
        /// <param name="data">JSON 格式数据</param>
        public void SendDataAll(string data)
        {
            // Sends the same text as type 8, code 2 to each available connection in turn while
            // holding the list lock. Each SendData can wait up to 10 s, so one stalled peer also
            // delays ConnectCallback and the reconnect thread, which need that lock.
            try
            {
                lock (m_connect_list)
                {
                    foreach (object obj in m_connect_list)
                    {
                        Connection con = obj as Connection;
                        if (con.m_available)
                        {
                            SendData(con, 8, 2, data);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_log_text = string.Format("客户端 数据广播发生异常！{0}", e.Message);
                m_logger.LogMulti(LogLevel.ERR, m_log_cate, m_log_text, this.m_log_target, m_log_flag);
            }
        }

        /// <summary>
        /// 发送数据给指定节点
        /// </summary>
        /// <param name="connection">连接</param>
        /// <param name="type">CODE（0：探测信息，1：包含二进制文件，2：文本数据）</param>
        /// <param name="code">CODE（0：心跳数据，1：配置更新，2：正常数据）</param>
        /// <param name="data">JSON 格式数据</param>
        public void SendData(Connection connection, int type, int code, string data)
        {
            // Frames the data as an 8-byte header plus UTF-8 body and returns once it is written
            // and flushed, the 10 s wait runs out, or the connection is stopped. type and code
            // must each be 0 to 15 to fit one hex digit, and the body may be at most 0xFFFFFF =
            // 16,777,215 bytes. A longer size text makes Buffer.BlockCopy throw, which the catch
            // handles as a drop.
            if (connection == null) return;
            try
            {
                lock (connection)
                {
                    // Reset inside the lock so this send waits for its own completion, not a
                    // signal left from the previous send.
                    connection.m_can_send_data.Reset();

                    // Example: type 8, code 2 and "hello" give '8','2','5',0,0,0,0,0. The unused
                    // size bytes stay zero from new byte[6], and the reader strips them.
                    byte[] byte_type = System.Text.Encoding.UTF8.GetBytes(Convert.ToString(type, 16));
                    byte[] byte_code = System.Text.Encoding.UTF8.GetBytes(Convert.ToString(code, 16));
                    byte[] byte_size = new byte[6];

                    // Uses the UTF-8 byte count, not the character count, because the reader
                    // counts bytes; "é" counts as 2.
                    int size = System.Text.Encoding.UTF8.GetByteCount(data);
                    byte[] byte_send_size = System.Text.Encoding.UTF8.GetBytes(Convert.ToString(size, 16));
                    Buffer.BlockCopy(byte_send_size, 0, byte_size, 0, byte_send_size.Length);

                    List<byte> list = new List<byte>();
                    list.AddRange(byte_type);
                    list.AddRange(byte_code);
                    list.AddRange(byte_size);

                    // These fields carry the body to WriteHeadCallback, which writes it once the
                    // header write completes.
                    connection.m_write_body_offset = 0;
                    connection.m_write_body_length = size;
                    connection.m_write_body_bytes = System.Text.Encoding.UTF8.GetBytes(data);

                    AsyncCallback aCallback = new AsyncCallback(WriteHeadCallback);
                    connection.m_net_stream.BeginWrite(list.ToArray(), 0, 8, aCallback, connection);
                    // Blocks the caller, while it holds the connection lock, until
                    // WriteHeadCallback or a close signals the handle. A second sender on the same
                    // connection therefore waits, and the shared m_write_body_* fields are never
                    // overwritten mid-send. Without the signal within 10 s the peer has stopped
                    // reading, and the connection is closed as dropped.
                    if (!connection.m_can_send_data.WaitOne(10000)) // 等待数据发送完成
                        throw new Exception("数据发送超时。");
                }
            }
            catch (Exception e)
            {
                // Reached on timeout or a failed header write. The socket is closed and 1069 is
                // raised, but the entry stays listed, so the reconnect thread may rebuild it.
                m_log_text = string.Format("客户端 HEAD 数据发送发生异常！{0}：{1}", connection.m_remote_end_point, e.Message);
                m_logger.LogMulti(LogLevel.ERR, m_log_cate, m_log_text, this.m_log_target, m_log_flag);

                connection.m_available = false;
                connection.m_tcp_client.Close();
                EventOnNetClientInfo?.Invoke(new NetClientInfo(1069, connection.m_node_type, connection.m_local_end_point.ToString(), connection.m_remote_end_point.ToString()));
            }
        }

        /// <summary>
        /// Handles completion of the header write and of each body chunk, writing the next chunk of
        /// at most SendBufferSize bytes; when the offset reaches the length, it flushes and signals
        /// the waiting SendData. Example: a 20000-byte body with SendBufferSize 8192 goes out as
        /// 8192, 8192 and 3616 bytes. An empty body finishes right after the header.
        /// </summary>
        private void WriteHeadCallback(IAsyncResult result)
        {
            Connection connection = result.AsyncState as Connection;
            try
            {
                connection.m_net_stream.EndWrite(result);

                if (connection.m_write_body_offset < connection.m_write_body_length)
                {
                    AsyncCallback aCallback = new AsyncCallback(WriteHeadCallback);
                    int _length = connection.m_write_body_length - connection.m_write_body_offset;
                    if (_length > 0)
                    {
                        // _offset = 当前IP上一次发送数据的位置
                        int _offset = connection.m_write_body_offset;
                        if (_length > connection.m_tcp_client.SendBufferSize)
                        {
                            connection.m_write_body_offset += connection.m_tcp_client.SendBufferSize;
                            connection.m_net_stream.BeginWrite(connection.m_write_body_bytes, _offset, connection.m_tcp_client.SendBufferSize, aCallback, connection);
                        }
                        else
                        {
                            connection.m_write_body_offset += _length;
                            connection.m_net_stream.BeginWrite(connection.m_write_body_bytes, _offset, _length, aCallback, connection);
                        }
                    }
                }
                else
                {
                    connection.m_net_stream.Flush();
                    connection.m_can_send_data.Set();
                }
            }
            catch (Exception e)
            {
                m_log_text = string.Format("客户端 BODY 数据发送发生异常！{0}：{1}", connection.m_remote_end_point, e.Message);
                m_logger.LogMulti(LogLevel.ERR, m_log_cate, m_log_text, this.m_log_target, m_log_flag);

                connection.m_available = false;
                connection.m_tcp_client.Close();
                // Set after closing so a sender blocked in WaitOne returns at once instead of
                // after 10 s.
                connection.m_can_send_data.Set();
                EventOnNetClientInfo?.Invoke(new NetClientInfo(1069, connection.m_node_type, connection.m_local_end_point.ToString(), connection.m_remote_end_point.ToString()));
            }
        }

        /// <summary>
        /// 根据本地地址获取连接
        /// </summary>
        /// <param name="end_point_l"></param>
        /// <returns></returns>
        public Connection GetConnect(string end_point_l)
        {
            // Compares the text of each local end point and returns the first match or null. The
            // ?. skips entries whose first connect never succeeded and so have no end point. After
            // a reconnect, the local end point usually changes, so the old text no longer matches.
            lock (m_connect_list)
            {
                foreach (object obj in m_connect_list)
                {
                    Connection connection = obj as Connection;
                    if (end_point_l == connection.m_local_end_point?.ToString())
                    {
                        return connection;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 停止连接
        /// </summary>
        /// <param name="connection"></param>
        public void StopConnect(Connection connection)
        {
            // Clearing m_auto_reconnect keeps the reconnect thread from reviving the connection;
            // the entry itself stays in m_connect_list until StopClient. This method raises no
            // event itself.
            if (connection != null)
            {
                connection.m_available = false;
                connection.m_auto_reconnect = false; // 不再自动重连
                connection.m_tcp_client.Close();
                connection.m_can_send_data.Set();
            }
        }

        /// <summary>
        /// 停止客户端
        /// </summary>
        public void StopClient()
        {
            // Cleared first so the reconnect thread leaves within about a second. Every connection
            // is then closed and forgotten.
            m_auto_reconnect_running = false;

            lock (m_connect_list)
            {
                foreach (object obj in m_connect_list)
                {
                    Connection connection = obj as Connection;
                    connection.m_available = false;
                    connection.m_tcp_client.Close();
                    // Releases any SendData still waiting on this connection.
                    connection.m_can_send_data.Set();
                }
                m_connect_list.Clear();
            }
        }
    }
}
