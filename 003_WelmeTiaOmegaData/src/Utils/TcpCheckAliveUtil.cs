using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace WelmeTia.Omega.Data.Utils
{
    public static class TcpCheckAliveUtil
    {
        /// <summary>
        /// Finds the connection in the system TCP table by matching both local and remote end
        /// points; returns null when no such entry exists, for example after the socket has been
        /// closed.
        /// </summary>
        public static TcpState? GetTcpConnectionState(TcpClient client)
        {
            var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            var tcpConnections = ipGlobalProperties.GetActiveTcpConnections();

            var state = tcpConnections.Where(x => x.LocalEndPoint.Equals(client.Client.LocalEndPoint)
                                                  && x.RemoteEndPoint.Equals(client.Client.RemoteEndPoint)).ToArray();

            return state.Length == 0
                ? null
                : (TcpState?)state[0].State;
        }
    }
}
