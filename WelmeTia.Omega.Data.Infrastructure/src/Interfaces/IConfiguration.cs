/*
 * Read-only view of the service settings: listen port and timing, logging switches, data-source
 * and Ak2 connection values, and the three optional forwarding targets. DefaultConfiguration
 * implements it with private setters, so consumers cannot change the settings.
 */
namespace WelmeTia.Omega.Data.Infrastructure.Interfaces
{
    public interface IConfiguration
    {
        string DataConnectionString { get; }

        int TcpListenPort { get; }

        int TcpReadDelay { get; }

        int CheckAlivePeriod { get; }

        bool LogReceivedMessages { get; }

        bool LogResponseMessages { get; }

        bool LogUnknownRequests { get; }

        string DataSourceType { get; }

        string Ak2Port { get; }

        string Ak2ServerIp { get; }

        bool Ak2Debug { get; }

        ISendRemoteConfiguration SendRemote { get; }

        IRemoteBoardConfiguration RemoteBoard { get; }

        IUDPForwarderConfiguration UdpForwarder { get; }

        string TestEventIdentification { get; }
    }
}
