using System;
using System.Linq;
using System.Net;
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
            var remoteEndPoint = GetRemoteEndPoint(client);

            var state = tcpConnections.Where(x => x.LocalEndPoint.Equals(client.Client.LocalEndPoint)
                                                  && x.RemoteEndPoint.Equals(remoteEndPoint)).ToArray();

            return state.Length == 0
                ? null
                : (TcpState?)state[0].State;
        }

        /// <summary>
        /// Null when the remote end point cannot be read: the socket is closed, or its connection
        /// was reset where the runtime asks the system for the address on every read (Mono).
        /// </summary>
        public static IPEndPoint GetRemoteEndPoint(TcpClient client)
        {
            try
            {
                return (IPEndPoint)client.Client.RemoteEndPoint;
            }
            catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException)
            {
                return null;
            }
        }
    }
}
