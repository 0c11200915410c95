// Stand-in for the AK2 competition web service (not the real service): it serves, under /api on
// 127.0.0.1, only the calls that Ak2EventResultRepository makes, over the competition in
// stubs/competition.json, keeping the imported camera results in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class Ak2Server : IDisposable
    {
        private readonly Competition _competition;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Ranking> _rankings = new Dictionary<string, Ranking>();

        public Ak2Server(string competitionFile, int port)
        {
            _competition = Competition.Load(competitionFile);
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/api/", port));
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>The last ranking imported for a camera, or null.</summary>
        public Ranking GetRanking(string cameraId)
        {
            lock (_rankings)
            {
                Ranking ranking;
                return _rankings.TryGetValue(cameraId, out ranking) ? ranking : null;
            }
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                int status;
                JObject answer;
                try
                {
                    answer = Handle(context.Request, out status);
                }
                catch (Exception exception)
                {
                    status = 400;
                    answer = new JObject { ["message"] = exception.Message };
                }

                var body = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private JObject Handle(HttpListenerRequest request, out int status)
        {
            status = 200;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            const string importPath = "/api/data/import-camera-results/";

            if (request.HttpMethod == "POST" && path.StartsWith(importPath))
            {
                var cameraId = Uri.UnescapeDataString(path.Substring(importPath.Length));
                if (_competition.Events.All(e => e.CameraId != cameraId))
                {
                    status = 404;
                    return new JObject { ["message"] = "No discipline has camera id " + cameraId };
                }

                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                var rows = JArray.Parse(body).Select(r => new RankingRow
                {
                    Track = r.Value<int>("track"),
                    Bib = r.Value<int>("bib"),
                    Order = r.Value<int>("order"),
                    Result = r.Value<string>("result")
                }).ToList();

                lock (_rankings)
                {
                    _rankings[cameraId] = new Ranking { Wind = request.QueryString["wind"], Rows = rows };
                }

                return new JObject { ["imported"] = rows.Count };
            }

            if (request.HttpMethod == "GET" && path == "/api/disciplines")
            {
                var types = (request.QueryString.GetValues("disciplineType") ?? new string[0]).Select(int.Parse).ToArray();
                var disciplines = _competition.Events.Where(e => types.Contains(e.DisciplineType))
                    .Select(e => new JObject { ["id"] = e.Id, ["cameraId"] = e.CameraId, ["disciplineType"] = e.DisciplineType, ["title"] = e.Title });
                return new JObject { ["data"] = new JArray(disciplines) };
            }

            if (request.HttpMethod == "GET" && path == "/api/results/v3")
            {
                var ids = JArray.Parse(request.QueryString["disciplineIds"]).Values<int>().ToArray();
                var records = _competition.Events.Where(e => ids.Contains(e.Id)).SelectMany(GetResults);
                return new JObject { ["data"] = new JArray(records) };
            }

            status = 404;
            return new JObject { ["message"] = "No resource " + request.HttpMethod + " " + path };
        }

        private IEnumerable<JObject> GetResults(CompetitionEvent discipline)
        {
            var ranking = GetRanking(discipline.CameraId);
            if (ranking == null)
            {
                yield break;
            }

            foreach (var row in ranking.Rows)
            {
                var competitor = discipline.Competitors.FirstOrDefault(c => c.Bib == row.Bib.ToString()) ?? new Competitor();
                var status = Array.IndexOf(Competition.Statuses, row.Result);
                yield return new JObject
                {
                    ["id"] = competitor.Id,
                    ["bib"] = row.Bib,
                    ["order"] = row.Order,
                    ["orderHelpEquality"] = row.Order != 0 && ranking.Rows.Count(r => r.Order == row.Order) > 1,
                    ["track"] = row.Track,
                    ["bestResult"] = status < 0 ? row.Result : null,
                    ["resultType"] = status < 0 ? null : (int?)(status + 1),
                    ["isRelay"] = false,
                    ["firstName"] = competitor.FirstName,
                    ["lastName"] = competitor.LastName,
                    ["clubAbbreviation"] = competitor.Club,
                    ["clubTitle"] = competitor.Club,
                    ["relayTeamLabel"] = null,
                    ["registrationMembers"] = new JArray(new JObject
                    {
                        ["country"] = competitor.Nation,
                        ["firstName"] = competitor.FirstName,
                        ["lastName"] = competitor.LastName
                    }),
                    ["score"] = null,
                    ["reactionTime"] = null,
                    ["record"] = null,
                    ["qualify"] = null
                };
            }
        }
    }

    public class Ranking
    {
        public string Wind { get; set; }
        public List<RankingRow> Rows { get; set; }
    }

    public class RankingRow
    {
        public int Track { get; set; }
        public int Bib { get; set; }
        public int Order { get; set; }
        public string Result { get; set; }
    }
}
