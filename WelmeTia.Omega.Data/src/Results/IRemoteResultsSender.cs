/*
 * Sends the personal results for one timetable id to a remote receiver.
 */
using System.Collections.Generic;
using WelmeTia.Omega.Data.Models.Results;

namespace WelmeTia.Omega.Data.Results
{
    public interface IRemoteResultsSender
    {
        void SendResults(int timeTableId, IList<PersonalResult> results);
    }
}
