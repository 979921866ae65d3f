using System.Collections.Generic;
using System.Runtime.Serialization;
using GeniusSports.LiveStats.DataWarehouse.LiveStream.DataContracts;

namespace DataWarehouse.LiveStream.DataContracts
{
    /// <summary>
    ///     Informs all systems about the basic details of the game.
    /// </summary>
    [DataContract]
    // ReSharper disable once InconsistentNaming
    public class TeamsMessage : IdMessageBase
    {
        /// <summary>
        /// Always reports "teams"; the empty setter only lets serializers assign the property.
        /// </summary>
        public override string Type { get { return "teams"; } set { } }

        /// <summary>
        ///     Initializes a new instance of the <see cref="TeamsMessage"/> class.
        /// </summary>
        public TeamsMessage()
        {
            // Created empty so teams can be added without a null check, and an empty list is sent
            // rather than omitted.
            Teams = new List<Team>();
        }

        /// <summary>
        ///     Gets the list of <see cref="Team"/> for the game.
        /// </summary>
        [DataMember(Name = "teams")]
        public IList<Team> Teams { get; set; }
    }
}
