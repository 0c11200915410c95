/*
 * Sends processed personal results over UDP to each configured remote endpoint, one framed
 * datagram per endpoint. The frame is STX, a 4-byte payload length, the 4-byte timetable id, the
 * UTF-8 tab-separated result rows and then ETX. Endpoints are resolved in the constructor only
 * when the configuration is enabled at that moment. SendResults also returns early when the
 * configuration is disabled at call time.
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
    public class RemoteResultsSender : IRemoteResultsSender
    {
        // ReSharper disable InconsistentNaming
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        // ReSharper restore InconsistentNaming
        private const char RESULT_COL_SEPARATOR = '\t';
        private const char RESULT_ROW_SEPARATOR = '\n';

        private readonly ISendRemoteConfiguration _config;
        private readonly UdpClient _udpClient;
        private readonly IPEndPoint[] _remoteEndpoints;

        public RemoteResultsSender(ISendRemoteConfiguration config, UdpClient udpClient)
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
                // A null RemoteIp, or a configuration disabled at construction, leaves
                // _remoteEndpoints null, and nothing is ever sent.
                _remoteEndpoints = config.RemoteIp?.Select(ip => new IPEndPoint(ip, config.RemotePort)).ToArray();
            }
        }

        public void SendResults(int timeTableId, IList<PersonalResult> results)
        {
            if (results == null || !_config.IsEnabled) return;

            var personalResults = FormatPersonalResults(results);

            // BitConverter uses the machine's byte order, so on little-endian hardware a 300-byte
            // payload is written as 2C 01 00 00. The receiver must read both header fields in that
            // order.
            byte[] lengthBytes = BitConverter.GetBytes(personalResults.Length);
            byte[] timeTableIdBytes = BitConverter.GetBytes(timeTableId);

            // The total size is the payload plus 10 bytes: 1 STX, 4 length, 4 timetable id, the
            // results, then 1 ETX. A 300-byte payload therefore gives a 310-byte message.
            byte[] rawMsg = new byte[(sizeof(byte) * 2) /*STX + ETX*/ + sizeof(int)/*ResultTable length*/ + sizeof(int) /*TimeTable PK*/ + personalResults.Length /*Result table*/];

            rawMsg[0] = STX;
            rawMsg[1] = lengthBytes[0];
            rawMsg[2] = lengthBytes[1];
            rawMsg[3] = lengthBytes[2];
            rawMsg[4] = lengthBytes[3];
            rawMsg[5] = timeTableIdBytes[0];
            rawMsg[6] = timeTableIdBytes[1];
            rawMsg[7] = timeTableIdBytes[2];
            rawMsg[8] = timeTableIdBytes[3];
            unsafe
            {
                fixed (byte* rawMsgPtr = rawMsg, personalResultsPtr = personalResults)
                {
                    // The results start at index 9, right after STX and the two 4-byte fields, and
                    // end one byte before ETX.
                    var pos = rawMsgPtr + 9;    // pos = &rawMsg[9]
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
                    // An exception from Send propagates to the caller and leaves later endpoints
                    // unsent.
                    _udpClient.Send(rawMsg, rawMsg.Length, _remoteEndpoints[i]);
                }
            }
        }

        private byte[] FormatPersonalResults(IList<PersonalResult> results)
        {
            StringBuilder sb = new StringBuilder(1024);

            // Each row has 21 fields, each followed by a tab. They are the 14 board fields plus
            // personal, season and qualifying bests, relay label, status, start card type and a
            // second result. Country and its tab are appended only when Country is not null.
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
                sb.Append(result.PersonalBest);
                sb.Append(RESULT_COL_SEPARATOR);
                sb.Append(result.SeasonBest);
                sb.Append(RESULT_COL_SEPARATOR);
                sb.Append(result.QualifyBest);
                sb.Append(RESULT_COL_SEPARATOR);
                sb.Append(result.RelayLabel);
                sb.Append(RESULT_COL_SEPARATOR);
                sb.Append(result.Status);
                sb.Append(RESULT_COL_SEPARATOR);
                sb.Append(result.StartCardType);
                sb.Append(RESULT_COL_SEPARATOR);
                sb.Append(result.Result2);
                sb.Append(RESULT_COL_SEPARATOR);
                if (result.Country != null)
                {
                    sb.Append(result.Country);
                    sb.Append(RESULT_COL_SEPARATOR);
                }
                sb.Append(RESULT_ROW_SEPARATOR);
            }

            // The length header counts these UTF-8 bytes, not characters, so non-ASCII names make
            // it larger than the string length.
            return Encoding.UTF8.GetBytes(sb.ToString());
        }
    }
}
