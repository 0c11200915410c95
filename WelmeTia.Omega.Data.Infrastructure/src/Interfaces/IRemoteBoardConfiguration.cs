/*
 * Enable flag, target addresses and port for the remote board.
 */
namespace WelmeTia.Omega.Data.Infrastructure.Interfaces
{
    using System.Net;

    public interface IRemoteBoardConfiguration
    {
        bool IsEnabled { get; }

        IPAddress[] RemoteIp { get; }

        int RemotePort { get; }
    }
}
