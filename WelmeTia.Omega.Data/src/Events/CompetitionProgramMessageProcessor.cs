/*
 * Builds the reply to a program-of-competition request. It reads every program item from the
 * repository and yields a race count, then two fixed-width lines per race, then an end marker. The
 * received messages are only checked for null. Because the method is an iterator, that check and
 * the repository query both run on the first enumeration, not at the call. The two per-race
 * builders are public and static so the start-list reply can reuse the same race header layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelmeTia.Omega.Data.Infrastructure.Enumerations;
using WelmeTia.Omega.Data.Infrastructure.Interfaces;
using WelmeTia.Omega.Data.Infrastructure.Models;
using WelmeTia.Omega.Data.Models.Events;
using Configuration = WelmeTia.Omega.Data.Infrastructure.Interfaces.IConfiguration;

namespace WelmeTia.Omega.Data.Events
{
    public class CompetitionProgramMessageProcessor : IMessageProcessor
    {
        private readonly Configuration _configuration;
        private readonly ICompetitionRepository _competitionRepository;

        public CompetitionProgramMessageProcessor(Configuration configuration, ICompetitionRepository competitionRepository)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            if (competitionRepository == null) throw new ArgumentNullException(nameof(competitionRepository));
            _configuration = configuration;
            _competitionRepository = competitionRepository;
        }

        public OsvRequestType RequestType => OsvRequestType.ProgramOfCompetition;

        public IEnumerable<ResponseMessage> ProcessMessages(IEnumerable<ReceivedMessage> messages)
        {
            if (messages == null) throw new ArgumentNullException(nameof(messages));


            var programItems = _competitionRepository.GetProgramOfCompetition();

            // The count and the loop below each walk programItems, so the sequence must give the
            // same items both times for the count to match the lines that follow.
            yield return GetNumberOfRacesMessage(programItems.Count());

            foreach (var eachItem in programItems)
            {
                yield return GetCompetitionProgramItemMessage(eachItem);
                yield return GetCompetitionProgramItemAdditionalMessage(eachItem);
            }

            yield return GetProgramOfCompetitionEnd();
        }

        private ResponseMessage GetNumberOfRacesMessage(int numberOfRaces)
        {
            // Right-aligned in six characters, for example 12 becomes "    12". A longer number is
            // not cut and widens the field.
            return new ResponseMessage(ResponseMessageType.NumberOfRaces, numberOfRaces.ToString().PadLeft(6));
        }

        private ResponseMessage GetProgramOfCompetitionEnd()
        {
            // The end marker carries no payload.
            return new ResponseMessage(ResponseMessageType.ProgramOfCompetitionEndOfText, null);
        }


        /// <summary>
        /// The fields are laid out as an id left-aligned in 8, a distance right-aligned in 7, a
        /// literal "M", a title padded to 50 and a sponsor padded to 25. Padding sets only a
        /// minimum, so an over-long field shifts later columns. Title must be non-null, while a
        /// null Sponsor becomes blanks. For example, id 12 and distance 100 start the line as "12
        /// " + "    100" + "M".
        /// </summary>
        public static ResponseMessage GetCompetitionProgramItemMessage(CompetitionProgramItem eachItem)
        {
            string idEvent = eachItem.IDEvent.ToString().PadRight(8);
            string distance = eachItem.Distance.ToString().PadLeft(7);
            string title = eachItem.Title.PadRight(50);
            string sponsor = (eachItem.Sponsor??string.Empty).PadRight(25);

            return new ResponseMessage(ResponseMessageType.IdentificationCompleteOfACourse, idEvent + distance + "M" + title + sponsor);
        }

        public static ResponseMessage GetCompetitionProgramItemAdditionalMessage(CompetitionProgramItem eachItem)
        {
            var idEvent = eachItem.IDEvent.ToString().PadRight(8);
            // The line is the id padded to 8, nine spaces, then the 24-hour start time, for
            // example "12" padded to 8, nine spaces, then "14:05".
            var eventTime = eachItem.DateTime.ToString("HH:mm");

            return new ResponseMessage(ResponseMessageType.IdentificationCompleteOfACourseAdditional, $"{idEvent}         {eventTime}");
        }
    }
}
