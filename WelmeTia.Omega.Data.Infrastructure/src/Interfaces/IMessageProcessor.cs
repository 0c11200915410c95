namespace WelmeTia.Omega.Data.Infrastructure.Interfaces
{
    using System.Collections.Generic;

    using WelmeTia.Omega.Data.Infrastructure.Enumerations;
    using WelmeTia.Omega.Data.Infrastructure.Models;

    /// <summary>
    /// This interface represent API for processing received messages.
    /// </summary>
    public interface IMessageProcessor
    {
        /// <summary>
        /// Request kind this processor answers.
        /// </summary>
        OsvRequestType RequestType { get; }

        /// <summary>
        /// Turns received messages into responses, which may be none.
        /// </summary>
        IEnumerable<ResponseMessage> ProcessMessages(IEnumerable<ReceivedMessage> messages);
    }
}
