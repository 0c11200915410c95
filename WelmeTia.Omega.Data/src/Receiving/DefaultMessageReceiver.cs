/*
 * Handles one incoming byte batch from start to finish. It hands the raw bytes to any observers,
 * splits them into typed messages with the parser, decides the request kind from which message
 * types are present, and passes the messages to the processor registered for that kind. The
 * processor's responses are framed back into bytes, one array per message, and this happens
 * lazily. An unrecognised kind, or a kind with no processor, yields null rather than an empty
 * sequence, so callers must check for null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using log4net;
using WelmeTia.Omega.Data.Infrastructure.Enumerations;
using WelmeTia.Omega.Data.Infrastructure.Interfaces;
using WelmeTia.Omega.Data.Infrastructure.Models;
using WelmeTia.Omega.Data.Protocol;

namespace WelmeTia.Omega.Data.Receiving
{
    /// <summary>
    /// Message Receiver per default
    /// </summary>
    public class DefaultMessageReceiver : IMessageReceiver
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DefaultMessageReceiver));

        /// <summary>
        /// This is the size of the scratch buffer used to ASCII-encode a response type or payload.
        /// A type or payload longer than this many characters makes GetBytes throw, because the
        /// destination buffer is too small.
        /// </summary>
        private const int BufferSize = 8192;

        /// <summary>
        /// A batch is recognised as a results request only when a StartTransferOfRanking message
        /// and a RaceIdentification message are both present in it.
        /// </summary>
        private static readonly HashSet<string> ResultsMessageTypes = new HashSet<string>(new [] { ReceivedMessageType.StartTransferOfRanking, ReceivedMessageType.RaceIdentification }); // ATTENTION: Keep in same order as categories where the type is included
        private static readonly HashSet<string> ProgramOfCompetitionMessageTypes = new HashSet<string>(new [] { ReceivedMessageType.RequestProgramOfCompetition });
        private static readonly HashSet<string> StartlistMessageTypes = new HashSet<string>(new [] { ReceivedMessageType.RequestStartlist });

        private readonly IMessageParser _parser;
        /// <summary>
        /// Keyed by each processor's RequestType. ToDictionary throws if two processors share a
        /// request type, so only one processor per kind can be registered.
        /// </summary>
        private readonly Dictionary<OsvRequestType, IMessageProcessor> _processors;
        private readonly IConfiguration _configuration;
        private readonly IMessageObserver[] _observers;

        /// <summary>
        /// Message Receiver
        /// Implémentation par défaut.
        /// </summary>
        /// <param name="parser">Implémantation du Message Parser</param>
        /// <param name="processors">Implémentantion de message processors</param>
        /// <param name="configuration">Implémentation de configuration</param>
        public DefaultMessageReceiver(IMessageParser parser, IEnumerable<IMessageProcessor> processors, IConfiguration configuration, IEnumerable<IMessageObserver> observers = null)
        {
            if (parser == null)
                throw new ArgumentNullException("parser");
            if (processors == null)
                throw new ArgumentNullException("processors");
            if (configuration == null)
                throw new ArgumentNullException("configuration");

            _parser = parser;
            _processors = processors.ToDictionary(k => k.RequestType);
            _configuration = configuration;
            // Null when no observers are given, in which case the observer loop is skipped.
            _observers = observers == null ? null : observers.ToArray();
        }

        public IEnumerable<byte[]> ReceiveAndRespond(byte[] messageBytes)
        {
            if (messageBytes == null)
                throw new ArgumentNullException("messageBytes");

            // Observers see the raw bytes before parsing, so forwarding happens even for unknown
            // or discarded requests; an observer's failure is logged and the request still runs.
            if (_observers != null)
            {
                for (var i = 0; i < _observers.Length; i++)
                {
                    try
                    {
                        _observers[i].Observe(messageBytes);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Message observer failed", ex);
                    }
                }
            }

            // ToArray runs the parser's lazy sequence once, because both GetRequestType and the
            // processor walk the messages.
            var receivedMessages = _parser.ParseMessages(messageBytes).ToArray();
            var requestType = GetRequestType(receivedMessages);
            if (!requestType.HasValue)
            {
                if (_configuration.LogUnknownRequests)
                    LogUnknownRequest(receivedMessages);
                return null;
            }

            IMessageProcessor processor;
            if (_processors.TryGetValue(requestType.Value, out processor))
            {
                var responseMessages = processor.ProcessMessages(receivedMessages);
                // A null from the processor means there is no reply, and it is passed on as null.
                if (responseMessages == null)
                    return null;
                // The returned sequence is lazy, so framing runs only as the caller enumerates it.
                return TransformResponseMessageToBytes(responseMessages);
            }

            // Unknown requests and requests which do not have a processor will be ignored
            Log.WarnFormat("There is no message processor for {0}. No action was performed, messages were discarded.", requestType);
            return null;
        }

        /// <summary>
        /// Type de tableu de messages
        /// </summary>
        /// <param name="receivedMessages">tableau de messages à analyser</param>
        /// <returns>Type de requêtes</returns>
        private static OsvRequestType? GetRequestType(ReceivedMessage[] receivedMessages)
        {
            // The checks run in this order, so Results takes precedence over ProgramOfCompetition,
            // which takes precedence over StartList. For example, a batch holding both results
            // types and a program request is treated as Results.
            if (ContainsAllMessageTypes(receivedMessages, ResultsMessageTypes))
                return OsvRequestType.Results;

            if (ContainsAllMessageTypes(receivedMessages, ProgramOfCompetitionMessageTypes))
                return OsvRequestType.ProgramOfCompetition;

            if (ContainsAllMessageTypes(receivedMessages, StartlistMessageTypes))
                return OsvRequestType.StartList;

            return null;
        }

        private static void LogUnknownRequest(IEnumerable<ReceivedMessage> receivedMessages)
        {
            // Only the payloads are joined, with no separator, so the message types do not appear
            // in the log.
            Log.WarnFormat("Unable to find out request type from received messages. No action was performed, messages were discarded.\n{0}", string.Join(string.Empty, receivedMessages.Select(m => m.Payload)));
        }

        /// <summary>
        /// Counts distinct matching types, so for a two-type set two messages of the same type do
        /// not match.
        /// </summary>
        private static bool ContainsAllMessageTypes(ReceivedMessage[] receivedMessages, HashSet<string> containedTypes)
        {
            // Example: with the results set and messages [RaceIdentification, X,
            // StartTransferOfRanking], the found set reaches one at the first message, stays at
            // one, and reaches two at the third, which returns true. An empty message array
            // returns false.
            var foundTypes = new HashSet<string>();
            for (var i = 0; i < receivedMessages.Length; i++)
            {
                if (containedTypes.Contains(receivedMessages[i].Type))
                    foundTypes.Add(receivedMessages[i].Type);

                if (foundTypes.Count == containedTypes.Count)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Transforme un tableau de message en tableau de bytes
        /// </summary>
        /// <param name="responseMessages">Tableau de messages à transformer</param>
        /// <returns>tableau de bytes</returns>
        private IEnumerable<byte[]> TransformResponseMessageToBytes(IEnumerable<ResponseMessage> responseMessages)
        {
            using (var ms = new MemoryStream())
            {
                // The buffer is reused across messages. Each GetBytes call writes from index 0 and
                // returns the byte count, which limits the Write to the current text.
                var buffer = new byte[BufferSize];
                var length = 0;
                foreach (var m in responseMessages)
                {
                    // A null response is skipped and produces no frame.
                    if (m == null)
                        continue;

                    // Frame layout: SoH, DC3, the ASCII type, STX, the ASCII payload if there is
                    // one, then EoT.
                    ms.WriteByte(MessageEncoding.SoH);
                    ms.WriteByte(MessageEncoding.DC3);
                    length = Encoding.ASCII.GetBytes(m.Type, 0, m.Type.Length, buffer, 0);
                    ms.Write(buffer, 0, length);
                    ms.WriteByte(MessageEncoding.STX);
                    if (m.Payload != null)
                    {
                        length = Encoding.ASCII.GetBytes(m.Payload, 0, m.Payload.Length, buffer, 0);
                        ms.Write(buffer, 0, length);
                    }
                
                    ms.WriteByte(MessageEncoding.EoT);
                    ms.Seek(0, SeekOrigin.Begin);
                    // ToArray copies the whole stream regardless of its position, giving a fresh
                    // array for each message.
                    yield return ms.ToArray();

                    // Emptying the stream after yielding lets the next message start clean.
                    // Because this is an iterator, the MemoryStream is disposed only when
                    // enumeration ends or the enumerator is disposed.
                    ms.SetLength(0);
                }
            }
        }
    }
}
