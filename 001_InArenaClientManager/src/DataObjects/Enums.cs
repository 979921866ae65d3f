using Newtonsoft.Json;

namespace DataObjects
{
    // Several enums carry more than one spelling for one value, because the server, the
    // plug-in, the host database and the publishing library each name the same thing their own
    // way. Members are declared in ascending value order and the first spelling of a shared value
    // is the one ToString() and JSON write (see EnumNameJsonConverter).

    /// <summary>Message kind carried by BaseMessage.type; 0 means "no message type".</summary>
    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum MessageType
    {
        none = 0,
        f_clear_memory = 1,
        f_params = 2,
        parameters = 2,
        f_matchinformation = 3,
        f_matchstatus = 4,
        f_matchsetup = 5,
        f_matchteams = 6,
        f_matchofficials = 7,
        f_matchsummary = 8,
        f_matchAction = 9,
        action = 9,
        f_matchBoxScore = 10,
        f_matchPBP = 11,
        PING = 12,
        CLIENTSINFO = 13
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum PlayByPlayOnConnect
    {
        None = 0,
        LastPBP = 1
    }

    /// <summary>
    /// Sport actions, matched against the upper-cased action type text. ONFAULT must be 12
    /// (UpdateBoxScore tests actionType == 12). The lower-case spellings are compared through
    /// ToString(), so each shares its value with an upper-case name declared first.
    /// </summary>
    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum SportActionType
    {
        ASSIST = 1,
        ATTACK = 2,
        BALLHANDLINGERROR = 3,
        BLOCK = 4,
        DEFENSE = 5,
        FREEBALL = 6,
        RECEIVE = 7,
        SERVE = 8,
        SET = 9,
        SUBSTITUTION = 10,
        substitution = 10,
        PERIOD_START = 11,
        period_start = 11,
        ONFAULT = 12,
        PERIOD_END = 13,
        period_end = 13
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum SportActionSubType
    {
        ATTACKINVALID = 1,
        ATTACKUNREAD = 2,
        ATTACKVALID = 3,
        ERROR = 4,
        POSITIVE = 5,
        VERYPOOR = 6,
        ACK = 7,
        ARK = 8,
        BLOCK = 9,
        FIRST_HALF = 10,
        first_half = 10
    }

    /// <summary>Actions that change the match status rather than the statistics (upper case).</summary>
    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum AdministrativeActionType
    {
        TIMEOUT = 1,
        SANCTION = 2,
        CHALLENGEREQUEST = 3,
        CHALLENGEOUTCOME = 4,
        INJURY = 5,
        PROTEST = 6,
        REPLAY = 7,
        LIBEROREPLACE = 8,
        LIBEROUNABLETOPLAY = 9,
        GAMESET = 10,
        GAMESETWIN = 11,
        GAMESETSTATUS = 12
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum Success
    {
        UnSuccessful = 0,
        Successful = 1,
        Y = 1,
        TRUE = 1
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum Libero
    {
        FALSE = 0,
        TRUE = 1
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum Starter
    {
        FALSE = 0,
        TRUE = 1
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum Active
    {
        FALSE = 0,
        TRUE = 1
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum Captain
    {
        False = 0,
        True = 1,
        TRUE = 1
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum EnumTrueFalse
    {
        False = 0,
        VALUE_false = 0,
        True = 1,
        VALUE_true = 1,
        TRUE = 1
    }

    /// <summary>0/1 so that Enum.ToObject of the host's boolean column gives No/Yes.</summary>
    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum InConference
    {
        No = 0,
        NOTINCONFERENCE = 0,
        Yes = 1,
        ISINCONFERENCE = 1,
        TRUE = 1
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum IsNeutralVenue
    {
        ISNOTNEWTRAL = 0,
        ISNEWTRAL = 1,
        TRUE = 1
    }

    /// <summary>Host GenderType: 0 male, 1 female, 2 other.</summary>
    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum Gender
    {
        Male = 0,
        MALE = 0,
        Female = 1,
        FEMALE = 1,
        Mixed = 2,
        MIXED = 2
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum AgeGroup
    {
        SENIOR = 0,
        JUNIOR,
        YOUTH,
        CADET,
        MASTERS,
        U23,
        U21,
        U20,
        U19,
        U18,
        U17,
        U16,
        U15,
        U14,
        U13,
        U12
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum Standard
    {
        INTERNATIONAL = 0,
        NATIONAL,
        PROFESSIONAL,
        SEMI_PROFESSIONAL,
        AMATEUR,
        COLLEGE,
        UNIVERSITY,
        HIGH_SCHOOL,
        CLUB
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum GeographicRegion
    {
        WORLD = 0,
        AFRICA,
        ASIA,
        EUROPE,
        NORTH_AMERICA,
        CENTRAL_AMERICA,
        SOUTH_AMERICA,
        OCEANIA
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum MatchType
    {
        REGULAR = 0,
        FRIENDLY,
        EXHIBITION,
        PRESEASON,
        POOL,
        QUALIFICATION,
        PLAYOFF,
        QUARTERFINAL,
        SEMIFINAL,
        FINAL,
        CLASSIFICATION
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum GameSetType
    {
        REGULAR = 0,
        DECIDER = 1
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum MatchStatus
    {
        PREGAME = 0,
        WARMUP,
        INPROGRESS,
        INTERRUPTED,
        FINISHED,
        COMPLETE,
        PROTESTED,
        CANCELLED,
        POSTPONED
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum GameSetStatus
    {
        PROPOSED = 0,
        INPROGRESS,
        PAUSED,
        ENDED,
        CONFIRMED
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum TestType
    {
        DOWNLOAD_SPEED,
        UPLOAD_SPEED,
        SYNC_TIME,
        STATS_ENGINE_STATUS,
        TV_FEED_STATUS,
        POWER_STATUS,
        BATTERY_STATUS
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum TestResult
    {
        successful,
        failed
    }

    /// <summary>Statistician role in the diagnostic report; parsed from OperatorType names.</summary>
    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum Role
    {
        OPERATOR = 0,
        CALLER = 1
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum SE_Environment
    {
        UAT,
        PROD
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum FeedType
    {
        Backup,
        Verification,
        WEBCAST
    }

    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum FeedStatus
    {
        Initializing,
        un_available,
        NotRunning,
        Running,
        Terminated,
        Connecting,
        Connected,
        Processing,
        Finished,
        Starting,
        Feeding,
        Polling,
        Error,
        questionable,
        closing_connection,
        syncing,
        updated,
        loading
    }

    /// <summary>
    /// In-arena names (ReftypeX), host ID_Roles names (Referee1..UmpireJury, roles 0-3), the
    /// local library names (FirstReferee..) and the published names (REFEREE_NO_1..) for one
    /// official share a value.
    /// </summary>
    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum RefereeType
    {
        REFEREE_NO_1 = 0,
        ReftypeFirst = 0,
        Referee1 = 0,
        FirstReferee = 0,
        REFEREE_NO_2 = 1,
        ReftypeSecond = 1,
        Referee2 = 1,
        SecondReferee = 1,
        VIDEO_OPERATOR = 2,
        ReftypeThird = 2,
        Referee3 = 2,
        GameSupervisor = 2,
        LINE_JUDGE_PICO = 3,
        ReftypeFifth = 3,
        UmpireJury = 3,
        LineJudge = 3,
        LINE_JUDGE_SENTRE_CANCHA = 4,
        LINE_JUDGE_MEIA_CANCHA = 5,
        LINE_JUDGE_REBATEDOR = 6,
        COMMISSIONER = 7,
        ChiefScorer = 8,
        Scorer = 9,
        StatisticsOperator = 10
    }

    /// <summary>Host role 0 is the head coach (published COACH), role 1 the assistant.</summary>
    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum StaffType
    {
        COACH = 0,
        HeadCoach = 0,
        ASSISTANT_COACH_1 = 1,
        Coach = 1,
        ASSISTANT_COACH_2 = 2,
        AssistantCoach = 2,
        Trainer = 3,
        Support = 4,
        Other = 5,
        Unknown = 6
    }

    /// <summary>Only OPERATOR and CALLER are published; the statistician is the operator.</summary>
    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum OperatorType
    {
        OPERATOR = 0,
        Statistician = 0,
        CALLER = 1,
        Scorekeeper = 2,
        AssistantScorekeeper = 3,
        GameSupervisor = 4
    }

    /// <summary>
    /// Host role ids 0-9 (None..Receiver) and the in-arena playing positions; a position that
    /// names the same role shares its value, so it maps to a host role id.
    /// </summary>
    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum PlayerRole
    {
        None = 0,
        empty = 0,
        OUT = 1,
        Outside = 1,
        OPP = 2,
        Opposite = 2,
        MH = 3,
        MiddleBlocker = 3,
        SETTER = 4,
        Setter = 4,
        DS = 5,
        Defensive = 5,
        UNIVERSAL = 6,
        Utility = 6,
        MLS_MH = 7,
        Middle = 7,
        Passer = 8,
        Receiver = 9,
        LIBERO = 10,
        LEVERO = 11,
        MLS_RS = 12
    }

    /// <summary>
    /// Result of publishing a Teams message. INVALID_SETNUMBER (alias notValid) can never be
    /// sent and is dropped by the caller; EXCEPTION is retried.
    /// </summary>
    [JsonConverter(typeof(EnumNameJsonConverter))]
    public enum SE_SendingTeamResult
    {
        OK = 0,
        ok = 0,
        INVALID_SETNUMBER = 1,
        notValid = 1,
        EXCEPTION = 2
    }
}
