using System.Runtime.Serialization;

namespace DataWarehouse.LiveStream.DataContracts
{
    /// <summary>
    /// Unlike PersonInfo, only personId is required here; names, shirt number and official type are
    /// omitted when they are null or default, so a consumer may receive an official with just an
    /// ID.
    /// </summary>
    [DataContract]
    public class MatchOfficial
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
            ///     Gets or sets the official shirt number.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "shirtNumber")]
            public string ShirtNumber { get; set; }

            /// <summary>
            ///     Gets or sets the match officials type.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "officialType")]
            public MatchOfficialType OfficialType { get; set; }

            /// <summary>
            ///     Gets or sets the persons identification value/number (Registration system ID).
            /// </summary>
            [DataMember(IsRequired = true, Name = "personId")]
            public int PersonId { get; set; }
    }
}
