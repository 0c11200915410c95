using PrireNix.Database;

namespace WelmeTia.Omega.Data.Models.Results
{
    /// <summary>
    /// modèle d'un résultat personnel
    /// </summary>
    public class PersonalResult
    {
        /// <summary>
        /// Id personnel du coureur
        /// </summary>
        [Column]
        public int PersonalId { get; set; }
        /// <summary>
        /// id de l'épreuve
        /// </summary>
        [Column]
        public int TimeTableId { get; set; }
        /// <summary>
        /// Place du coureur
        /// </summary>
        [Column]
        public string Place { get; set; }
        /// <summary>
        /// BIB du coureur
        /// </summary>
        [Column]
        public string BIB { get; set; }
        /// <summary>
        /// club ou pays du coureur
        /// </summary>
        [Column]
        public string ClubOrCountry { get; set; }
        /// <summary>
        /// pays du coureur
        /// </summary>
        public string Country { get; set; }
        /// <summary>
        /// Prénom du coureur
        /// </summary>
        [Column]
        public string FirstName { get; set; }
        /// <summary>
        /// Nom de famille du coureur
        /// </summary>
        [Column]
        public string LastName { get; set; }
        /// <summary>
        /// Lane du coureur
        /// </summary>
        [Column]
        public string Lane { get; set; }
        /// <summary>
        /// Date de naissance du coureur
        /// </summary>
        [Column]
        public string Born { get; set; }
        /// <summary>
        /// Résultats du coureur
        /// </summary>
        [Column]
        public string Result { get; set; }
        /// <summary>
        /// Points du coureur
        /// </summary>
        [Column]
        public string Points { get; set; }
        /// <summary>
        /// Temps de réaction du coureur
        /// </summary>
        [Column]
        public string Reaction { get; set; }
        /// <summary>
        /// Temps de qualification du coureurs
        /// </summary>
        [Column]
        public string Qualify { get; set; }
        /// <summary>
        /// NR, RP
        /// </summary>
        [Column]
        public string Record { get; set; }
        /// <summary>
        /// Noms des coureurs dans le relai (pour les relais)
        /// </summary>
        [Column]
        public string RelayMembers { get; set; }
        /// <summary>
        /// Meilleur temps personnel du coureur
        /// </summary>
        [Column]
        public string PersonalBest { get; set; }
        /// <summary>
        /// Meilleur temps de la saison du coureur
        /// </summary>
        [Column]
        public string SeasonBest { get; set; }
        /// <summary>
        /// Meilleur temps de qualification du coureur
        /// </summary>
        [Column]
        public string QualifyBest { get; set; }
        /// <summary>
        /// Label du relai
        /// </summary>
        [Column]
        public string RelayLabel { get; set; }
        /// <summary>
        /// Status du coureur
        /// </summary>
        [Column]
        public string Status { get; set; }
        /// <summary>
        /// Type de fiche de départ
        /// </summary>
        [Column]
        public int? StartCardType { get; set; }
        /// <summary>
        /// Résultats du compétiteur (seconde jambe d'un relay)
        /// </summary>
        [Column]
        public string Result2 { get; set; }
    }
}
