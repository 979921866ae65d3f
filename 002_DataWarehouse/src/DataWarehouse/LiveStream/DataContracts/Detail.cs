using System.Runtime.Serialization;
using GeniusSports.LiveStats.Core.Serialization;
using Newtonsoft.Json;

namespace DataWarehouse.LiveStream.DataContracts
{
    /// <summary>Contains information about a team.</summary>
    [DataContract]
    public class Detail
    {
        /// <summary>
        ///     Gets or sets a unique identifier that represents the team.
        /// </summary>
        [DataMember(IsRequired = true, Name = "teamId")]
        public int TeamId { get; set; }

        /// <summary>
        ///     Gets or sets the full name of the team.
        /// </summary>
        [DataMember(IsRequired = true, Name = "teamName")]
        public string TeamName { get; set; } = string.Empty;

        /// <summary>
        ///     Gets or sets the team’s name.
        /// </summary>
        /// <remarks>
        ///     This service does not perform any validation on the <see cref="TeamNickname"/> value. It is left to the service consumers to interpret its
        ///     meaning.
        /// </remarks>
        [DataMember(EmitDefaultValue = false, Name = "teamNickname")]
        public string TeamNickname { get; set; }

        /// <summary>
        ///     Gets or sets the unique code that represents the team (typically the competition league code).
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "teamCode")]
        public string TeamCode { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether the game is an exhibition game.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "isExhibition")]
        [JsonConverter(typeof(BooleanJsonConverter), BooleanJsonConverter.WriteStyle.TrueFalse)]
        public bool IsExhibition { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether the team is the home or away competitor.
        /// </summary>
        /// <remarks>
        ///     isHomeCompetitor is only used for games that are at neutral venues or otherwise have no home team. If isNeutralVenue is false, the
        ///     isHomeCompetitor field can be omitted and will be ignored.
        /// </remarks>
        [DataMember(Name = "isHomeCompetitor", EmitDefaultValue = false)]
        [JsonConverter(typeof(BooleanJsonConverter), BooleanJsonConverter.WriteStyle.TrueFalse)]
        public bool? IsHomeCompetitor { get; set; }
    }
}
