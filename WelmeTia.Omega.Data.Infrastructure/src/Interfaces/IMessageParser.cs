/*
 * Splits one raw byte buffer into a sequence of typed received messages.
 */
namespace WelmeTia.Omega.Data.Infrastructure.Interfaces
{
    using System.Collections.Generic;

    using WelmeTia.Omega.Data.Infrastructure.Models;

    public interface IMessageParser
    {
        IEnumerable<ReceivedMessage> ParseMessages(byte[] allMessagesBytes);
    }
}
