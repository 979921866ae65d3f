using System.Runtime.Serialization;
using GeniusSports.LiveStats.Core.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DataWarehouse.LiveStream.DataContracts
{
   /// <summary>
        ///     Contains detail information about a single player (in the scoring system).
        /// </summary>
        [DataContract]
        public class Player : PersonInfo
        {
            /// <summary>
            ///     Gets or sets the player identification number (in the scoring system).
            /// </summary>
            [DataMember(IsRequired = true, Name = "pno")]
            public int PlayerId { get; set; }

            /// <summary>
            ///     Gets or sets the persons identification value/number (Registration system ID).
            /// </summary>
            /// <remarks>
            ///     This value is assigned by the integrator and uniquely identifies a person in Genius Sports systems.
            /// </remarks>
            [DataMember(EmitDefaultValue = false, Name = "personId")]
            public int PersonId { get; set; }

            /// <summary>
            ///     Gets or sets the player’s height.
            /// </summary>
            /// <remarks>Height expressed in meters.</remarks>
            [DataMember(EmitDefaultValue = false, Name = "height")]
            public double Height { get; set; }

            /// <summary>
            ///     Gets or sets the player’s playing position.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "playingPosition")]
            [JsonConverter(typeof(StringEnumConverter))]
            public PlayingPosition PlayingPosition { get; set; }

            /// <summary>
            ///     Gets or sets a value indicating whether the player is in the starting line-up.
            /// </summary>
            [DataMember(Name = "starter")]
            [JsonConverter(typeof(BooleanJsonConverter), BooleanJsonConverter.WriteStyle.TrueFalse)]
            public bool IsStarter { get; set; }

            /// <summary>
            ///     Gets or sets a value indicating whether the player is the team captain.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "captain")]
            [JsonConverter(typeof(BooleanJsonConverter), BooleanJsonConverter.WriteStyle.TrueFalse)]
            public bool IsCaptain { get; set; }

            /// <summary>
            ///     Gets or sets a value indicating whether the player is currently on the court.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "active")]
            [JsonConverter(typeof(BooleanJsonConverter), BooleanJsonConverter.WriteStyle.TrueFalse)]
            public bool IsOnCourt { get; set; }
        }
}
