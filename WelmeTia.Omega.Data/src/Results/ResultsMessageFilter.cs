using System;
using System.Collections.Generic;
using System.Linq;
using WelmeTia.Omega.Data.Infrastructure.Interfaces;
using WelmeTia.Omega.Data.Infrastructure.Models;

namespace WelmeTia.Omega.Data.Results
{
    /// <summary>
    /// Lets through only the message types the results processor handles; all others are dropped
    /// before grouping.
    /// </summary>
    public class ResultsMessageFilter : IMessageFilter
    {
        static readonly HashSet<string> WantedMessageTypes = new HashSet<string>
        {
            "DVSNR", "DVRCC", "DVRCF", "DVRCS", "DVRFC", "DVRWM",
        };

        public IEnumerable<ReceivedMessage> FilterUnwantedMessages(IEnumerable<ReceivedMessage> messagesToFilter)
        {
            if (messagesToFilter == null)
            {
                throw new ArgumentNullException("messagesToFilter");
            }

            // Filtering is deferred and runs each time the result is enumerated.
            return messagesToFilter.Where(m => WantedMessageTypes.Contains(m.Type));
        }
    }
}
