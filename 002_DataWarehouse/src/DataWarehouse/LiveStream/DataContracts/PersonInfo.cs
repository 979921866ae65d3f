using System.Runtime.Serialization;

namespace DataWarehouse.LiveStream.DataContracts
{
        /// <summary>
        /// Base for players and team officials; the name and shirt fields it declares are required
        /// on the wire for both.
        /// </summary>
        [DataContract]
        public class PersonInfo
        {
            /// <summary>
            ///     Gets or sets the official first name.
            /// </summary>
            [DataMember(IsRequired = true, Name = "firstName")]
            public string FirstName { get; set; }

            /// <summary>
            ///     Gets or sets the official last name.
            /// </summary>
            [DataMember(IsRequired = true, Name = "familyName")]
            public string FamilyName { get; set; }

            /// <summary>
            ///     Gets or sets the shirt number.
            /// </summary>
            [DataMember(IsRequired = true, Name = "shirtNumber")]
            public string shirtNumber { get; set; }

            /// <summary>
            /// Starts the required strings as empty rather than null so a new person serializes
            /// with all three fields present.
            /// </summary>
            public PersonInfo()
            {
                FirstName = "";
                FamilyName = "";
                shirtNumber = "";
            }
        }
}
