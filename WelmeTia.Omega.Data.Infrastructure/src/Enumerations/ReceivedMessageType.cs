/*
 * Named string constants for the five-character message type codes; comparing a code means
 * matching the whole string, since several codes share a prefix.
 */
namespace WelmeTia.Omega.Data.Infrastructure.Enumerations
{
    /// <summary>
    /// Five-character type codes for messages received from the device.
    /// </summary>
    public static class ReceivedMessageType
    {
        public const string RaceIdentification = "DVSNR";

        /// <summary>
        /// This code, CompetitorResultThousands and DeleteResult all begin with "DVRC" and differ
        /// only in their last letter, so a check on the first four characters alone cannot tell
        /// them apart.
        /// </summary>
        public const string CompetitorResult = "DVRCC";

        public const string CompetitorResultThousands = "DVRCF";

        public const string DeleteResult = "DVRCS";

        public const string StartTransferOfRanking = "DVRDC";

        public const string EndOfRankingTransfer = "DVRFC";

        public const string RequestProgramOfCompetition = "DVHRP";

        public const string RequestStartlist = "DVHRS";

        public const string WindspeedResult = "DVRWM";
    }
}
