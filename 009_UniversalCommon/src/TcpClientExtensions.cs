using System;
using System.Net.Sockets;

namespace Universal.Common
{
    public static class TcpClientExtensions
    {
        /// <summary>
        /// Actively checks whether the connection is still open (TcpClient.Connected only tells the state of the last operation).
        /// </summary>
        public static bool ActiveConnected(this TcpClient client)
        {
            if (client == null || client.Client == null || !client.Connected)
            {
                return false;
            }
            try
            {
                // readable without data means the peer closed the connection
                if (client.Client.Poll(0, SelectMode.SelectRead))
                {
                    return client.Client.Available > 0;
                }
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }
    }
}
