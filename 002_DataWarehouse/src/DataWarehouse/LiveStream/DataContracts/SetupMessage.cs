using System.Diagnostics;
using System.Runtime.Serialization;
using DataWarehouse.LiveStream.DataContracts;
using GeniusSports.LiveStats.DataWarehouse.LiveStream.DataContracts;

namespace DataWarehouse.LiveStream.DataContracts
{
    /// <summary>
    ///     Informs the receiving party to setup for a new match and notifies
    ///     them of the rules relevant to the match.
    /// </summary>
    [DataContract]
    [DebuggerDisplay("Type: {Type}, MessageId: {MessageId}")]
    public class SetupMessage : IdMessageBase
    {
        /// <summary>
        ///     Gets or sets a custom efficiency value for the players.
        /// </summary>
        /// <remarks>
        ///     If CustomEfficiencyFormula is left empty, efficiency will be calculated with the assumed base formula.
        /// </remarks>
        [DataMember(Name = "customEfficiencyFormula")]
        public string CustomEfficiencyFormula { get; set; } = string.Empty;

        /// <summary>
        ///     Gets or sets a value indicating whether the game is part of a competition conference.
        /// </summary>
        [DataMember(Name = "inConference")]
        public InConference InConference { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether the game is being played at a venue that is not regarded as the home team’s field.
        /// </summary>
        [DataMember(Name = "atNeutralVenue")]
        public IsNeutralVenue IsNeutralVenue { get; set; }

        /// <summary>
        ///     Gets or sets the <see cref="Periods"/> of the game.
        /// </summary>
        [DataMember(IsRequired = true, Name = "periods")]
        // ReSharper disable once InconsistentNaming
        public Periods Periods { get; set; }

        /// <summary>
        ///     Gets or sets the point awarded for a game victory.
        /// </summary>
        [DataMember(Name = "pointsForWin")]
        public int PointsForWin { get; set; }

        /// <summary>
        ///     Gets or sets the point awarded for a game victory in the event of a tie break.
        /// </summary>
        [DataMember(Name = "pointsForWinTieBreak")]
        public int PointsForWinTieBreak { get; set; }

        /// <summary>
        /// Unlike ActionMessage, the type tag is marked for serialization here, so "setup" is
        /// written under "type" whatever value was assigned.
        /// </summary>
        [DataMember(Name = "type")]
        public override string Type { get { return "setup"; } set { } }

        /// <summary>
        /// Left empty, so Periods stays null until set even though it is required, and the enum and
        /// integer settings keep their defaults of zero.
        /// </summary>
        public SetupMessage()
        {
        }
    }
}
