/*
 * Enable flag, target addresses and one shared port for remote sending.
 */
namespace WelmeTia.Omega.Data.Infrastructure.Interfaces
{
    using System.Net;

    public interface ISendRemoteConfiguration
    {
        bool IsEnabled { get; }

        IPAddress[] RemoteIp { get; }

        int RemotePort { get; }
    }
}
