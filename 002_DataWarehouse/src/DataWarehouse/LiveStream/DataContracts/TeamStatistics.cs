using System.Runtime.Serialization;

namespace DataWarehouse.LiveStream.DataContracts
{
    /// <summary>
        ///     Contains statistics about a team’s performance to date.
        /// </summary>
        [DataContract]
        public class TeamStatistics
        {
            /// <summary>
            ///     Gets or sets the team's number of wins.
            /// </summary>
            [DataMember(Name = "sWins")]
            public int Wins { get; set; }

            /// <summary>
            ///     Gets or sets the teams number of draws.
            /// </summary>
            /// <remarks>
            ///     If the competition does not have draws, award this field with a value of 0 for the team and the competition details (points for win, points
            ///     for draw, points for bonus win and points for beaten bonus conceded) can be further defined in a setup message for the given competition.
            /// </remarks>
            [DataMember(Name = "sDraws")]
            public int Draws { get; set; }

            /// <summary>
            ///     Gets or sets the team's number of losses.
            /// </summary>
            [DataMember(Name = "sLosses")]
            public int Losses { get; set; }
        }
}
