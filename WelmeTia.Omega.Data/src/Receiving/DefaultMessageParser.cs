using System;
using System.Collections.Generic;
using System.Text;
using WelmeTia.Omega.Data.Infrastructure.Models;
using WelmeTia.Omega.Data.Protocol;

namespace WelmeTia.Omega.Data.Receiving
{
    /// <summary>
    /// Parser des messages envoyés par l'informatique arbitrage
    /// </summary>
    public class DefaultMessageParser : Infrastructure.Interfaces.IMessageParser
    {
        /// <summary>
        /// Convertit un tableau de bytes en collection de message
        /// </summary>
        /// <param name="allMessagesBytes">tableau de bytes à convertir</param>
        /// <returns>collection de messages</returns>
        public IEnumerable<ReceivedMessage> ParseMessages(byte[] allMessagesBytes)
        {
            // Splits the buffer into frames starting at byte 1 and ending at byte 4; data after
            // the last complete frame is dropped.
            if (allMessagesBytes == null)
                throw new ArgumentNullException("messageBytes");

            int? lastStopIndex = 0;
            int? stopIndex = 0;
            while (true)
            {
                // Searching from the previous stop byte is fine since that position holds 4, not
                // 1.
                lastStopIndex = GetStartIndex(allMessagesBytes, lastStopIndex.Value);
                if (!lastStopIndex.HasValue)
                    yield break;

                stopIndex = GetStopIndex(allMessagesBytes, lastStopIndex.Value);
                if (!stopIndex.HasValue)
                    yield break;

                var message = GetReceivedMessage(allMessagesBytes, lastStopIndex.Value, stopIndex.Value);
                yield return message;
            
                lastStopIndex = stopIndex;
            }
        }

        /// <summary>
        /// Retourne la position de début du prochain message dans le tableau de bytes
        /// </summary>
        /// <param name="allMessagesBytes">tableau de bytes à analyser</param>
        /// <param name="lastStopIndex">Position de fin du message</param>
        private static int? GetStartIndex(byte[] allMessagesBytes, int lastStopIndex)
        {
            // A start byte in the last position cannot begin a frame with content, so it stops the
            // scan.
            if (lastStopIndex + 1 >= allMessagesBytes.Length)
                return null;

            for (var i = lastStopIndex; i < allMessagesBytes.Length; i++)
            {
                if (allMessagesBytes[i] == MessageEncoding.SoH)
                    return i;    
            }

            return null;
        }

        /// <summary>
        /// Retourne la position de fin du prochain message dans le tableau de bytes
        /// </summary>
        /// <param name="allMessagesBytes">tableau de bytes à analyser</param>
        /// <param name="startIndex">Position de début du message</param>
        private static int? GetStopIndex(byte[] allMessagesBytes, int startIndex)
        {
            // An unterminated final frame ends the sequence without yielding it.
            if (startIndex + 1 >= allMessagesBytes.Length)
                return null;

            for (var i = startIndex; i < allMessagesBytes.Length; i++)
            {
                if (allMessagesBytes[i] == MessageEncoding.EoT)
                    return i;
            }

            return null;
        }

        /// <summary>
        /// Frame layout: start byte, one byte, 5-byte type at offset 2, one byte, payload from
        /// offset 8 up to the stop byte. E.g. start 0 and stop 20 gives a 12-byte payload.
        /// </summary>
        private ReceivedMessage GetReceivedMessage(byte[] allMessagesBytes, int startIndex, int endIndex)
        {
            const int offsetToStartOfPayload = 8;
            const int messageTypeLength = 5;

            // Frames too short for a payload give a null payload; the type is still read and
            // throws if the frame runs past the buffer end.
            var payloadLength = (endIndex - (startIndex + offsetToStartOfPayload));
            var messageType = Encoding.ASCII.GetString(allMessagesBytes, startIndex + 2, messageTypeLength);
            var payloadString = payloadLength <= 0 ? null : Encoding.ASCII.GetString(allMessagesBytes, startIndex + offsetToStartOfPayload, payloadLength);

            return new ReceivedMessage(messageType, payloadString);
        }
    }
}
