/*
 * Runs a TCP server that accepts clients, keeps one Connection per accepted socket, and exchanges
 * the same 8-byte-header framed messages as Client. StartServer stores its settings and starts two
 * threads. ThreadAcceptConnect accepts clients one at a time and starts each one's read loop
 * through ReadHeadCallback and ReadBodyCallback. ThreadHeartbeatCheck sends an empty message to
 * each available connection roughly every 10 s. Bodies are raised through EventOnNetServerData,
 * and accepts and drops through EventOnNetServerInfo as 1064 and 1068.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace Network
{
    //==================================================================================================
    // delegate, event, interface
    //==================================================================================================
    public delegate void OnNetServerInfo(NetServerInfo net_server_info);
    public delegate void OnNetServerData(NetServerData net_server_data);


    /// <summary>
    /// Declares only the two server events; starting, sending and stopping go through Server
    /// itself.
    /// </summary>
    public interface IF_Server
    {
        event OnNetServerInfo EventOnNetServerInfo;                         // 服务端信息事件
        event OnNetServerData EventOnNetServerData;                         // 服务端数据事件
    }
   

    //==================================================================================================
    // class
    //==================================================================================================
    public class Server : IF_Server
    {
        //==================================================================================================
        // variable
        //==================================================================================================
        // field start string
        private string m_address = "";                                      // IP 地址
        private int m_port;                                                 // 端口号
        private string m_node_type = "";                                    // 节点类型
        /// <summary>
        /// Applied to each accepted TcpClient; they also cap the chunk size of every body read and
        /// write.
        /// </summary>
        private int m_send_buff_size = 8192;                                // TCP 发送缓冲区大小
        private int m_recv_buff_size = 8192;                                // TCP 接收缓冲区大小
        /// <summary>
        /// Created by the accept thread rather than StartServer, and set back to null when that
        /// thread exits.
        /// </summary>
        private TcpListener m_tcp_listener;                                 // 监听器
        /// <summary>
        /// Read by both worker threads without a lock; StopServer clears it to end their loops.
        /// </summary>
        private bool m_server_running;                                      // 服务器运行状态

        // field end

        // synchronizing objects start
        private EventWaitHandle m_accept_connect_done = new EventWaitHandle(false, EventResetMode.ManualReset);
        // synchronizing objects end

        // connection start
        private ArrayList m_connect_list = new ArrayList();                 // 连接列表
        // connection end

        [ThreadStatic] private static string m_log_text;                    // 日志文本（每个线程各自一份）
        private readonly string m_log_cate = "NET_SERVER";                  // 日志类别
        private readonly string m_log_flag = "S";                           // 日志标识
        private readonly byte m_log_target = 5;                             // 日志目标
        private SysLog.SysLog m_logger = SysLog.SysLog.Instance;            // 日志工具

        // event start
        public event OnNetServerInfo EventOnNetServerInfo;                  // 服务端信息事件
        public event OnNetServerData EventOnNetServerData;                  // 服务端数据事件
        // event end


        //==================================================================================================
        // function
        //==================================================================================================
        #region 启动服务 StartServer(string address, int port, string node_type, int send_buff_size = 8192, int recv_buff_size = 8192)
        /// <summary>
        /// 启动服务
        /// </summary>
        /// <param name="address">IP 地址</param>
        /// <param name="port">端口</param>
        /// <param name="node_type">节点类型</param>
        /// <param name="send_buff_size">TCP 发送缓冲区大小</param>
        /// <param name="recv_buff_size">TCP 接收缓冲区大小</param>
        /// <returns></returns>
        public bool StartServer(string address, int port, string node_type, int send_buff_size = 8192, int recv_buff_size = 8192)
        {
            // Stored for the accept thread, which reads them after this method has returned.
            m_port = port;
            m_address = address;
            m_node_type = node_type;
            m_send_buff_size = send_buff_size;
            m_recv_buff_size = recv_buff_size;

            m_server_running = true;

            // 启动端口监听线程
            Thread thread_port_listen = new Thread(ThreadAcceptConnect);
            thread_port_listen.Start();

            // 启动连接心跳检测线程
            Thread thread_heartbeat_check = new Thread(ThreadHeartbeatCheck);
            thread_heartbeat_check.Start();

            // Always returns true. A bad address or busy port is found only by the accept thread,
            // which logs and exits while the heartbeat thread keeps running.
            return true;
        }
        #endregion

        #region 端口监听线程函数 ThreadAcceptConnect()
        /// <summary>
        /// 端口监听线程函数
        /// </summary>
        private void ThreadAcceptConnect()
        {
            // 开始连接监听
            try
            {
                // IPAddress.Parse throws for text that is not an IP literal, such as a host name,
                // and the catch then ends this thread.
                IPAddress ip_address = IPAddress.Parse(m_address);
                m_tcp_listener = new TcpListener(ip_address, m_port);
                m_tcp_listener.Start();

                m_log_text = string.Format("服务端 开始监听端口：{0}:{1}", m_address, m_port);
                m_logger.LogMulti(SysLog.LogLevel.INFO, m_log_cate, m_log_text, m_log_target, m_log_flag);

                while (m_server_running)
                {
                    // Accepts one client at a time: reset, start one accept, then wait until
                    // AcceptTcpClientCallback or StopServer sets the handle before looping.
                    m_accept_connect_done.Reset();
                    AsyncCallback ac = new AsyncCallback(AcceptTcpClientCallback);
                    m_tcp_listener.BeginAcceptTcpClient(ac, m_tcp_listener);
                    // Waits without a timeout; when no client arrives, StopServer's Set is what
                    // wakes it.
                    m_accept_connect_done.WaitOne();
                }
            }
            catch (Exception ex)
            {
                m_log_text = string.Format("服务端 监听端口 {0}:{1} 发生异常！{2}", m_address, m_port, ex.Message);
                m_logger.LogMulti(SysLog.LogLevel.ERROR, m_log_cate, m_log_text, m_log_target, m_log_flag);
            }

            if (m_tcp_listener != null)
            {
                // Stopping the listener releases the port, so a later StartServer can listen
                // again.
                m_tcp_listener.Stop();
            }
            m_tcp_listener = null;

            m_logger.LogMulti(SysLog.LogLevel.WARN, m_log_cate, "服务端 端口监听线程 退出！", m_log_target, m_log_flag);
        }
        #endregion

        #region 心跳检测线程函数 ThreadHeartbeatCheck()
        /// <summary>
        /// 心跳检测线程函数
        /// </summary>
        private void ThreadHeartbeatCheck()
        {
            m_logger.LogMulti(SysLog.LogLevel.INFO, m_log_cate, "服务端 心跳检测线程 启动。", m_log_target, m_log_flag);

            while (m_server_running)
            {
                // sleep 10s
                for (int i = 0; i < 10; i++)
                {
                    // 1 s steps let StopServer end this thread within about a second instead of
                    // ten.
                    Thread.Sleep(1000);
                    // server closed
                    if (!m_server_running)
                    {
                        break;
                    }
                }

                try
                {
                    lock (m_connect_list)
                    {
                        foreach (var item in m_connect_list)
                        {
                            Connection connection = item as Connection;
                            if (connection.m_available == true)
                            {
                                // A heartbeat is type 0, code 0 with an empty body, so its header
                                // is '0','0','0' plus five NUL bytes, and the reader sees size 0.
                                // A failed or timed-out send closes the connection, which is how a
                                // peer that stopped reading gets noticed. The list lock is held
                                // throughout.
                                SendData(connection, 0, 0, "");
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    m_log_text = string.Format("服务端 心跳检测 发生异常！{0}", ex.Message);
                    m_logger.LogMulti(SysLog.LogLevel.ERROR, m_log_cate, m_log_text, m_log_target, m_log_flag);
                    // Any exception ends heartbeats for good; only a new StartServer starts
                    // another thread.
                    break;
                }
            }

            m_logger.LogMulti(SysLog.LogLevel.WARN, m_log_cate, "服务端 心跳检测线程 退出！", m_log_target, m_log_flag);
        }
        #endregion

        #region 监听连接回调函数 AcceptTcpClientCallback(IAsyncResult result)
        /// <summary>
        /// 监听连接回调函数
        /// </summary>
        /// <param name="result"></param>
        private void AcceptTcpClientCallback(IAsyncResult result)
        {
            try
            {
                // Signaled first so the accept thread starts the next accept while this client is
                // still being set up. The catch also signals, so a failed accept cannot leave that
                // thread waiting forever.
                m_accept_connect_done.Set();
                // Once the listener has been stopped, EndAcceptTcpClient throws and the catch only
                // logs.
                TcpClient tcp_client = (result.AsyncState as TcpListener).EndAcceptTcpClient(result);
                // Set before InitReadWriteObject, which allocates the body buffer from
                // ReceiveBufferSize.
                tcp_client.SendBufferSize = m_send_buff_size;
                tcp_client.ReceiveBufferSize = m_recv_buff_size;

                m_log_text = string.Format("服务端 接受连接：{0} <-- {1}", tcp_client.Client.LocalEndPoint, tcp_client.Client.RemoteEndPoint);
                m_logger.LogMulti(SysLog.LogLevel.INFO, m_log_cate, m_log_text, m_log_target, m_log_flag);

                // after accept connect, create new Connection object
                Connection connection = new Connection(tcp_client, m_node_type);
                connection.InitReadWriteObject();
                // Added before 1064 is raised, so a handler can find the connection with
                // GetConnect by its remote end point.
                lock (m_connect_list)
                {
                    m_connect_list.Add(connection);
                }

                // 向主线程推送 事件-接受连接请求
                EventOnNetServerInfo?.Invoke(new NetServerInfo(1064, connection.m_node_type, connection.m_local_end_point.ToString(),
                    connection.m_remote_end_point.ToString()
                    ));

                // Starts this connection's read loop, which continues through the callbacks until
                // the connection drops.
                connection.m_net_stream.BeginRead(connection.m_read_head_bytes, 0, 8, ReadHeadCallback, connection);
            }
            catch (Exception ex)
            {
                m_accept_connect_done.Set();
                m_log_text = string.Format("服务端 监听连接 {0}:{1} 发生异常！{2}", m_address, m_port, ex.Message);
                m_logger.LogMulti(SysLog.LogLevel.ERROR, m_log_cate, m_log_text, m_log_target, m_log_flag);
            }
        }
        #endregion

        #region 读取数据头回调函数 ReadHeadCallback(IAsyncResult result)
        /// <summary>
        /// 读取数据头回调函数
        /// </summary>
        /// <param name="result"></param> 
        private void ReadHeadCallback(IAsyncResult result)
        {
            // 包含一个 TCP 连接中的相关收发信息
            Connection connection = result.AsyncState as Connection;
            try
            {
                int count = connection.m_net_stream.EndRead(result);
                if (count == 0)
                {
                    throw new Exception("连接被动关闭。");
                }
                else
                {
                    // A header split across reads resumes at the stored offset; only the missing
                    // bytes are requested.
                    connection.m_read_head_offset = connection.m_read_head_offset + count;
                    if (connection.m_read_head_offset < 8)
                    {
                        int left_head_length = 8 - connection.m_read_head_offset;
                        connection.m_net_stream.BeginRead(connection.m_read_head_bytes, connection.m_read_head_offset, left_head_length, ReadHeadCallback, connection);
                    }
                    else if (connection.m_read_head_offset == 8)
                    {
                        connection.m_read_head_offset = 0;

                        // Each field is parsed as hex, with either letter case accepted. One byte
                        // each means a type or code above 15 cannot be carried.
                        connection.m_type = Convert.ToInt32(Encoding.UTF8.GetString(connection.m_read_head_bytes, 0, 1), 16);
                        connection.m_code = Convert.ToInt32(Encoding.UTF8.GetString(connection.m_read_head_bytes, 1, 1), 16);
                        connection.m_size = Convert.ToInt32(Encoding.UTF8.GetString(connection.m_read_head_bytes, 2, 6).Replace("\0", null), 16);

                        // 包含 BODY
                        if (connection.m_size > 0)
                        {
                            // 清除之前 BODY 数据缓存
                            connection.m_buff_body_length = 0;
                            connection.m_list_buff_body.Clear();

                            connection.m_read_body_length = connection.m_size;
                            // Each read stops at the body's end or the buffer's size, whichever is
                            // smaller, so bytes of the next message are never consumed here.
                            if (connection.m_size < connection.m_tcp_client.ReceiveBufferSize)
                            {
                                connection.m_net_stream.BeginRead(connection.m_read_body_bytes, 0, connection.m_size, ReadBodyCallback, connection);
                            }
                            else
                            {
                                connection.m_net_stream.BeginRead(connection.m_read_body_bytes, 0, connection.m_tcp_client.ReceiveBufferSize, ReadBodyCallback, connection);
                            }
                        }
                        // 不包含 BODY
                        else
                        {
                            // An empty body raises no data event; reading resumes at the next
                            // header.
                            connection.m_net_stream.BeginRead(connection.m_read_head_bytes, 0, 8, ReadHeadCallback, connection);
                        }

                    }
                    else
                    {
                        m_log_text = string.Format("服务端 HEAD 数据读取错误！{0}：{1} > {2}", connection.m_remote_end_point, connection.m_read_head_offset, 8);
                        m_logger.LogMulti(SysLog.LogLevel.ERROR, m_log_cate, m_log_text, m_log_target, m_log_flag);

                        // In this branch the connection is marked unavailable and closed but stays
                        // in m_connect_list. Only the catch blocks of the two read callbacks
                        // remove entries.
                        connection.m_available = false;
                        connection.m_tcp_client.Close();
                        EventOnNetServerInfo?.Invoke(new NetServerInfo(1068, connection.m_node_type, connection.m_local_end_point.ToString(),
                            connection.m_remote_end_point.ToString()
                            ));
                    }
                }
            }
            catch (Exception ex)
            {
                m_log_text = string.Format("服务端 HEAD 数据读取发生异常！{0}：{1}", connection.m_remote_end_point, ex.Message);
                m_logger.LogMulti(SysLog.LogLevel.ERROR, m_log_cate, m_log_text, m_log_target, m_log_flag);

                connection.m_available = false;
                connection.m_tcp_client.Close();
                // 断开的连接移出连接列表
                lock (m_connect_list)
                {
                    // Removal keeps the list from growing with closed clients. It waits for the
                    // list lock, so a heartbeat or broadcast in progress delays it.
                    m_connect_list.Remove(connection);
                }
                EventOnNetServerInfo?.Invoke(new NetServerInfo(1068, connection.m_node_type, connection.m_local_end_point.ToString(),
                    connection.m_remote_end_point.ToString()
                    ));
            }

        }
        #endregion

        #region 读取数据体回调函数 ReadBodyCallback(IAsyncResult result)
        /// <summary>
        /// 读取数据体回调函数
        /// </summary>
        /// <param name="result"></param> 
        private void ReadBodyCallback(IAsyncResult result)
        {
            // 包含一个 TCP 连接中的相关收发信息
            Connection connection = result.AsyncState as Connection;
            try
            {
                int count = connection.m_net_stream.EndRead(result);
                if (count == 0)
                {
                    throw new Exception("连接被动关闭。");
                }
                else
                {
                    // 读取数据添加到数组
                    connection.m_list_buff_body.AddRange(connection.m_read_body_bytes.Take(count));
                    connection.m_buff_body_length = connection.m_buff_body_length + count;

                    // 读取数据完成
                    if (connection.m_buff_body_length == connection.m_read_body_length)
                    {
                        // Decoding the joined bytes once keeps a multibyte character intact when
                        // it straddles two reads.
                        string body = Encoding.UTF8.GetString(connection.m_list_buff_body.ToArray());
                        // 向主线程推送 事件-收到数据
                        EventOnNetServerData?.Invoke(new NetServerData(connection.m_node_type, 
                            connection.m_code, body));
                        // 重新读取数据头
                        connection.m_net_stream.BeginRead(connection.m_read_head_bytes, 0, 8, ReadHeadCallback, connection);
                    }
                    // 重新设置下次读取数据大小
                    else if (connection.m_buff_body_length < connection.m_read_body_length)
                    {
                        // Example: size 20000 with 8192 received leaves 11808, still at least
                        // 8192, so another full-buffer read is requested.
                        int left_length = connection.m_read_body_length - connection.m_buff_body_length;
                        if (left_length < connection.m_tcp_client.ReceiveBufferSize)
                        {
                            connection.m_net_stream.BeginRead(connection.m_read_body_bytes, 0, left_length, ReadBodyCallback, connection);
                        }
                        else
                        {
                            connection.m_net_stream.BeginRead(connection.m_read_body_bytes, 0, connection.m_tcp_client.ReceiveBufferSize, ReadBodyCallback, connection);
                        }
                    }
                    else
                    {
                        m_log_text = string.Format("服务端 BODY 数据读取错误！{0}：{1} > {2}", connection.m_remote_end_point 
                            , connection.m_buff_body_length, connection.m_read_body_length);
                        m_logger.LogMulti(SysLog.LogLevel.ERROR, m_log_cate, m_log_text, m_log_target, m_log_flag);

                        connection.m_available = false;
                        connection.m_tcp_client.Close();
                        EventOnNetServerInfo?.Invoke(new NetServerInfo(1068, connection.m_node_type, connection.m_local_end_point.ToString(),
                            connection.m_remote_end_point.ToString()
                            ));
                    }
                }
            }
            catch (Exception ex)
            {
                m_log_text = string.Format("服务端 BODY 数据读取发生异常！{0}：{1}", connection.m_remote_end_point, ex.Message);
                m_logger.LogMulti(SysLog.LogLevel.ERROR, m_log_cate, m_log_text, m_log_target, m_log_flag);

                connection.m_available = false;
                connection.m_tcp_client.Close();
                // 断开的连接移出连接列表
                lock (m_connect_list)
                {
                    m_connect_list.Remove(connection);
                }
                EventOnNetServerInfo?.Invoke(new NetServerInfo(1068, connection.m_node_type, connection.m_local_end_point.ToString(),
                    connection.m_remote_end_point.ToString()
                    ));
            }

        }
        #endregion

        #region 广播数据函数 SendDataAll(string data)
        /// <summary>
        /// 广播数据函数
        /// </summary>
        /// <param name="data">数据</param>
        public void SendDataAll(string data)
        {
            try
            {
                // 通过 SendData() 中的 EventWaitHandle 保证数据的发送顺序和广播顺序的一致性
                // SendData() 的发送是异步的，即确保数据到达 NetworkStream 的发送顺序和广播顺序一致
                lock (m_connect_list)
                {
                    foreach (var item in m_connect_list)
                    {
                        Connection connection = item as Connection;
                        // Unavailable entries are skipped. Each SendData can block up to 10 s
                        // while the list lock is held, which also delays accepted clients being
                        // added and dropped ones being removed.
                        if (connection.m_available == true)
                        {
                            // Type 8 and code 2 match the client's broadcast, so receivers' data
                            // events report code 2.
                            SendData(connection, 8, 2, data);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_log_text = string.Format("服务端 数据广播发生异常！{0}", ex.Message);
                m_logger.LogMulti(SysLog.LogLevel.ERROR, m_log_cate, m_log_text, m_log_target, m_log_flag);
            }
        }
        #endregion

        #region 发送数据函数 SendData(Connection connection, int type, int code, string data)
        /// <summary>
        /// 发送数据函数
        /// </summary>
        /// <param name="connection">连接</param>
        /// <param name="type">消息类型</param>
        /// <param name="code">消息代码</param>
        /// <param name="data">数据</param>
        public void SendData(Connection connection, int type, int code, string data)
        {
            // Blocks the caller until the header and body are written and flushed, or 10 s pass;
            // WriteHeadCallback, StopConnect or StopServer releases the wait. A timeout closes the
            // connection and raises 1068 but leaves it in m_connect_list.
            if (connection == null) return;
            try
            {
                // 加锁的对象只能是引用类型
                lock (connection)
                {
                    // Reset inside the lock so each send waits for its own completion signal.
                    connection.m_can_send_data.Reset();

                    // 组成 HEAD 的字节流 1-1-6
                    byte[] bytes_type = Encoding.UTF8.GetBytes(Convert.ToString(type, 16));
                    byte[] bytes_code = Encoding.UTF8.GetBytes(Convert.ToString(code, 16));
                    byte[] bytes_size = new byte[6];

                    // The byte count, not the character count, since the reader counts UTF-8
                    // bytes.
                    int send_size = Encoding.UTF8.GetByteCount(data);
                    // 设置发送的buff中的长度信息
                    byte[] bytes_send_size = Encoding.UTF8.GetBytes(Convert.ToString(send_size, 16));
                    // Copied left-aligned into zero-filled bytes: size 300 becomes "12c", giving
                    // '1','2','c',0,0,0. A size above 0xFFFFFF needs 7 digits and makes BlockCopy
                    // throw.
                    Buffer.BlockCopy(bytes_send_size, 0, bytes_size, 0, bytes_send_size.Length);
                    List<byte> head = new List<byte>();

                    head.AddRange(bytes_type);
                    head.AddRange(bytes_code);
                    head.AddRange(bytes_size);

                    connection.m_write_body_offset = 0;
                    connection.m_write_body_length = send_size;
                    connection.m_write_body_bytes = Encoding.UTF8.GetBytes(data);

                    AsyncCallback ac = new AsyncCallback(WriteHeadCallback);
                    // Only the header goes out here; WriteHeadCallback sends the body after this
                    // write completes. Because the lock is held meanwhile, no other send on this
                    // connection can interleave.
                    connection.m_net_stream.BeginWrite(head.ToArray(), 0, 8, ac, connection);

                    // 信号量使发送数据体保持安全；10 秒内未发送完成视为对端不再读取，按断开处理
                    if (!connection.m_can_send_data.WaitOne(10000))
                    {
                        throw new Exception("数据发送超时。");
                    }
                }
            }
            catch (Exception ex)
            {
                m_log_text = string.Format("服务端 HEAD 数据发送发生异常！{0}：{1}", connection.m_remote_end_point, ex.Message);
                m_logger.LogMulti(SysLog.LogLevel.ERROR, m_log_cate, m_log_text, m_log_target, m_log_flag);

                connection.m_available = false;
                connection.m_tcp_client.Close();
                EventOnNetServerInfo?.Invoke(new NetServerInfo(1068, connection.m_node_type, connection.m_local_end_point.ToString(),
                    connection.m_remote_end_point.ToString()
                    ));
            }
        }
        #endregion

        #region 发送数据头回调函数 WriteHeadCallback(IAsyncResult result)
        /// <summary>
        /// 发送数据头回调函数
        /// </summary>
        /// <param name="result"></param>
        private void WriteHeadCallback(IAsyncResult result)
        {
            // Called once for the header and once per body chunk, until m_write_body_offset
            // reaches m_write_body_length.
            Connection connection = result.AsyncState as Connection;
            try
            {
                connection.m_net_stream.EndWrite(result);
                if (connection.m_write_body_offset < connection.m_write_body_length)
                {
                    AsyncCallback ac = new AsyncCallback(WriteHeadCallback);
                    int left_bytes = connection.m_write_body_length - connection.m_write_body_offset;
                    if (left_bytes > 0)
                    {
                        int rec_offset = connection.m_write_body_offset;
                        
                        // Chunks are capped at SendBufferSize. The offset advances before
                        // BeginWrite so the next completion sees the new position.
                        if (left_bytes > connection.m_tcp_client.SendBufferSize)
                        {
                            connection.m_write_body_offset += connection.m_tcp_client.SendBufferSize;
                            connection.m_net_stream.BeginWrite(connection.m_write_body_bytes, rec_offset, connection.m_tcp_client.SendBufferSize, ac, connection);
                        }
                        else
                        {
                            connection.m_write_body_offset += left_bytes;
                            connection.m_net_stream.BeginWrite(connection.m_write_body_bytes, rec_offset, left_bytes, ac, connection);
                        }

                    }
                }
                else
                {
                    // 刷新
                    connection.m_net_stream.Flush();
                    // Set only after Flush, so SendData returns once the whole message has been
                    // handed to the stream.
                    connection.m_can_send_data.Set();
                }
            }
            catch (Exception ex)
            {
                m_log_text = string.Format("服务端 BODY 数据发送发生异常！{0}：{1}", connection.m_remote_end_point, ex.Message);
                m_logger.LogMulti(SysLog.LogLevel.ERROR, m_log_cate, m_log_text, m_log_target, m_log_flag);

                connection.m_available = false;
                connection.m_tcp_client.Close();
                // Releases a waiting SendData now instead of after its 10 s timeout.
                connection.m_can_send_data.Set();
                EventOnNetServerInfo?.Invoke(new NetServerInfo(1068, connection.m_node_type, connection.m_local_end_point.ToString(),
                    connection.m_remote_end_point.ToString()
                    ));
            }
        }
        #endregion

        #region 根据远端 ip 和 port 获取通信连接的信息对象 GetConnect(string end_point_r)
        /// <summary>
        /// 根据远端 ip 和 port 获取通信连接的信息对象
        /// </summary>
        /// <param name="end_point_r">远端 ip 和 port</param>
        /// <returns></returns>
        public Connection GetConnect(string end_point_r)
        {
            // Matches the text of the remote end point, which includes the client's port, so two
            // clients on one host are told apart. Returns the first match or null.
            lock (m_connect_list)
            {
                foreach (var item in m_connect_list)
                {
                    Connection connection = item as Connection;
                    if (end_point_r == connection.m_remote_end_point.ToString())
                    {
                        return connection;
                    }
                }
            }
            return null;
        }
        #endregion

        #region 停止连接和服务 StopConnect(Connection connection), StopServer()
        /// <summary>
        /// 停止连接
        /// </summary>
        public void StopConnect(Connection connection)
        {
            // Closes the socket and releases a waiting sender, but neither removes the entry from
            // m_connect_list nor raises 1068 here.
            if (connection != null)
            {
                connection.m_available = false;
                connection.m_tcp_client.Close();
                connection.m_can_send_data.Set();
            }
        }

        /// <summary>
        /// 停止服务
        /// </summary>
        public void StopServer()
        {
            // Every connection is closed and released and the list emptied under its lock. Then
            // the accept and heartbeat threads are told to stop.
            lock (m_connect_list)
            {
                foreach (var item in m_connect_list)
                {
                    Connection connection = item as Connection;
                    connection.m_available = false;
                    connection.m_tcp_client.Close();
                    connection.m_can_send_data.Set();
                }
                m_connect_list.Clear();
            }

            // Cleared before the Set that follows, so the woken accept thread sees false, stops
            // the listener and exits.
            m_server_running = false;
            // 主动退出接受连接函数
            m_accept_connect_done.Set();
        }
        #endregion
    }
}
