// Stand-in for the vendor's IdMessageBase (base of the stream-engine messages), used because the
// vendor library is not available here.
using System.Runtime.Serialization;

namespace GeniusSports.LiveStats.DataWarehouse.LiveStream.DataContracts
{
    [DataContract]
    public abstract class IdMessageBase
    {
        /// <summary>Sequence number of the message within the fixture's stream (1, 2, 3, ...).</summary>
        [DataMember(Name = "messageId")]
        public int MessageId { get; set; }

        /// <summary>Message kind ("action", "teams", ...); fixed by each derived class.</summary>
        [DataMember(Name = "type")]
        public abstract string Type { get; set; }
    }
}
