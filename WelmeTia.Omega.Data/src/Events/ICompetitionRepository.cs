/*
 * Source of competition data: the full race program, and one race's header together with its start
 * list.
 */
using System.Collections.Generic;
using WelmeTia.Omega.Data.Models.Events;

namespace WelmeTia.Omega.Data.Events
{
    public interface ICompetitionRepository
    {
        IEnumerable<CompetitionProgramItem> GetProgramOfCompetition();
        IEnumerable<StartListItem> GetStartList(int eventId, out CompetitionProgramItem programItem);
    }
}
