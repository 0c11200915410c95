using System;
using PrireNix.Database;

namespace WelmeTia.Omega.Data.Models.Events
{
    /// <summary>
    /// Modèle représentant l'item d'un programme de compétition
    /// </summary>
    public class CompetitionProgramItem
    {
        /// <summary>
        /// Identification de l'épreuve
        /// </summary>
        [Column]
        public int IDEvent { get; set; }
        /// <summary>
        /// Date & Heure de l'épreuve
        /// </summary>
        [Column]
        public DateTime DateTime { get; set; }
        /// <summary>
        /// Distance de l'épreuve ou le code de centaine de l'épreuve
        /// </summary>
        [Column]
        public int Distance { get; set; }
        /// <summary>
        /// Description de l'épreuve
        /// </summary>
        [Column]
        public string Title { get; set; }
        /// <summary>
        /// Sponsor de l'épreuve
        /// </summary>
        [Column]
        public string Sponsor { get; set; }
        /// <summary>
        /// Jour de l'épreuve (entre 1 et 10)
        /// </summary>
        [Column]
        public int Day { get; set; }
    }
}
