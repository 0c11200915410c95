// Part of the stand-ins in stubs/ (not the real AK2 web service or SQL Server): the one
// competition both of them serve, read from competition.json.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Stubs
{
    internal class Competition
    {
        /// <summary>Marks that stand for a status instead of a result, in AK2's code order (1 to 4).</summary>
        public static readonly string[] Statuses = { "DNS", "DNF", "DQ", "NM" };

        public List<CompetitionEvent> Events { get; set; }

        public static string DefaultPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "competition.json"); }
        }

        public static Competition Load(string path)
        {
            return JsonConvert.DeserializeObject<Competition>(File.ReadAllText(path));
        }
    }

    internal class CompetitionEvent
    {
        public int Id { get; set; }
        public string CameraId { get; set; }
        public int DisciplineType { get; set; }
        public DateTime DateTime { get; set; }
        public int Distance { get; set; }
        public string Title { get; set; }
        public string Sponsor { get; set; }
        public int Day { get; set; }
        public List<Competitor> Competitors { get; set; }
    }

    internal class Competitor
    {
        public int Id { get; set; }
        public string Bib { get; set; }
        public int Lane { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Nation { get; set; }
        public string Club { get; set; }
        public string TvName { get; set; }
    }
}
