/*
 * Five-letter response type codes kept as string constants, so they compare directly with the
 * string Type of ResponseMessage. Codes for races and courses start with HTP, and codes for
 * competitors and start lists start with HTS.
 */
namespace WelmeTia.Omega.Data.Infrastructure.Enumerations
{
    public static class ResponseMessageType
    {
        public const string NumberOfRaces = "HTPNR";

        public const string NumberOfCompetitors = "HTSNC";

        public const string ProgramOfCompetitionEndOfText = "HTPET";

        public const string IdentificationCompleteOfACourse = "HTPIT";

        public const string IdentificationCompleteOfACourseAdditional = "HTPIE";

        public const string StartListEnd = "HTSET";

        public const string IdentificationOfACompetitor = "HTSIC";

        public const string AdditionalInformationOfACompetitor = "HTSIE";
    }
}
