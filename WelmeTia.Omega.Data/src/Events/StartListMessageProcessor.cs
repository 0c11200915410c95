/*
 * Answers a start-list request. It parses the first received message's payload as a race id, then
 * fetches that race's header and competitors. It yields a competitor count, the two race lines in
 * the program layout, one line per competitor plus an optional TV-name line, and an end marker. If
 * the id cannot be parsed, it logs a warning, yields a single null and stops. As an iterator, it
 * does all of this only when the result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using WelmeTia.Omega.Data.Infrastructure.Enumerations;
using WelmeTia.Omega.Data.Infrastructure.Interfaces;
using WelmeTia.Omega.Data.Infrastructure.Models;
using WelmeTia.Omega.Data.Models.Events;
using Configuration = WelmeTia.Omega.Data.Infrastructure.Interfaces.IConfiguration;

namespace WelmeTia.Omega.Data.Events
{
    public class StartListMessageProcessor : IMessageProcessor
    {
        private readonly Configuration _configuration;
        private readonly ICompetitionRepository _competitionRepository;

        public StartListMessageProcessor(Configuration configuration, ICompetitionRepository competitionRepository)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            if (competitionRepository == null) throw new ArgumentNullException(nameof(competitionRepository));
            _configuration = configuration;
            _competitionRepository = competitionRepository;
        }

        public OsvRequestType RequestType => OsvRequestType.StartList;
        
        public IEnumerable<ResponseMessage> ProcessMessages(IEnumerable<ReceivedMessage> messages)
        {
            // Only the first message is used, and any others are ignored.
            var eventIdentificationMsg = messages.FirstOrDefault();
            var eventIdentification = ParseEventIdentification(eventIdentificationMsg);
            // The id is null when there is no message, when the payload is null, or when the text
            // is not an integer.
            if (eventIdentification == null)
            {
                if (eventIdentificationMsg == null)
                {
                    Log.WarnFormat(
                        "Failed to process event result with identification. Identifier message is null.");
                }
                else
                {
                    // The argument is the message object itself, so the log shows its ToString
                    // form.
                    Log.WarnFormat(
                        "Failed to process event result with identification '{0}'. Will accept only integral event identification.", messages.FirstOrDefault());
                }
                // The caller gets one null element, not an empty sequence, and must allow for it.
                yield return null;
                yield break;
            }

            CompetitionProgramItem programItem;
            // The repository gives null when the procedure returns no second result set; that race
            // is answered as one with no competitors.
            var startListItems =_competitionRepository.GetStartList(eventIdentification.Value, out programItem) ?? Enumerable.Empty<StartListItem>();

            // The count covers competitors only. The optional TV-name lines below are not counted,
            // so more lines than the count may follow.
            yield return GetNumberOfCompetitorsMessage(startListItems.Count());
            yield return GetCompetitionProgramItemMessage(programItem);
            yield return GetCompetitionProgramItemAdditionalMessage(programItem);

            foreach (var eachItem in startListItems)
            {
                yield return GetStartListItemMessage(eachItem);
                // A TV-name line is added only when the name is non-empty.
                if (!string.IsNullOrEmpty(eachItem.TVName))
                {
                    yield return GetStartListAdditionalItemMessage(eachItem);
                }
            }

            yield return GetStartListEndMessage();
        }


        private ResponseMessage GetStartListItemMessage(StartListItem eachItem)
        {
            // The line is the lane right-aligned in 2, the bib right-aligned in 5, the last name,
            // then the first name, each exactly 15, and the nation exactly 25. For example, lane 3
            // and bib "101" give " 3  101". Lane and bib are not cut.
            string lane = eachItem.Lane.ToString().PadLeft(2, ' ');
            string bib = (eachItem.BIB ?? string.Empty).PadLeft(5, ' ');
            string firstName = (eachItem.FirstName ?? string.Empty).PadRight(15, ' ');
            string lastName = (eachItem.LastName ?? string.Empty).PadRight(15, ' ');
            string nation = (eachItem.Nation ?? string.Empty).PadRight(25, ' ');

            // Padding only sets a minimum, so these checks cut over-long values to the exact
            // column width.
            if (firstName.Length > 15)
            {
                firstName = firstName.Substring(0, 15);
            }

            if (lastName.Length > 15)
            {
                lastName = lastName.Substring(0, 15);
            }

            if (nation.Length > 25)
            {
                nation = nation.Substring(0, 25);
            }

            return new ResponseMessage(ResponseMessageType.IdentificationOfACompetitor, lane + bib + lastName + firstName + nation);
        }


        private ResponseMessage GetCompetitionProgramItemMessage(CompetitionProgramItem programItem)
        {
            return CompetitionProgramMessageProcessor.GetCompetitionProgramItemMessage(programItem);
        }

        private ResponseMessage GetCompetitionProgramItemAdditionalMessage(CompetitionProgramItem programItem)
        {
            return CompetitionProgramMessageProcessor.GetCompetitionProgramItemAdditionalMessage(programItem);
        }

        private ResponseMessage GetNumberOfCompetitorsMessage(int count)
        {
            return new ResponseMessage(ResponseMessageType.NumberOfCompetitors, count.ToString().PadLeft(3));
        }

        private ResponseMessage GetStartListEndMessage()
        {
            return new ResponseMessage(ResponseMessageType.StartListEnd, null);
        }

        private ResponseMessage GetStartListAdditionalItemMessage(StartListItem eachItem)
        {
            string lane = eachItem.Lane.ToString().PadLeft(2, ' ');
            string bib = (eachItem.BIB ?? string.Empty).PadLeft(5, ' ');
            // The TV name is never null here, because the caller checks it. It is cut to 50
            // characters but not padded.
            string tVName = eachItem.TVName;
            if(tVName.Length > 50)
            {
                tVName = tVName.Substring(0,50);
            }
            return new ResponseMessage(ResponseMessageType.AdditionalInformationOfACompetitor, lane + bib + tVName);
        }

        private int? ParseEventIdentification(ReceivedMessage eventIdentificationMsg)
        {
            if (eventIdentificationMsg?.Payload == null)
            {
                return null;
            }

            int eventId;
            // Trimming allows surrounding whitespace, so " 42 " gives 42, while "4.2" fails and
            // gives null.
            if (int.TryParse(eventIdentificationMsg.Payload.Trim(), out eventId))
            {
                return eventId;
            }

            return null;
        }

        /// <summary>
        /// One logger is shared by every instance.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(StartListMessageProcessor));
    }
}
