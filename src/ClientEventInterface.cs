/*
 * Defines callback types for client info and client data, and an interface that exposes one event
 * of each so consumers can subscribe.
 */
namespace Network
{
    //==================================================================================================
    // delegate, event, interface
    //==================================================================================================
    public delegate void OnNetClientInfo(NetClientInfo net_client_info);
    public delegate void OnNetClientData(NetClientData net_client_data);

    /// <summary>
    /// Only the events are declared here; raising them is left to implementing classes.
    /// </summary>
    public interface IF_Client
    {
        event OnNetClientInfo EventOnNetClientInfo;                         // 客户端信息事件
        event OnNetClientData EventOnNetClientData;                         // 客户端数据事件
    }

}
