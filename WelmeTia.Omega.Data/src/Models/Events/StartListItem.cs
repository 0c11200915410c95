using PrireNix.Database;

namespace WelmeTia.Omega.Data.Models.Events
{
    /// <summary>
    /// Modèle représentant l'item d'une liste de départs
    /// </summary>
    public class StartListItem
    {
        /// <summary>
        /// Identification du compétiteur
        /// </summary>
        [Column]
        public int CompetitorId { get; set; }
        /// <summary>
        /// Lane du compétiteur
        /// </summary>
        [Column]
        public int Lane { get; set; }
        /// <summary>
        /// BIB du comptiteur (Doit être utilisé comme identification du compétiteur)
        /// </summary>
        [Column]
        public string BIB { get; set; }
        /// <summary>
        /// Prénom du compétiteur
        /// </summary>
        [Column]
        public string FirstName { get; set; }
        /// <summary>
        /// Nom de famille du compétiteur
        /// </summary>
        [Column]
        public string LastName { get; set; }
        /// <summary>
        /// Nationalité du compétiteur
        /// </summary>
        [Column]
        public string Nation { get; set; }
        /// <summary>
        /// Nom à lire à la TV
        /// </summary>
        [Column]
        public string TVName { get; set; }
}
}
