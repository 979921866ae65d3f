using System.Runtime.Serialization;

namespace DataWarehouse.LiveStream.DataContracts
{
    /// <summary>
        ///     Contains information about the playing periods in the game.
        /// </summary>
        [DataContract]
        public class Periods
        {
            /// <summary>
            ///     Gets or sets the period number.
            /// </summary>
            [DataMember(Name = "number")]
            public int Number { get; set; }

            /// <summary>
            ///     Gets or sets the length of the period in minutes.
            /// </summary>
            [DataMember(Name = "length")]
            public int LengthInMinutes { get; set; }

            /// <summary>
            ///     Gets or sets the number of timeouts allowed in the period.
            /// </summary>
            [DataMember(Name = "numberOfTimeoutsAllowed")]
            public int NumberOfTimeoutsAllowed { get; set; }

            /// <summary>
            ///     Gets or sets the number of substitutions allowed in the period.
            /// </summary>
            [DataMember(Name = "numberOfSubstitutionsAllowed")]
            public int NumberOfSubstitutionsAllowed { get; set; }
        }
}
