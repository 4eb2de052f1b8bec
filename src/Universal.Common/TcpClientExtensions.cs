using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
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
            // Connected reflects only the last socket operation; when it is already false there is
            // nothing to probe.
            if (client == null || client.Client == null || !client.Connected)
            {
                return false;
            }
            try
            {
                // readable without data means the peer closed the connection, unless another thread (a StreamBridge
                // pump) has just read the data: the connection's TCP state tells (a closed peer leaves it CloseWait)
                if (client.Client.Poll(0, SelectMode.SelectRead) && client.Client.Available == 0)
                {
                    // The endpoints are read first so the lookup matches this socket's own pair.
                    // Any other TCP state, or no entry at all, counts as closed.
                    EndPoint local = client.Client.LocalEndPoint, remote = client.Client.RemoteEndPoint;
                    return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                        .Any(c => c.LocalEndPoint.Equals(local) && c.RemoteEndPoint.Equals(remote) && c.State == TcpState.Established);
                }
                return true;
            }
            catch (SocketException)
            {
                // A socket closed or disposed by another thread counts as disconnected, not as an
                // error.
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }
    }
}
