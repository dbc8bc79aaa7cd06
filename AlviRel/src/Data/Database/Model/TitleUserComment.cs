/*
 * Each row is one user note on a title, linked by its string TitleId; only the Guid key is unique,
 * so several notes may share a title.
 */
using SQLite;
using System;

namespace AlviRel.Data.Database.Model
{
    /// <summary>
    /// Anmerkungen/Bemerkungen des Anwenders, verbunden mit einem TitleId
    /// </summary>
    public class TitleUserComment
    {
        #region Primary Key
        
        /// <summary>
        /// Primary key
        /// </summary>
        [PrimaryKey]
        public Guid Id { get; set; } = Guid.NewGuid();

        #endregion Primary Key

        #region Properties

        /// <summary>
        /// Indexed so notes can be looked up by title quickly.
        /// </summary>
        [Indexed]
        public string TitleId { get; set; }

        public string UserComment { get; set; }

        public int? Position { get; set; }

        #endregion Properties

    }
}
