/*
 * Runs a console peer in server or client mode. It checks the four arguments, builds the chosen
 * endpoint, hooks handlers that print each info and data event, and then starts it. Every line
 * read from standard input is broadcast through SendDataAll. Once input ends, the endpoint is
 * stopped and the process returns 0.
 */
using System;
using Network;

namespace Example
{
    /// <summary>
    /// 示例：server|client ADDRESS PORT NODE，标准输入的每一行发送给所有对端，输入结束后停止
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // Any argument count other than four, or a mode other than these two literals, prints
            // usage and exits with code 1 before anything starts.
            if (args.Length != 4 || (args[0] != "server" && args[0] != "client"))
            {
                Console.WriteLine("usage: server|client ADDRESS PORT NODE");
                return 1;
            }
            string address = args[1];
            // int.Parse throws on a port that is not an integer, so bad input ends the program
            // with an exception rather than the usage text.
            int port = int.Parse(args[2]);
            string node_type = args[3];
            // Both delegates are bound in each branch, so the input loop below runs the same way
            // in either mode.
            Action<string> send_data_all;
            Action stop;

            if (args[0] == "server")
            {
                Server server = new Server();
                server.EventOnNetServerInfo += info => Console.WriteLine("info {0} {1} {2} {3}", info.m_info_type, info.m_node_type, info.m_end_point_l, info.m_end_point_r);
                server.EventOnNetServerData += data => Console.WriteLine("data {0} {1} {2}", data.m_node_type, data.m_code, data.m_data);
                server.StartServer(address, port, node_type);
                send_data_all = server.SendDataAll;
                stop = server.StopServer;
            }
            else
            {
                Client client = new Client();
                client.EventOnNetClientInfo += info => Console.WriteLine("info {0} {1} {2} {3}", info.m_info_type, info.m_node_type, info.m_end_point_l, info.m_end_point_r);
                client.EventOnNetClientData += data => Console.WriteLine("data {0} {1} {2}", data.m_node_type, data.m_code, data.m_data);
                client.StartClient(address, port, node_type);
                send_data_all = client.SendDataAll;
                stop = client.StopClient;
            }

            string line;
            // ReadLine returns null only at end of input, which ends the loop and leads to stop.
            while ((line = Console.ReadLine()) != null)
            {
                send_data_all(line);
            }
            stop();
            return 0;
        }
    }
}
