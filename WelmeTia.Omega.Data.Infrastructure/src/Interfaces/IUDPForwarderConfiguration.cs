/*
 * Enable flag and the address-and-port targets for UDP forwarding.
 */
namespace WelmeTia.Omega.Data.Infrastructure.Interfaces
{
    using System.Collections.Generic;
    using System.Net;

    public interface IUDPForwarderConfiguration
    {
        bool IsEnabled { get; }

        IEnumerable<IPEndPoint> Endpoints { get; }
    }
}
