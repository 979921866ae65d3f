/*
 * Enums here give names to the coded values of a live volleyball match feed: event kinds, court
 * sides, official and staff roles, player positions and flags. Where EnumMember is present, its
 * Value is the text used on the wire, while the C# name is what code compares against. Members
 * take numbers from 0 in declaration order, so the first member is also the default of any unset
 * field of that type.
 */
namespace DataWarehouse.LiveStream.DataContracts
{
    using System.Runtime.Serialization;

    [DataContract]
    public enum ActionType
    {
        /// <summary>
        /// None maps to the empty string and is also 0, the default, so an event with a blank or
        /// missing type reads as None.
        /// </summary>
        [EnumMember(Value = "")]
        None,

        [EnumMember(Value = "game")]
        Game,

        [EnumMember(Value = "period")]
        Period,

        [EnumMember(Value = "comment")]
        Comment,

        [EnumMember(Value = "assist")]
        Assist,

        [EnumMember(Value = "attack")]
        Attack,

        [EnumMember(Value = "ballHandlingError")]
        BallHandlingError,

        [EnumMember(Value = "block")]
        Block,

        [EnumMember(Value = "challengeOutcome")]
        ChallengeOutcome,

        [EnumMember(Value = "challengeRequest")]
        ChallengeRequest,

        [EnumMember(Value = "dig")]
        Dig,

        /// <summary>
        /// Gamesetwin (value 11) and GameSetWin (value 24) are separate members whose wire strings
        /// differ only by letter case. Inserting a member anywhere above shifts the numbers of all
        /// members after it.
        /// </summary>
        [EnumMember(Value = "gamesetwin")]
        Gamesetwin,

        [EnumMember(Value = "injury")]
        Injury,

        [EnumMember(Value = "liberoReplace")]
        LiberoReplace,

        [EnumMember(Value = "liberoUnableToPlay")]
        LiberoUnableToPlay,

        [EnumMember(Value = "point")]
        Point,

        [EnumMember(Value = "protest")]
        Protest,

        [EnumMember(Value = "reception")]
        Reception,

        [EnumMember(Value = "replay")]
        Replay,

        [EnumMember(Value = "sanction")]
        Sanction,

        [EnumMember(Value = "serve")]
        Serve,

        [EnumMember(Value = "set")]
        Set,

        [EnumMember(Value = "substitution")]
        Substitution,

        [EnumMember(Value = "timeout")]
        Timeout,

        [EnumMember(Value = "gameSetWin")]
        GameSetWin,

        [EnumMember(Value = "status")]
        Status,

        [EnumMember(Value = "periodstatus")]
        PeriodStatus,

        [EnumMember(Value = "capturestatus")]
        CaptureStatus,

        [EnumMember(Value = "court")]
        Court
    }

    /// <summary>
    /// Members declared in the order NO then YES get 0 and 1, which match their wire strings "0"
    /// and "1".
    /// </summary>
    public enum InConference
    {
        [EnumMember(Value = "0")]
        NO,

        [EnumMember(Value = "1")]
        YES
    }

    public enum IsNeutralVenue
    {
        [EnumMember(Value = "0")]
        NO,

        [EnumMember(Value = "1")]
        YES
    }

    [DataContract]
    public enum MatchOfficialType
    {
        /// <summary>
        /// Unspecified is the empty-string member and the default, so an official without a role
        /// lands here.
        /// </summary>
        [EnumMember(Value = "")]
        Unspecified,

        [EnumMember(Value="CREW_CHIEF")]
        crew_chief,
        [EnumMember(Value="TECHNICAL_DELEGATE")]
        technical_delegate,
        [EnumMember(Value="REFEREE")]
        referee,
        /// <summary>
        /// Names such as referee1 stand in for "1ST_REFEREE" because an identifier cannot start
        /// with a digit.
        /// </summary>
        [EnumMember(Value="1ST_REFEREE")]
        referee1,
        [EnumMember(Value="2ND_REFEREE")]
        referee2,
        [EnumMember(Value="MEDICAL_STAFF")]
        medical_staff,
        [EnumMember(Value="MATCH_OFFICIAL")]
        match_official,
        [EnumMember(Value="COMMISSIONER")]
        commissioner,
        [EnumMember(Value="ASSISTANT_REFEREE")]
        assistant_referee,
        [EnumMember(Value="LINE_JUDGE")]
        line_judge,
        [EnumMember(Value = "RESERVE_REFEREE")]
        reserve_referee,
        [EnumMember(Value = "RESERVE_ASSISTANT_REFEREE")]
        reserve_assistant_referee,
        [EnumMember(Value = "SCOREKEEPER")]
        scorekeeper,
        [EnumMember(Value = "ASSISTANT_SCOREKEEPER")]
        assistant_scorekeeper,
        [EnumMember(Value = "TIMEKEEPER")]
        timekeeper,
        [EnumMember(Value = "VIDEO_OPERATOR")]
        video_operator,
        [EnumMember(Value = "VIDEO_ASSISTANT_REFEREE")]
        video_assistant_referee,
        [EnumMember(Value = "FOURTH_OFFICIAL")]
        fourth_official,
    }

    [DataContract]
    public enum PeriodType
    {
        /// <summary>
        /// Gameset is the only member, so a default PeriodType is already Gameset.
        /// </summary>
        [EnumMember(Value = "GAMESET")]
        Gameset,
    }

    public enum PlayingPosition
    {
        UNIVERSAL,
        LIBERO,
        OUTSIDEHITTER,
        OPPOSITE,
        MIDDLEBLOCKER,
        SETTER,
        DS,
        /// <summary>
        /// "DS-L" is given explicitly because a hyphen cannot appear in the identifier DSL. The
        /// other positions carry no EnumMember.
        /// </summary>
        [EnumMember(Value = "DS-L")]
        DSL,
        MH,
        RS
    }

    [DataContract]
    public enum Side
    {
        /// <summary>
        /// Unlike the other enums here, the default member Blank has the text "blank" rather than
        /// an empty string.
        /// </summary>
        [EnumMember(Value ="blank")]
        Blank,

        [EnumMember(Value ="left")]
        Left,

        [EnumMember(Value ="right")]
        Right
    }

    [DataContract]
    public enum StatisticianType
    {
        [EnumMember(Value = "")]
        Unspecified,

        [EnumMember(Value = "OPERATOR")]
        Operator,

        [EnumMember(Value = "CALLER")]
        Caller
    }

    public enum TeamOfficialType
    {
        CAPTAIN,
        VICE_CAPTAIN,
        HEAD_COACH,
        COACH,
        ASSISTANT_COACH,
        UMPIRE
    }
}
