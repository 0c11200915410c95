/*
 * Copies each raw incoming message to every configured UDP endpoint while forwarding is enabled.
 * The endpoint list is read once at construction, but the enabled flag is checked on each call, so
 * toggling it takes effect without rebuilding the observer.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using WelmeTia.Omega.Data.Infrastructure.Interfaces;

namespace WelmeTia.Omega.Data.Observers
{
    public class UDPForwarderObserver : IMessageObserver
    {
        private readonly IUDPForwarderConfiguration _configuration;
        private readonly IPEndPoint[] _endpoints;
        private readonly UdpClient _udpClient;

        public UDPForwarderObserver(IConfiguration configuration)
        {
            if (configuration == null)
                throw new ArgumentNullException("configuration");

            _configuration = configuration.UdpForwarder;
            _endpoints = _configuration.Endpoints.ToArray();
            _udpClient = new UdpClient();
        }

        public void Observe(byte[] messageBytes)
        {
            if (messageBytes == null || !_configuration.IsEnabled)
                return;

            for (int i = 0; i < _endpoints.Length; i++)
            {
                // Send is synchronous and one UdpClient serves all endpoints, so an exception on
                // one endpoint stops the sends to the remaining ones for that message.
                _udpClient.Send(messageBytes, messageBytes.Length, _endpoints[i]);
            }
        }
    }
}
