namespace WelmeTia.Omega.Data.Infrastructure.Interfaces
{
    using System.Collections.Generic;

    /// <summary>
    /// This interface represent API for receiving messages.
    /// </summary>
    public interface IMessageReceiver
    {
        /// <summary>
        /// Returns the encoded responses to send back, one byte array each.
        /// </summary>
        IEnumerable<byte[]> ReceiveAndRespond(byte[] messageBytes);
    }
}
