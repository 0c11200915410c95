/*
 * Keeps only the message types that results processing handles: race identification, competitor
 * results with and without thousands, deleted results, end of ranking transfer and wind speed.
 * Every other type is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelmeTia.Omega.Data.Infrastructure.Enumerations;
using WelmeTia.Omega.Data.Infrastructure.Interfaces;
using WelmeTia.Omega.Data.Infrastructure.Models;

namespace WelmeTia.Omega.Data.Results
{
    public class ResultsMessageFilter : IMessageFilter
    {
        static readonly HashSet<string> WantedMessageTypes = new HashSet<string>
        {
            ReceivedMessageType.RaceIdentification, ReceivedMessageType.CompetitorResult, ReceivedMessageType.CompetitorResultThousands, ReceivedMessageType.DeleteResult, ReceivedMessageType.EndOfRankingTransfer, ReceivedMessageType.WindspeedResult,
        };

        public IEnumerable<ReceivedMessage> FilterUnwantedMessages(IEnumerable<ReceivedMessage> messagesToFilter)
        {
            if (messagesToFilter == null)
            {
                throw new ArgumentNullException("messagesToFilter");
            }

            // The result is lazy, so messages are tested only when it is enumerated. Types are
            // matched with the set's default string comparer, which is exact and case-sensitive.
            return messagesToFilter.Where(m => WantedMessageTypes.Contains(m.Type));
        }
    }
}
