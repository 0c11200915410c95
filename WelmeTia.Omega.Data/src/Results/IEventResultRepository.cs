/*
 * Stores an event result and returns personal results, with a flag passed to the store.
 */
using System.Collections.Generic;
using WelmeTia.Omega.Data.Models.Results;

namespace WelmeTia.Omega.Data.Results
{
    public interface IEventResultRepository
    {
        IList<PersonalResult> Store(EventResult eventResult, bool getProcessedResults);
    }
}
