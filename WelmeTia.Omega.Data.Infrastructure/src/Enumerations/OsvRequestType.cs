/*
 * Request kinds a message processor reports through its RequestType property.
 */
namespace WelmeTia.Omega.Data.Infrastructure.Enumerations
{
    public enum OsvRequestType
    { 
        Results,
        CompetitorDescription,
        ProgramOfCompetition,
        StartList
    }
}
