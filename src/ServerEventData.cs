namespace Network
{
    /// <summary>
    /// Server info event payload. The server raises 1064 when it accepts a client and 1068 when a
    /// connection is closed or dropped; the client raises 1065 and 1069.
    /// </summary>
    public class NetServerInfo
    {
        public int m_info_type; // 连接信息类型（1001：侦听连接，1002：接收连接，1003：断开连接，1004：侦收断开，1005：侦收中断）
        public string m_node_type; // 客户端/服务端节点类型
        public string m_end_point_l;
        public string m_end_point_r;

        private NetServerInfo() { }

        public NetServerInfo(int info_type, string node_type, string end_point_l, string end_point_r)
        {
            m_info_type = info_type;
            m_node_type = node_type;
            m_end_point_l = end_point_l;
            m_end_point_r = end_point_r;
        }
    }

    /// <summary>
    /// Data event payload for the server side, with the same shape as NetClientData.
    /// </summary>
    public class NetServerData
    {
        public string m_node_type; // 客户端/服务端节点类型
        public int m_code;
        public string m_data;

        private NetServerData() { }

        public NetServerData(string node_type, int code, string data)
        {
            m_node_type = node_type;
            m_code = code;
            m_data = data;
        }
    }
}
