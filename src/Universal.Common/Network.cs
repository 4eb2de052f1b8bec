using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Universal.Common
{
    /// <summary>
    ///     A bunch of helper methods for networking stuff.
    /// </summary>
    public static class Network
    {
        /// <summary>
        ///     Does a reverse DNS lookup based on the ipv4-adress and return the hostname as a string
        /// </summary>
        /// <param name="ipAddress">
        ///     The ipv4 address formatted as a UTF-8 string
        /// </param>
        /// <returns>
        ///     The first hostname as a string or an empty string if an error occured or no hostname could be found
        /// </returns>
        public static string ReverseDns(string ipAddress)
        {
            // Every failure, including a null or unparsable address or a failed lookup, ends in an
            // empty string rather than an exception.
            try
            {
                IPAddress adr = IPAddress.Parse(ipAddress);
                IPHostEntry entry = Dns.GetHostEntry(adr);
                string[] aliases = entry.Aliases;

                string s = entry.HostName;
                if (aliases.Length > 0)
                {
                    // The host name followed by its aliases, e.g. "name aliases: a,b".
                    s = s + " aliases: " + string.Join(",", aliases);
                }
                return s;
            }
            catch (SocketException)
            {
                return "";
            }
            catch (FormatException)
            {
                return "";
            }
            catch (ArgumentNullException)
            {
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        ///     Checks wether a tcp-port is free or used by another process.
        /// </summary>
        /// <param name="port">
        ///     The port to check as an integer.
        /// </param>
        /// <returns>
        ///     true if the port is free/useable, false if the port is used by a different process/service.
        /// </returns>
        public static bool IsFreePort(int port)
        {
            return IsFreePort(port, null);
        }

        /// <summary>
        ///     Checks wether a tcp-port is free or used by another process.
        /// </summary>
        /// <param name="port">
        ///     The port to check as an integer.
        /// </param>
        /// <param name="ip"> </param>
        /// <returns>
        ///     true if the port is free/useable, false if the port is used by a different process/service.
        /// </returns>
        public static bool IsFreePort(int port, IPAddress ip)
        {
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] ipEndPoints = ipGlobalProperties.GetActiveTcpListeners();
            // Mono lists every TCP socket as a listener (also TIME_WAIT and established ones); its connection list
            // tells the states, so an endpoint listed there counts only in the Listen state.
            TcpConnectionInformation[] connections = ipGlobalProperties.GetActiveTcpConnections();
            foreach (IPEndPoint endPoint in ipEndPoints)
            {
                // An endpoint missing from the connection list still counts as a listener; one
                // that is listed counts only when some entry for it is in the Listen state.
                if (Array.Exists(connections, c => c.LocalEndPoint.Equals(endPoint)) &&
                    !Array.Exists(connections, c => c.LocalEndPoint.Equals(endPoint) && c.State == TcpState.Listen))
                {
                    continue;
                }
                // The address must be equal: a listener bound to IPAddress.Any does not equal a
                // specific ip, so it does not make the port taken here.
                if (ip != null && endPoint.Address.Equals(ip) && endPoint.Port == port)
                {
                    return false;
                }
                // Without an ip, a listener on any local address makes the port taken.
                if (ip == null && endPoint.Port == port)
                {
                    return false;
                }
            }
            return true;
        }

        public static int FindFreeDynamicPort(IPAddress add, int desiredPort)
        {
            if (IsFreePort(desiredPort, add))
            {
                return desiredPort;
            }
            var r = new Random();
            // 16383 is the number of ports Random.Next can draw here; draws are random, so ports
            // can repeat and some may never be tried before -1 is returned.
            for (int i = 0; i < 16383; i++)
            {
                // The upper bound of Random.Next is exclusive, so 65535 itself is never drawn.
                int p = r.Next(49152, 65535);
                if (IsFreePort(p, add))
                {
                    return p;
                }
            }
            return -1;
        }
    }
}
