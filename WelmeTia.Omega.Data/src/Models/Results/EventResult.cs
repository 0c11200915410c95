using System.Collections.Generic;

namespace WelmeTia.Omega.Data.Models.Results
{
    /// <summary>
    /// Modèle représentant le résultat d'une épreuve
    /// </summary>
    public class EventResult
    {
        /// <summary>
        /// Identification de l'épreuvre
        /// </summary>
        public string Identification { get; private set; }
        /// <summary>
        /// Mesure du vent (peut être null)
        /// </summary>
        public string Wind { get; private set; }
        /// <summary>
        /// Liste des résultats de compétiteur pour l'épreuve
        /// </summary>
        public IEnumerable<CompetitorResult> CompetitorResults { get; private set; }
        /// <summary>
        /// Constructeur
        /// </summary>
        /// <param name="identification">Identification de l'épreuvre</param>
        /// <param name="wind">Mesure du vent (peut être null)</param>
        /// <param name="competitorResults">Liste des résultats de compétiteur pour l'épreuve</param>
        public EventResult(string identification, string wind, IEnumerable<CompetitorResult> competitorResults)
        {
            Identification = identification;
            // Blank or whitespace-only wind is stored as null, so consumers only need to check for
            // null.
            Wind = string.IsNullOrWhiteSpace(wind) ? null : wind;
            CompetitorResults = competitorResults;
        }
    }
}
