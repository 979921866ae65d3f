using System.Collections.Generic;
using System.Runtime.Serialization;
using GeniusSports.LiveStats.DataWarehouse.LiveStream.DataContracts;

namespace DataWarehouse.LiveStream.DataContracts
{
    /// <summary>
    ///     Informs all systems about the match officials, team officials and players.
    /// </summary>
    [DataContract]
    public class OfficialsMessage : IdMessageBase
    {
        /// <summary>
        ///     Gets the list of <see cref="MatchOfficial"/>.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "matchOfficials")]
        public IList<MatchOfficial> Officials { get; set; }

        /// <summary>
        ///     Gets the list of <see cref="Statistician"/>.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "statisticians")]
        public IList<Statistician> Statisticians { get; set; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="OfficialsMessage"/> class.
        /// </summary>
        public OfficialsMessage()
        {
            // Lists are created up front so callers can add to them straight away; an empty list
            // is still written because only null counts as a default to omit.
            Statisticians = new List<Statistician>();
            Officials = new List<MatchOfficial>();
        }

        /// <summary>
        /// Fixed type tag for this message; the setter ignores any assigned value so deserializing
        /// never changes it.
        /// </summary>
        public override string Type { get { return "officials"; } set { } }
    }
}
