using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using GeniusSports.LiveStats.Core;
using GeniusSports.LiveStats.Core.Serialization;
using GeniusSports.LiveStats.DataWarehouse.LiveStream.DataContracts;
using Newtonsoft.Json;

namespace DataWarehouse.LiveStream.DataContracts
{
    /// <summary>
    ///     Informs all systems about player-driven actions, administrative (or system-generated) actions, or edits made to other actions (including system action
    ///     edits).
    /// </summary>
    [DataContract]
    [DebuggerDisplay("Type: {Type}, MessageId: {MessageId}, ActionId: {Id}")]
    public class ActionMessage : IdMessageBase, IIdentifiable<int>
    {
        /// <summary>
        ///     Gets or sets a unique identifier for the player performing the action (in the scoring system).
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "pno")]
        public int PlayerId { get; set; }

        /// <summary>
        ///     Gets or sets the official clock time remaining in the current period. The clock is sent using the following format: “mmm:ss.f” where mmm is the
        ///     number of minutes remaining and ss is the seconds remaining to 1 decimal place.
        /// </summary>
        /// <remarks>
        ///     This service does not perform any validation on the <see cref="Clock"/> value. It is left to the service consumers to interpret its meaning.
        /// </remarks>
        [DataMember(IsRequired = true, Name = "clock")]
        public string Clock { get; set; }

        /// <summary>
        ///     Gets the actual timestamp (in UTC time) that the action occurred.
        /// </summary>
        [DataMember(IsRequired = true, Name = "timeActual")]
        [JsonConverter(typeof(UtcDateTimeConverter))]
        public DateTime TimeActualUtc { get; set; }

        /// <summary>
        ///     Gets or sets the current period number (1,2,3,4,5).
        /// </summary>
        [DataMember(IsRequired = true, Name = "period")]
        // ReSharper disable once InconsistentNaming
        public int Period { get; set; }

        /// <summary>
        /// Required on the wire, so a missing value fails deserialization under DataContract rules
        /// rather than quietly taking the enum default.
        /// </summary>
        [DataMember(IsRequired = true, Name = "periodType")]
        // ReSharper disable once InconsistentNaming
        public PeriodType PeriodType { get; set; }

        /// <summary>
        /// Required like PeriodType; it also drives IsAdministrativeAction, so an action with no
        /// type would be classified by the enum's default value.
        /// </summary>
        [DataMember(IsRequired = true, Name = "actionType")]
        public ActionType ActionType { get; set; }

        /// <summary>
        /// Written without EmitDefaultValue = false, so a failed action still sends an explicit
        /// false instead of dropping the field.
        /// </summary>
        [DataMember(Name = "success")]
        [JsonConverter(typeof(BooleanJsonConverter), BooleanJsonConverter.WriteStyle.TrueFalse)]
        public bool IsSuccessful { get; set; }

        /// <summary>
        ///     Gets or sets the action subtype.  See <see cref="ActionSubtype"/> table.
        /// </summary>
        [DataMember(Name = "subType", EmitDefaultValue = false)]
        public ActionSubtype SubType { get; set; }

        /// <summary>
        ///     Gets a list of numeric values that further qualify a given action.
        /// </summary>
        /// <remarks>
        ///     See <see cref="Qualifier"/> class for the overall list of Qualifiers.
        /// </remarks>
        [DataMember(Name = "qualifiers", EmitDefaultValue = false)]
        public List<string> Qualifiers { get; set; }

        /// <summary>
        ///     Gets or sets a further qualifying value of the action occurring (such as a score).
        /// </summary>
        [DataMember(Name = "value", EmitDefaultValue = false)]
        public string Value { get; set; }

        /// <summary>
        ///     Gets or sets the unique identifier of the last event (if it exists).
        /// </summary>
        [DataMember(Name = "previousAction", EmitDefaultValue = false)]
        public int PreviousActionId { get; set; }

        /// <summary>
        ///     Gets or sets a unique identifier for the
        ///     <see cref="OfficialsMessage.Statisticians">statistician</see> who captured the action.
        /// </summary>
        [DataMember(EmitDefaultValue = true, Name = "officialId")]
        public int OfficialId { get; set; }

        /// <summary>
        ///     Gets or sets the officials X coordinate. Top left = 0.00; Top right = 100.00.
        /// </summary>
        [DataMember(Name = "x", EmitDefaultValue = false)]
        public double X { get; set; }

        /// <summary>
        ///     Gets or sets the officials Y coordinate. Top left = 0.00; Bottom left = 100.00.
        /// </summary>
        [DataMember(Name = "y", EmitDefaultValue = false)]
        public double Y { get; set; }

        /// <summary>
        ///     Gets or sets the specific spot on the court or ice where the event occurred.
        /// </summary>
        [DataMember(Name = "area", EmitDefaultValue = false)]
        public string Area { get; set; }

        /// <summary>
        ///     Gets or sets which side of the court or ice the event occurred (home) or (visitor).
        /// </summary>
        [DataMember(Name = "side", EmitDefaultValue = false)]
        public Side Side { get; set; }

        /// <summary>
        ///     Gets or sets the home score at the time the action occurred.
        /// </summary>
        [DataMember(IsRequired = true, Name = "score1")]
        // ReSharper disable once InconsistentNaming
        public string Score1 { get; set; }

        /// <summary>
        ///     Gets or sets the visitor score at the time the action occurred.
        /// </summary>
        [DataMember(IsRequired = true, Name = "score2")]
        // ReSharper disable once InconsistentNaming
        public string Score2 { get; set; }

        /// <summary>
        ///     Gets or sets the home sets score at the time the action occurred.
        /// </summary>
        [DataMember(IsRequired = true, Name = "setScore1")]
        // ReSharper disable once InconsistentNaming
        public string SetScore1 { get; set; }

        /// <summary>
        ///     Gets or sets the visitor sets score at the time the action occurred.
        /// </summary>
        [DataMember(IsRequired = true, Name = "setScore2")]
        // ReSharper disable once InconsistentNaming
        public string SetScore2 { get; set; }

        /// <summary>
        ///     Gets or sets the timestamp (in UTC time) that the action was last edited.
        /// </summary>
        [DataMember(Name = "edited", EmitDefaultValue = false)]
        [JsonConverter(typeof(UtcDateTimeConverter))]
        public DateTime? EditedUtc { get; set; }

        /// <summary>
        ///     Gets or sets the timestamp (in UTC time) that the action was inserted (if applicable).
        /// </summary>
        [DataMember(Name = "inserted", EmitDefaultValue = false)]
        [JsonConverter(typeof(UtcDateTimeConverter))]
        public DateTime? InsertedUtc { get; set; }

        /// <summary>
        ///     Gets or sets the timestamp (in UTC time) that the action was deleted (if applicable).
        /// </summary>
        [DataMember(Name = "deleted", EmitDefaultValue = false)]
        [JsonConverter(typeof(UtcDateTimeConverter))]
        public DateTime? DeletedUtc { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether the action has been edited by the Genius Sports systems (typically after a
        ///     <see cref="UnderReview">review process</see>).
        /// </summary>
        [DataMember(Name = "system", EmitDefaultValue = false)]
        [JsonConverter(typeof(BooleanJsonConverter), BooleanJsonConverter.WriteStyle.TrueFalse)]
        public bool IsSystemEdit { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether the action is currently under review and may be updated if needed.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "underReview")]
        [JsonConverter(typeof(BooleanJsonConverter), BooleanJsonConverter.WriteStyle.TrueFalse)]
        public bool UnderReview { get; set; }

        /// <summary>
        /// A public field, not a property, yet still serialized because DataContract members may be
        /// fields; zero is left off the wire, so team 0 cannot be told apart from no team.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "teamNumber")]
        public int teamNumber = 0;

        /// <summary>
        /// Excluded from serialization because it is computed from ActionType on every read and
        /// must never be written back from the wire.
        /// </summary>
        [IgnoreDataMember]
        public bool IsAdministrativeAction { get { return IsAdministrativeActionType(ActionType); } }

        /// <summary>
        /// The message type is fixed per class; the empty setter lets a deserializer assign the
        /// incoming value without error while keeping "action" as the only value ever returned.
        /// </summary>
        public override string Type { get { return "action"; } set { } }

        /// <summary>
        ///     Initializes a new instance of the <see cref="ActionMessage" /> class.
        /// </summary>
        public ActionMessage()
        {
            // Required strings start empty rather than null so a freshly built message still
            // carries every required field.
            Clock = "";
            // Defaults to construction time; a message that is deserialized or filled in later
            // replaces this with the real action time.
            TimeActualUtc = DateTime.UtcNow;
            Value = "";
            Score1 = "";
            Score2 = "";
            SetScore1 = "";
            SetScore2 = "";
            // Created empty so callers can add qualifiers without a null check; with
            // EmitDefaultValue = false only a null list, not an empty one, is left out.
            Qualifiers = new List<string>();
        }

        /// <summary>
        /// Status, period status and capture status are the only action types treated as
        /// administrative; adding a type here changes IsAdministrativeAction for every message of
        /// that type.
        /// </summary>
        internal static readonly HashSet<ActionType> AdministrativeActionTypes = new HashSet<ActionType>
        {
            ActionType.Status, ActionType.PeriodStatus, ActionType.CaptureStatus
        };

        /// <summary>
        /// Shared set lookup, so the check costs the same for every action type and gives false for
        /// any type not listed.
        /// </summary>
        internal static bool IsAdministrativeActionType(ActionType type)
        {
            return AdministrativeActionTypes.Contains(type);
        }

        /// <summary>
        ///     Gets or sets a unique identifier of the action (in the scoring application systems).
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "actionNumber")]
        public int Id { get; set; }
    }
}
