/*
 * Takes parsed messages and returns the ones to keep, dropping unwanted ones.
 */
namespace WelmeTia.Omega.Data.Infrastructure.Interfaces
{
    using System.Collections.Generic;

    using WelmeTia.Omega.Data.Infrastructure.Models;

    public interface IMessageFilter
    {
        IEnumerable<ReceivedMessage> FilterUnwantedMessages(IEnumerable<ReceivedMessage> messagesToFilter);
    }
}
