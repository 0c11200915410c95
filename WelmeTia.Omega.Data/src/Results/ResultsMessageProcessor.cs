/*
 * Turns a stream of received timing messages into event results, stores them and forwards the
 * processed rows to remote receivers. ProcessMessages filters the messages, and
 * GetResultsFromReceivedMessages lazily groups them into events. The parse helpers split
 * fixed-width payloads into competitor results and merge separately sent thousandths by place.
 * Each event is stored through a repository chosen by the configured data source type. Any rows
 * that come back go to the remote results sender and, when configured, the board sender.
 * ProcessMessages returns null rather than responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using WelmeTia.Omega.Data.Infrastructure.Enumerations;
using WelmeTia.Omega.Data.Infrastructure.Interfaces;
using WelmeTia.Omega.Data.Infrastructure.Models;
using WelmeTia.Omega.Data.Infrastructure.ResultMarks;
using WelmeTia.Omega.Data.Models;
using WelmeTia.Omega.Data.Models.Results;
using IConfiguration = WelmeTia.Omega.Data.Infrastructure.Interfaces.IConfiguration;

namespace WelmeTia.Omega.Data.Results
{
    public class ResultsMessageProcessor : IMessageProcessor
    {
        /// <summary>
        /// ThousandsCheckRegex detects a mark that already shows three decimals, such as 10.123.
        /// ThousandsReplaceRegex matches a dot and all the digits after it.
        /// </summary>
        private static readonly Regex ThousandsCheckRegex = new Regex(@"\.\d{3}", RegexOptions.Compiled);
        private static readonly Regex ThousandsReplaceRegex = new Regex(@"\.\d*", RegexOptions.Compiled);
        private readonly IMessageFilter _filter;
        private readonly IEventResultRepository _onlineAkResultRepository;
        private readonly IEventResultRepository _ak2ResultRepository;
        private readonly IRemoteResultsSender _remoteResultsSender;
        private readonly IRemoteBoardResultsSender _remoteBoardResultsSender;
        private readonly IConfiguration _configuration;
        private static readonly ILog Log = LogManager.GetLogger(typeof(ResultsMessageProcessor));

        /// <summary>
        /// remoteBoardResultsSender is not checked for null; when it is null, SendResultsToRemoteIp
        /// skips the board send.
        /// </summary>
        public ResultsMessageProcessor(IEventResultRepository onlineAkResultRepository, IEventResultRepository ak2ResultRepository, IMessageFilter filter, IRemoteResultsSender remoteResultsSender, IConfiguration configuration, IRemoteBoardResultsSender remoteBoardResultsSender)
        {
            if (onlineAkResultRepository == null)
            {
                throw new ArgumentNullException("onlineAkResultRepository");
            }

            if (ak2ResultRepository == null)
            {
                throw new ArgumentNullException("ak2ResultRepository");
            }

            if (filter == null)
            {
                throw new ArgumentNullException("filter");
            }

            if (remoteResultsSender == null)
            {
                throw new ArgumentNullException("remoteResultsSender");
            }

            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }

            _onlineAkResultRepository = onlineAkResultRepository;
            _ak2ResultRepository = ak2ResultRepository;
            _filter = filter;
            _remoteResultsSender = remoteResultsSender;
            _configuration = configuration;
            _remoteBoardResultsSender = remoteBoardResultsSender;
        }

        /// <summary>
        /// This constructor leaves the OnlineAk repository null, so an "OnlineAk", "Automatic" or
        /// unknown data source type gives a null repository, and such an event result is logged
        /// and not stored.
        /// </summary>
        public ResultsMessageProcessor(IEventResultRepository ak2ResultRepository, IMessageFilter filter, IRemoteResultsSender remoteResultsSender, IConfiguration configuration, IRemoteBoardResultsSender remoteBoardResultsSender)
        {
            if (ak2ResultRepository == null)
            {
                throw new ArgumentNullException("ak2ResultRepository");
            }

            if (filter == null)
            {
                throw new ArgumentNullException("filter");
            }

            if (remoteResultsSender == null)
            {
                throw new ArgumentNullException("remoteResultsSender");
            }

            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }

            _ak2ResultRepository = ak2ResultRepository;
            _filter = filter;
            _remoteResultsSender = remoteResultsSender;
            _configuration = configuration;
            _remoteBoardResultsSender = remoteBoardResultsSender;
        }

        public OsvRequestType RequestType
        {
            get { return OsvRequestType.Results; }
        }

        public IEnumerable<ResponseMessage> ProcessMessages(IEnumerable<ReceivedMessage> messages)
        {
            if (messages == null)
            {
                throw new ArgumentNullException("messages");
            }

            // Filtering and grouping are both lazy, so the messages are enumerated once, as the
            // foreach below advances.
            var wantedMessages = _filter.FilterUnwantedMessages(messages);

            // An event whose identification could not be read comes back as null and is skipped
            // here.
            foreach (EventResult eventResult in GetResultsFromReceivedMessages(wantedMessages).Where(e => e != null))
            {
                if (_configuration.LogReceivedMessages)
                {
                    Log.InfoFormat("Processing event result {0}:\n{1}", eventResult.Identification, GetEventResultLogTable(eventResult));
                }

                var repository = GetResultRepository(eventResult);
                if (repository == null)
                {
                    Log.WarnFormat("No result repository for data source type '{0}'. Event result {1} was not stored.", _configuration.DataSourceType, eventResult.Identification);
                    continue;
                }

                // Passing SendRemote.IsEnabled asks the repository for processed rows only when
                // remote sending is on. Both senders are reached only when rows come back here, so
                // the board send also depends on this flag.
                var result = repository.Store(eventResult, _configuration.SendRemote.IsEnabled);

                if (result != null)
                {
                    var resultArr = result.ToArray();
                    if (resultArr.Length != 0)
                    {
                        // The timetable id of the first row is used for the whole batch.
                        SendResultsToRemoteIp(resultArr[0].TimeTableId, resultArr);
                        Log.InfoFormat("Sent processet results to {0}:{1}. Count = {2}", _configuration.SendRemote.RemoteIp, _configuration.SendRemote.RemotePort, result.Count);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// DataSourceType picks the repository. With Automatic, an identification of at most 4
        /// characters, such as "1234", goes to Ak2, while a longer or null one, such as "12345",
        /// goes to OnlineAk. Any unrecognised type falls back to OnlineAk with a warning.
        /// </summary>
        private IEventResultRepository GetResultRepository(EventResult eachEventResult)
        {
            if (_configuration.DataSourceType == DataSourceType.OnlineAk)
            {
                return _onlineAkResultRepository;
            }
            if (_configuration.DataSourceType == DataSourceType.Ak2)
            {
                return _ak2ResultRepository;
            }
            if (_configuration.DataSourceType == DataSourceType.Automatic)
            {
                if (eachEventResult.Identification != null && eachEventResult.Identification.Length <= 4)
                {
                    Log.InfoFormat("Using data source type 'Ak2' for shor event id {0}", eachEventResult.Identification);
                    return _ak2ResultRepository;
                }
                Log.InfoFormat("Using data source type 'onlineak' for shor event id {0}", eachEventResult.Identification);
                return _onlineAkResultRepository;
            }

            Log.WarnFormat("Unknown data source type '{0}'. Using default onlineak data source.", _configuration.DataSourceType);
            return _onlineAkResultRepository;
        }

        /// <summary>
        /// Exceptions from either sender are logged and swallowed, so one failed send does not stop
        /// later events. A failure in the main sender also skips the board send for that batch.
        /// </summary>
        private void SendResultsToRemoteIp(int timeTableId, IList<PersonalResult> processedResults)
        {
            try
            {
                _remoteResultsSender.SendResults(timeTableId, processedResults);

                if (_configuration.RemoteBoard != null && _configuration.RemoteBoard.IsEnabled && _remoteBoardResultsSender != null)
                {
                    _remoteBoardResultsSender.SendResults(timeTableId, processedResults);
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Failed to send remote results to {0}:{1}", _configuration.SendRemote.RemoteIp, _configuration.SendRemote.RemotePort), ex);
            }
        }

        /// <summary>
        /// Builds one line per competitor result for the info log; it is called only when
        /// LogReceivedMessages is on.
        /// </summary>
        private string GetEventResultLogTable(EventResult eventResult)
        {
            var logbuilder = new StringBuilder();
            foreach (CompetitorResult eachResult in eventResult.CompetitorResults)
            {
                logbuilder.AppendFormat("Lane: {0}, BIB: {1}, Mark: {2}, Delete: {3}", eachResult.Lane, eachResult.BIB, eachResult.Mark, eachResult.Delete);
                logbuilder.AppendLine();
            }
            return logbuilder.ToString();
        }

        /// <summary>
        /// Groups the message stream into events: a second DVSNR or a DVRFC closes the current
        /// event. Wind and thousands are cleared with the event, so a later event keeps only its
        /// own.
        /// </summary>
        private IEnumerable<EventResult> GetResultsFromReceivedMessages(IEnumerable<ReceivedMessage> receivedMessages)
        {
            // These buffers hold the open event; they are reused for every event and cleared only
            // after the consumer resumes past a yielded event.
            ReceivedMessage raceIdentificationMsg = null;
            var competitorResultMsgs = new List<ReceivedMessage>();
            var competitorResultThousandsMsgs = new List<ReceivedMessage>();
            string windspeed = null;

            // Messages after the last closing DVSNR or DVRFC are never yielded, because nothing
            // runs after the loop.
            foreach (var message in receivedMessages)
            {
                bool sendResults = false;

                if (message.Type == ReceivedMessageType.RaceIdentification)
                {
                    // A DVSNR with no open event only starts one; a DVSNR that arrives while an
                    // event is open closes that event first, under its own identification.
                    sendResults = raceIdentificationMsg != null;
                }

                // Wind belongs to the open event; a later wind message before the event closes
                // replaces an earlier one.
                if (message.Type == ReceivedMessageType.WindspeedResult)
                {
                    windspeed = ParseWindspeedResult(message.Payload);
                }

                // Results and deletions that arrive before any DVSNR are still collected, and they
                // go into the next event that is closed.
                if (message.Type == ReceivedMessageType.CompetitorResult || message.Type == ReceivedMessageType.DeleteResult)
                {
                    competitorResultMsgs.Add(message);
                }

                if (message.Type == ReceivedMessageType.CompetitorResultThousands)
                {
                    competitorResultThousandsMsgs.Add(message);
                }

                if (message.Type == ReceivedMessageType.EndOfRankingTransfer)
                {
                    sendResults = raceIdentificationMsg != null;
                }

                if (sendResults)
                {
                    // Yielding suspends the loop here, so the caller stores this event before the
                    // buffers are cleared below.
                    yield return GetEventOneResultFromReceivedMessages(raceIdentificationMsg, windspeed, competitorResultMsgs, competitorResultThousandsMsgs);
                    competitorResultMsgs.Clear();
                    competitorResultThousandsMsgs.Clear();
                    windspeed = null;
                    raceIdentificationMsg = null;
                }

                if (message.Type == ReceivedMessageType.RaceIdentification)
                {
                    // Started only after the open event, if any, has been sent above.
                    raceIdentificationMsg = message;
                }
            }
        }

        /// <summary>
        /// Thousands are parsed first so the competitor parse can look them up by place. A missing
        /// identification drops the whole event, and Distinct removes repeated results according to
        /// CompetitorResult's equality.
        /// </summary>
        private EventResult GetEventOneResultFromReceivedMessages(ReceivedMessage raceIdentificationMsg, string windspeed, IEnumerable<ReceivedMessage> competitorResultMsgs, IEnumerable<ReceivedMessage> competitorResultThousandsMsgs)
        {
            IDictionary<string, string> parsedCompetitorThousandsResults = ParseCompetitorThousandsResults(competitorResultThousandsMsgs);

            IEnumerable<CompetitorResult> competitorResults = ParseCompetitorResults(competitorResultMsgs, parsedCompetitorThousandsResults);

            string eventIdentification = ParseEventIdentification(raceIdentificationMsg);

            if (eventIdentification == null)
            {
                Log.WarnFormat("Failed to process event result with identification '{0}'.", raceIdentificationMsg.Payload);
                return null;
            }

            // ReSharper disable once PossibleMultipleEnumeration
            return new EventResult(eventIdentification, windspeed, competitorResults.Distinct());
        }

        /// <summary>
        /// Payloads are fixed-width. A delete is 7 characters, with BIB in 0-4 and lane in 5-6. A
        /// result is 22 characters, with place in 0-2, BIB in 3-7, lane in 8-9 and mark in 10-21.
        /// Every field is trimmed, and other lengths are skipped without a log entry.
        /// </summary>
        private IEnumerable<CompetitorResult> ParseCompetitorResults(IEnumerable<ReceivedMessage> competitorResultMsgs, IDictionary<string, string> parsedCompetitorThousandsResults)
        {
            foreach (ReceivedMessage message in competitorResultMsgs)
            {
                if (message.Payload == null)
                {
                    continue;
                }

                // A delete gives a result with no place or mark and the delete flag set.
                if (message.Type == ReceivedMessageType.DeleteResult && message.Payload.Length == 7)
                {
                    string bib = message.Payload.Substring(0, 5).Trim();
                    string lane = message.Payload.Substring(5, 2).Trim();
                    yield return new CompetitorResult(null, lane, bib, null, true);
                }
                else if (message.Type == ReceivedMessageType.CompetitorResult && message.Payload.Length == 22)
                {
                    string place = message.Payload.Substring(0, 3).Trim();
                    string bib = message.Payload.Substring(3, 5).Trim();
                    string lane = message.Payload.Substring(8, 2).Trim();
                    string mark = message.Payload.Substring(10, 12).Trim();

                    string thousandsForResult;
                    // Thousands are matched by trimmed place string, so competitors who share a
                    // place share one thousands entry.
                    if (parsedCompetitorThousandsResults.TryGetValue(place, out thousandsForResult))
                    {
                        if (ThousandsCheckRegex.IsMatch(mark))
                        {
                            Log.WarnFormat("Ignoring additional DVRCF thousands {0} for place {1} lane {2}. Mark already contains thousands {3}", thousandsForResult, place, lane, mark);
                        }
                        else if (thousandsForResult.StartsWith(".99") && thousandsForResult != ".990")
                        {
                            OnlineTime? resultTime = OnlineTime.Parse(mark);

                            if (!resultTime.HasValue)
                            {
                                Log.WarnFormat("Failed to parse mark {0} for place {1} lane {2}. No thousands will be imported!", mark, place, lane);
                            }
                            else
                            {
                                // Only the hours, minutes and seconds of the parsed mark are kept,
                                // so its own fraction is discarded before the second is taken off.
                                var timeSpan = new TimeSpan(resultTime.Value.Hours, resultTime.Value.Minutes, resultTime.Value.Seconds);
                                var timeSpanMinusOneSecond = timeSpan.Subtract(TimeSpan.FromSeconds(1));
                                var thousandFraction = Convert.ToInt32(thousandsForResult.Replace(".", string.Empty));
                                var correctedOnlineTime = new OnlineTime(timeSpanMinusOneSecond.Hours, timeSpanMinusOneSecond.Minutes, timeSpanMinusOneSecond.Seconds, thousandFraction);
                                mark = correctedOnlineTime.ToString();
                            }
                        }
                        else
                        {
                            // Otherwise the mark's decimal part is replaced by the thousands, so
                            // 10.12 with .123 gives 10.123. A mark with no dot is left unchanged.
                            mark = ThousandsReplaceRegex.Replace(mark, thousandsForResult);
                        }
                    }

                    // A result with no matching thousands entry keeps its mark exactly as
                    // received.
                    yield return new CompetitorResult(place, lane, bib, mark, false);
                }
            }
        }

        /// <summary>
        /// A thousands payload must be exactly 16 characters, with place in 0-2 and the thousands
        /// value from index 11 on, both trimmed. A later message for the same place overwrites an
        /// earlier one.
        /// </summary>
        private IDictionary<string, string> ParseCompetitorThousandsResults(IEnumerable<ReceivedMessage> competitorResultThousandsMsgs)
        {
            var places = new Dictionary<string, string>();

            foreach (ReceivedMessage message in competitorResultThousandsMsgs)
            {
                if (message.Payload == null)
                {
                    continue;
                }

                if (message.Payload.Length != 16)
                {
                    Log.WarnFormat("Discarded thousands result - Length should be 16 characters but length is {0}. Payload: {1}", message.Payload.Length, message.Payload);
                    continue;
                }

                string place = message.Payload.Substring(0, 3).Trim();
                string thousands = message.Payload.Substring(11).Trim();
                places[place] = thousands;
            }

            return places;
        }

        /// <summary>
        /// A configured TestEventIdentification replaces every event's identification, even when
        /// the payload is null.
        /// </summary>
        private string ParseEventIdentification(ReceivedMessage eventIdentificationMsg)
        {
            if (_configuration.TestEventIdentification != null)
            {
                return _configuration.TestEventIdentification;
            }

            if (eventIdentificationMsg.Payload == null)
            {
                return null;
            }

            return eventIdentificationMsg.Payload.Trim();
        }

        /// <summary>
        /// Wind text is normalised by removing plus signs, spaces and m/s and turning commas into
        /// dots, so "+1,2 m/s" becomes "1.2". A minus sign is kept.
        /// </summary>
        private string ParseWindspeedResult(string payload)
        {
            if (payload == null)
            {
                return null;
            }

            return payload.Replace("+", string.Empty).Replace(" ", string.Empty).Replace(",", ".").Replace("m/s", string.Empty).Trim();
        }
    }
}
