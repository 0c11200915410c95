/*
 * Sends one event's camera results to an AK2 web API and can read the processed standings back.
 * Store drops the competitor rows marked for deletion, turns the rest into a JSON array and posts
 * it to an import URL keyed by the event's Identification, with wind as an optional header. Only
 * when the caller asks and the post succeeds does it fetch results. That takes two GET calls in a
 * fixed order: the discipline list is searched for the entry whose cameraId equals the
 * Identification, then that discipline's results are read and mapped to PersonalResult objects.
 * The checked failures give null rather than an empty list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using log4net;
using Newtonsoft.Json.Linq;
using WelmeTia.Omega.Data.Infrastructure.Interfaces;
using WelmeTia.Omega.Data.Models.Results;
using WelmeTia.Omega.Data.Rest;
using WelmeTia.Omega.Data.Utils;

namespace WelmeTia.Omega.Data.Results
{
    public class Ak2EventResultRepository : IEventResultRepository
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ResultsMessageProcessor));
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Built once in the constructor from the address and port settings, so later changes to
        /// those settings are not seen by this client.
        /// </summary>
        private readonly WebApiClient _apiClient;

        public Ak2EventResultRepository(IConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }
            _configuration = configuration;

            // GetApiBaseUrl reads _configuration, so this line must come after the assignment
            // above.
            _apiClient = new WebApiClient(GetApiBaseUrl());
        }

        /// <summary>
        /// Returns null when eventResult is null, when getProcessedResults is false, when the post
        /// does not report Success, or when reading the processed results throws. Otherwise it
        /// returns whatever GetProcessedResults gives, which can itself be null.
        /// </summary>
        public IList<PersonalResult> Store(EventResult eventResult, bool getProcessedResults)
        {
            if (eventResult == null)
            {
                Log.WarnFormat("Cannot store event results, got null argument in method Store(eventResult, getProcessedResults)");
                return null;
            }

            // Identification is used twice: here as the import path segment, and later as the
            // cameraId that is matched against the discipline list.
            var relativeUrl = string.Format("data/import-camera-results/{0}", eventResult.Identification);

            var headers = new NameValueCollection();
            // The wind header is sent only when Wind has text; a null or empty value sends no
            // header at all.
            if (!string.IsNullOrEmpty(eventResult.Wind))
            {
                headers.Add("wind", eventResult.Wind);
            }

            var payload = GetStoreRequestPayload(eventResult.CompetitorResults);
            if (_configuration.Ak2Debug)
            {
                Log.InfoFormat("AK2 POST Store results to URL {0}. Wind: {1} Payload: {2}", eventResult, eventResult.Wind, payload);
            }
            var apiResult = _apiClient.PostJson(relativeUrl, payload, headers, _configuration.Ak2Debug);

            // Unauthorized responses are logged even when debug logging is off.
            if (_configuration.Ak2Debug || apiResult.StatusCode == HttpStatusCode.Unauthorized)
            {
                Log.InfoFormat("AK2 POST RESULT Store results. Status = {0}, Message = {1}, Payload = {2}", apiResult.StatusCode, apiResult.ErrorMessage, apiResult.GetRawStringResponse());
            }

            if (!getProcessedResults || apiResult.ResultType != WebApiResultType.Success)
            {
                return null;
            }

            // Only the follow-up read is inside this try; an exception thrown while building the
            // payload or while posting reaches the caller.
            try
            {
                if (_configuration.Ak2Debug)
                {
                    Log.InfoFormat("Get processed results for cameraId = {0}", eventResult.Identification);
                }

                return GetProcessedResults(eventResult.Identification);
            }
            catch (Exception exception)
            {
                Log.Error("AK2 Failed to get processed results", exception);

                return null;
            }
        }

        private string GetApiBaseUrl()
        {
            return string.Format("http://{0}:{1}/api", _configuration.Ak2ServerIp, _configuration.Ak2Port);
        }

        /// <summary>
        /// Rows with Delete set are left out. Each remaining row becomes {track, bib, order,
        /// result}; an empty Lane, BIB or Place becomes 0, and an empty Mark becomes JSON null. For
        /// example, Lane "3", BIB "", Place "1" and Mark "10.52" give {track:3, bib:0, order:1,
        /// result:"10.52"}. Non-numeric text in Lane, BIB or Place makes Convert.ToInt32 throw a
        /// FormatException.
        /// </summary>
        private JArray GetStoreRequestPayload(IEnumerable<CompetitorResult> competitorResults)
        {
            var validResults = competitorResults.Where(c => !c.Delete);

			var transformedResults = validResults.Select(c =>
			{
				var track = (!string.IsNullOrEmpty(c.Lane)) ? Convert.ToInt32(c.Lane) : 0;
				var bib = (!string.IsNullOrEmpty(c.BIB)) ? Convert.ToInt32(c.BIB) : 0;
				var order = (!string.IsNullOrEmpty(c.Place)) ? Convert.ToInt32(c.Place) : 0;
				var result = string.IsNullOrEmpty(c.Mark) ? null : c.Mark;

				return new { track = track, bib = bib, order = order, result = result };
			}
			).ToList();


            return JArray.FromObject(transformedResults);
        }

        /// <summary>
        /// Makes two GET calls in sequence. Returns null when no discipline matches the camera id
        /// or when the results call does not succeed; both cases are logged.
        /// </summary>
        private IList<PersonalResult> GetProcessedResults(string cameraId)
        {
            var disciplineId = GetDisciplineIdFromCameraId(cameraId);

            if (disciplineId == null)
            {
                return null;
            }
            // For example, disciplineId 42 gives
            // results/v3?onlyUnregistered=false&disciplineIds=[42].
            var relativeUrl = string.Format("results/v3?onlyUnregistered=false&disciplineIds=[{0}]", disciplineId);

            var apiResult = _apiClient.Get(relativeUrl, null, _configuration.Ak2Debug);
            if (apiResult.ResultType == WebApiResultType.Success)
            {
                var jsonResult = apiResult.GetJsonObject();

                return GetProcessedResultsFromJson(jsonResult, disciplineId.Value);
            }

            Log.InfoFormat("AK2 Failed to get processed results from cameraId = {3}, disciplineId = {4}. Status = {0}, Message = {1}, Payload = {2}",
                apiResult.StatusCode, apiResult.ErrorMessage, apiResult.GetRawStringResponse(), cameraId, disciplineId);

            return null;
        }

        /// <summary>
        /// Each record in the response's data array becomes one PersonalResult. A record is skipped
        /// when its converted result is empty: that is, when it has no known result type and its
        /// best result is "0", "00.00", "0.00", null or empty.
        /// </summary>
        private IList<PersonalResult> GetProcessedResultsFromJson(JObject jsonResult, int disciplineId)
        {
            var processedResults = new List<PersonalResult>();

            var jsonData = jsonResult["data"] as JArray;
            // If data is missing or is not an array, jsonData is null and this loop throws; Store
            // catches that and returns null.
            foreach (JObject eachRecord in jsonData)
            {
                // mark keeps the raw best result, with "0" blanked, and goes into Result2. Result
                // gets the converted text instead, so resultType 2 gives Result "DNF" whatever the
                // mark is.
                var mark = RemoveZeroString(eachRecord["bestResult"].Value<string>());
                var resultType = eachRecord["resultType"].Value<int?>();

                var realResults = Ak2ResultType.ConvertToRealResult(mark, resultType);
                var status = Ak2ResultType.ConvertToStatus(resultType);

                if (string.IsNullOrEmpty(realResults))
                {
                    continue;
                }

                // A missing or null flag counts as false.
                var isRelay = eachRecord["isRelay"].Value<bool?>() ?? false;
                var notSure = eachRecord["orderHelpEquality"].Value<bool?>() ?? false;

                var id = eachRecord["id"].Value<int>();
                var bib = RemoveZeroString(eachRecord["bib"].Value<string>());
                var clubAbbreviation = eachRecord["clubAbbreviation"].Value<string>();
                var order = RemoveZeroString(eachRecord["order"].Value<string>());
                // A tied place gets a trailing '=', so order "3" becomes "3=". An order of "0" is
                // already blank, so it becomes "=".
                if (notSure)
                {
                    order = string.Format("{0}=", order);
                }

                var firstName = string.Empty;
                var lastName = string.Empty;
                var relayMemberNames = string.Empty;
                var relayLabel = string.Empty;

                // For a relay, FirstName holds the club title, while LastName and RelayLabel both
                // hold the team label. RelayMembers is a comma-and-space list of the members, each
                // shown as an initial and last name.
                if (isRelay)
                {
                    firstName = eachRecord["clubTitle"].Value<string>();
                    lastName = relayLabel = eachRecord["relayTeamLabel"].Value<string>();
                    var relayMembers = GetStartListRelayMembersFromJson(eachRecord);
                    relayMemberNames = string.Join(", ", relayMembers);
                }
                else
                {
                    firstName = eachRecord["firstName"].Value<string>() ?? string.Empty;
                    lastName = eachRecord["lastName"].Value<string>() ?? string.Empty;
                }

                var firstMember = ((JArray)eachRecord["registrationMembers"]).First;
                // Country comes from the first registration member when there is one; otherwise it
                // falls back to the club abbreviation.
                var country = firstMember == null ? clubAbbreviation : firstMember["country"].Value<string>();

                // A track, score or reaction time that reads as exactly "0" becomes an empty
                // string.
                var lane = RemoveZeroString(eachRecord["track"].Value<string>());
                var points = RemoveZeroString(eachRecord["score"].Value<string>());
                var reaction = RemoveZeroString(eachRecord["reactionTime"].Value<string>());
                var record = eachRecord["record"].Value<string>();
                var qualify = eachRecord["qualify"].Value<string>();
                // Born is never filled from the response.
                var born = String.Empty;
                processedResults.Add(new PersonalResult
                {
                    PersonalId = id,
                    TimeTableId = disciplineId,
                    Place = order,
                    BIB = bib,
                    ClubOrCountry = clubAbbreviation,
                    FirstName = firstName,
                    LastName = lastName,
                    RelayMembers = relayMemberNames,
                    Lane = lane,
                    Result = realResults,
                    Points = points,
                    Reaction = reaction,
                    Record = record,
                    Country = country,
                    Qualify = qualify,
                    RelayLabel = relayLabel,
                    Result2 = mark,
                    Status = status,
                    Born = born
                });
            }

            return processedResults;
        }

        /// <summary>
        /// Requests the disciplines of the two types named in the query and returns the id of the
        /// first one whose cameraId equals cameraId under exact, case-sensitive string comparison.
        /// Returns null and logs when the call fails, when data is absent, or when nothing matches.
        /// </summary>
        private int? GetDisciplineIdFromCameraId(string cameraId)
        {
            var relativeUrl = "disciplines/?disciplineType=1&disciplineType=3";

            var apiResult = _apiClient.Get(relativeUrl, null, _configuration.Ak2Debug);
            if (apiResult.ResultType == WebApiResultType.Success)
            {
                var result = apiResult.GetJsonObject();

                var resultData = result["data"] as JArray;
                if (resultData != null)
                {
                    var disciplineData = resultData.FirstOrDefault(d => d.Value<string>("cameraId") == cameraId);
                    if (disciplineData != null)
                    {
                        return disciplineData.Value<int>("id");
                    }
                }
            }

            Log.InfoFormat("AK2 Failed to get discipline id from cameraId = {3}. Status = {0}, Message = {1}, Payload = {2}",
                apiResult.StatusCode, apiResult.ErrorMessage, apiResult.GetRawStringResponse(), cameraId);

            return null;
        }

        /// <summary>
        /// Formats each member as the first letter of the first name, a dot, a space, then the last
        /// name: first name "X" with last name "Y" gives "X. Y". An empty first name gives " Y",
        /// with a leading space.
        /// </summary>
        private static List<string> GetStartListRelayMembersFromJson(JObject eachRecord)
        {
            var list = new List<string>();

            var registrationMembers = (JArray) eachRecord["registrationMembers"];
            foreach (JObject member in registrationMembers)
            {
                var firstName = member["firstName"].Value<string>() ?? string.Empty;
                var lastName = member["lastName"].Value<string>() ?? string.Empty;

                list.Add(string.Format("{0} {1}", firstName.Length == 0 ? string.Empty : firstName.Substring(0, 1) + ".", lastName));
            }

            return list;
        }

        /// <summary>
        /// Only the exact string "0" is blanked; "00", "0.00" and null are returned unchanged.
        /// </summary>
        private static string RemoveZeroString(string value)
        {
            return value == "0" ? string.Empty : value;
        }
    }
}
