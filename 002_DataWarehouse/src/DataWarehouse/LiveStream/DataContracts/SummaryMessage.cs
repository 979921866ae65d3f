using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using GeniusSports.LiveStats.Core.Serialization;
using GeniusSports.LiveStats.DataWarehouse.LiveStream.DataContracts;
using Newtonsoft.Json;

namespace DataWarehouse.LiveStream.DataContracts
{
    /// <summary>
    ///     Defines the summary data of the playing event.
    /// </summary>
    [DataContract]
    [DebuggerDisplay("Type: {Type}, MessageId: {MessageId}")]
    public class SummaryMessage : IdMessageBase
    {
        /// <summary>
        /// Serialized under "type" and fixed to "summary"; any incoming value is dropped by the
        /// empty setter.
        /// </summary>
        [DataMember(Name = "type")]
        public override string Type { get { return "summary"; } set { } }

        /// <summary>
        ///     Gets or sets the time (in UTC) of the game (actual).
        /// </summary>
        [DataMember(Name = "timeActual")]
        [JsonConverter(typeof(UtcDateTimeConverter))]
        public DateTime TimeActualUtc { get; set; }

        /// <summary>
        ///     Gets or sets the close time (in UTC) of the game (actual).
        /// </summary>
        [DataMember(Name = "timeEndActual")]
        [JsonConverter(typeof(UtcDateTimeConverter))]
        public DateTime TimeEndActualUtc { get; set; }

        /// <summary>
        ///     Gets or sets the total duration of the game (in minutes).
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "duration")]
        public int DurationInMinutes { get; set; }

        /// <summary>
        ///     Gets or sets the actual duration of the game (in minutes).
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "durationActual")]
        public int DurationActualInMinutes { get; set; }

        /// <summary>
        ///     Gets or sets the temperature (in degrees celsius) at the game location.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "temperature")]
        public int TemperatureInDegreesCelsius { get; set; }

        /// <summary>
        ///     Gets or sets the number of people in attendance at the game.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "attendance")]
        public int Attendance { get; set; }
    }
}
