/*
 * Sends processed personal results as UDP datagrams to each configured board endpoint. Results
 * become tab-separated UTF-8 rows, one per line, framed between an STX byte and an ETX byte with
 * no length or id header. Endpoints are built once in the constructor from RemoteIp and
 * RemotePort, and only when the configuration is enabled at that moment. SendResults checks
 * IsEnabled again on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using WelmeTia.Omega.Data.Infrastructure.Interfaces;
using WelmeTia.Omega.Data.Models.Results;

namespace WelmeTia.Omega.Data.Results
{
    public class RemoteBoardResultsSender : IRemoteBoardResultsSender
    {
        // ReSharper disable InconsistentNaming
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        // ReSharper restore InconsistentNaming
        private const char RESULT_COL_SEPARATOR = '\t';
        private const char RESULT_ROW_SEPARATOR = '\n';

        private readonly IRemoteBoardConfiguration _config;
        private readonly UdpClient _udpClient;
        private readonly IPEndPoint[] _remoteEndpoints;

        public RemoteBoardResultsSender(IRemoteBoardConfiguration config, UdpClient udpClient)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (udpClient == null)
            {
                throw new ArgumentNullException("udpClient");
            }

            _config = config;
            _udpClient = udpClient;

            if (config.IsEnabled)
            {
                // If the configuration is disabled here or RemoteIp is null, _remoteEndpoints
                // stays null and SendResults never sends, even if IsEnabled later becomes true.
                _remoteEndpoints = config.RemoteIp?.Select(ip => new IPEndPoint(ip, config.RemotePort)).ToArray();
            }
        }

        /// <summary>
        /// timeTableId is not written into this frame.
        /// </summary>
        public void SendResults(int timeTableId, IList<PersonalResult> results)
        {
            if (results == null || !_config.IsEnabled) return;

            var personalResults = FormatPersonalResults(results);

            // Two extra bytes hold the framing. For example, 30 result bytes give a 32-byte
            // message with STX at index 0, the results at 1 to 30 and ETX at 31.
            byte[] rawMsg = new byte[personalResults.Length + 2];
            rawMsg[0] = STX;
            // The pinned loop copies the UTF-8 results into rawMsg starting at index 1; fixed
            // keeps both arrays in place during the copy.
            unsafe
            {
                fixed (byte* rawMsgPtr = rawMsg, personalResultsPtr = personalResults)
                {
                    var pos = rawMsgPtr + 1;    // pos = &rawMsg[1]
                    for (int i = 0; i < personalResults.Length; i++)
                    {
                        pos[i] = personalResultsPtr[i]; // *(pos + i) = personalResults[i]
                    }
                }
            }
            rawMsg[rawMsg.Length - 1] = ETX;

            if (_remoteEndpoints != null)
            {
                for (int i = 0; i < _remoteEndpoints.Length; i++)
                {
                    // The same byte array goes to each endpoint in turn; an exception from Send
                    // propagates and leaves later endpoints unsent.
                    _udpClient.Send(rawMsg, rawMsg.Length, _remoteEndpoints[i]);
                }
            }
        }

        private byte[] FormatPersonalResults(IList<PersonalResult> results)
        {
            StringBuilder sb = new StringBuilder(1024);

            // Each row has 14 fields, each followed by a tab, in the order below. Country and its
            // tab are added only when Country is not null, so rows can differ in field count. An
            // empty list gives an empty payload, and the frame is then just STX and ETX.
            for (int i = 0; i < results.Count; i++)
            {
                PersonalResult result = results[i];
                sb.Append(result.PersonalId);
                sb.Append(RESULT_COL_SEPARATOR);
                sb.Append(result.Place);
                sb.Append(RESULT_COL_SEPARATOR);
                sb.Append(result.BIB);
                sb.Append(RESULT_COL_SEPARATOR);
                sb.Append(result.ClubOrCountry);
                sb.Append(RESULT_COL_SEPARATOR);
                sb.Append(result.FirstName);
                sb.Append(RESULT_COL_SEPARATOR);
                sb.Append(result.LastName);
                sb.Append(RESULT_COL_SEPARATOR);
                sb.Append(result.Lane);
                sb.Append(RESULT_COL_SEPARATOR);
                sb.Append(result.Born);
                sb.Append(RESULT_COL_SEPARATOR);
                sb.Append(result.Result);
                sb.Append(RESULT_COL_SEPARATOR);
                sb.Append(result.Points);
                sb.Append(RESULT_COL_SEPARATOR);
                sb.Append(result.Reaction);
                sb.Append(RESULT_COL_SEPARATOR);
                sb.Append(result.Qualify);
                sb.Append(RESULT_COL_SEPARATOR);
                sb.Append(result.Record);
                sb.Append(RESULT_COL_SEPARATOR);
                sb.Append(result.RelayMembers);
                sb.Append(RESULT_COL_SEPARATOR);
                if (result.Country != null)
                {
                    sb.Append(result.Country);
                    sb.Append(RESULT_COL_SEPARATOR);
                }
                sb.Append(RESULT_ROW_SEPARATOR);
            }

            return Encoding.UTF8.GetBytes(sb.ToString());
        }
    }
}
