using System.Runtime.Serialization;

namespace DataWarehouse.LiveStream.DataContracts
{
    /// <summary>
        ///     Contains detail information about a single team officials.
        /// </summary>
        [DataContract]
        public class TeamOfficial : PersonInfo
        {
            /// <summary>
            ///     Gets or sets the type of team official.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "officialType")]
            public TeamOfficialType Type { get; set; }
        }
}
