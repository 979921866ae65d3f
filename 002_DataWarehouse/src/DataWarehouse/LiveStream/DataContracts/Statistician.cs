using System.Runtime.Serialization;

namespace DataWarehouse.LiveStream.DataContracts
{
    /// <summary>
        ///     Contains detail information about a single statistician.
        /// </summary>
        /// <remarks>
        ///     Tracks a person that is associated with capturing the game action and is responsible for any in-game score changes.
        /// </remarks>
        [DataContract]
        public class Statistician
        {
            /// <summary>
            ///     Gets or sets the official first name.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "firstName")]
            public string FirstName { get; set; }

            /// <summary>
            ///     Gets or sets the official last name.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "familyName")]
            public string FamilyName { get; set; }

            /// <summary>
            ///     Gets or sets the statistician identification number (in the scoring system).
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "statisticianId")]
            public int StatisticianId { get; set; }

            /// <summary>
            ///     Gets or sets the type of statistician in the scoring system.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "statisticianType")]
            public StatisticianType StatisticianType { get; set; }
        }
}
