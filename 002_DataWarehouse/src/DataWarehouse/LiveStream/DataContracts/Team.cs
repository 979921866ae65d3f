using System.Runtime.Serialization;

namespace DataWarehouse.LiveStream.DataContracts
{
    /// <summary>
        ///     Contains information about a team involved in the game.
        /// </summary>
        [DataContract]
        public class Team
        {
            /// <summary>
            ///     Gets or sets an identifier that represents the home or away team.
            /// </summary>
            /// <remarks>
            ///     This service does not perform any validation on the <see cref="TeamNumber"/> value. It is left to the service consumers to interpret its
            ///     meaning.
            /// </remarks>
            [DataMember(IsRequired = true, Name = "teamNumber")]
            public int TeamNumber { get; set; }

            /// <summary>
            ///     Gets or sets the team’s competition statistics.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "competitionStatistics")]
            public TeamStatistics CompetitionStatistics { get; set; }

            /// <summary>
            ///     Gets or sets the team’s conference statistics.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "conferenceStatistics")]
            public TeamStatistics ConferenceStatistics { get; set; }

            /// <summary>
            ///     Gets or sets the team’s details.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "detail")]
            public Detail Detail { get; set; }

            /// <summary>
            ///     Gets or sets the team’s players.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "players")]
            public Player[] Players { get; set; }

            /// <summary>
            ///     Gets or sets the team’s officials.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "teamOfficials")]
            public TeamOfficial[] Officials { get; set; }
        }
}
