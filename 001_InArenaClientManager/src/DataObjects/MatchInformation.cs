/*
 * Defines the match information message and the plug-in's whole match model. MatchInformation
 * groups match, competition, venue and league details with free-text notes, and its constructor
 * stamps the type. InArenaMatch keeps one ready-made instance of each message part and both teams,
 * beside six boolean flags named after those parts. Unset strings stay "", so they are written as
 * empty strings. Unset enums take their 0 member, written under its first declared name (for
 * example MatchType REGULAR, InConference No, Gender Male), and an unset DateTime stays
 * DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using Objects.Messages;

namespace DataObjects
{
    public class MatchInformation : BaseMessage
    {
        public MatchInfo_Match match = new MatchInfo_Match();
        public MatchInfo_Competition competition = new MatchInfo_Competition();
        public MatchInfo_Venue venue = new MatchInfo_Venue();
        public MatchInfo_League league = new MatchInfo_League();
        /// <summary>
        /// Starts as an empty list of plain text lines.
        /// </summary>
        public List<string> match_notes = new List<string>();

        /// <summary>
        /// An instance made with new already carries f_matchinformation (3).
        /// </summary>
        public MatchInformation() { type = MessageType.f_matchinformation; }
    }

    public class MatchInfo_Match
    {
        public int matchId;
        public string matchName = "";
        public int matchNumber;
        public string phaseName = "";
        public int poolNumber;
        public string roundDescription = "";
        /// <summary>
        /// Unlike matchNumber and poolNumber, roundNumber is text, so it is written as a JSON
        /// string even when it holds digits.
        /// </summary>
        public string roundNumber = "";
        public MatchType matchType;
        /// <summary>
        /// Stays DateTime.MinValue until it is set.
        /// </summary>
        public DateTime matchTime;
        /// <summary>
        /// Defaults to No. A value read as "ISINCONFERENCE" or "TRUE" becomes 1 and is written back
        /// as "Yes".
        /// </summary>
        public InConference inConference;
        public string twitterHashtag = "";
        public string externalId = "";
    }

    public class MatchInfo_Competition
    {
        public int competitionId;
        public string competitionName = "";
        public string competitionAbbrev = "";
        public string competitionNameInternational = "";
        public string competitionAbbrevInternational = "";
        public string externalId = "";
        public string twitter = "";
        public int year;
        /// <summary>
        /// Defaults to Male (0). "FEMALE" read in becomes 1 and is written back as "Female".
        /// </summary>
        public Gender gender;
        public AgeGroup ageGroup;
        public Standard standard;
    }

    public class MatchInfo_Venue
    {
        public int venueId;
        public string venueName = "";
        public string venueCode = "";
        public string venueNickname = "";
        public string venueNameInternational = "";
        public string venueCodeInternational = "";
        public string venueNicknameInternational = "";
        public string surfaceName = "";
        public string suburb = "";
        public string country = "";
        public string countryCode = "";
        public string countryCodeIOC = "";
        public string externalId = "";
        public string timezone = "";
        public int seatingCapacity;
        /// <summary>
        /// Both coordinates are decimal and default to 0 when the venue has none set.
        /// </summary>
        public decimal latitude;
        public decimal longitude;
        /// <summary>
        /// Defaults to ISNOTNEWTRAL. "TRUE" reads as 1 and is written back as "ISNEWTRAL".
        /// </summary>
        public IsNeutralVenue isNeutralVenue;
    }

    public class MatchInfo_League
    {
        public int leagueId;
        public string leagueName = "";
        public string leagueAbbrev = "";
        public string leagueNameInternational = "";
        public string leagueAbbrevInternational = "";
        public string externalId = "";
        public string country = "";
        public string countryCode = "";
        public string countryCodeIOC = "";
        public GeographicRegion geographicRegion;
    }

    /// <summary>The plug-in's whole picture of one match.</summary>
    public class InArenaMatch
    {
        /// <summary>
        /// Both teams are created up front, so team1 and team2 are never null on a new
        /// InArenaMatch.
        /// </summary>
        public Team team1 = new Team();
        public Team team2 = new Team();
        /// <summary>
        /// Each part is created here as an empty message with its type already stamped, so it can
        /// be filled in place.
        /// </summary>
        public MatchInformation matchInfo = new MatchInformation();
        public Summary matchsummary = new Summary();
        public Officials officials = new Officials();
        public Status matchstatus = new Status();
        public Setup matchsetup = new Setup();

        /// <summary>
        /// The six flags all start false and match the parts above by name; this class never sets
        /// or reads them.
        /// </summary>
        public bool MatchInfoToUpdate;
        public bool SummaryToUpdate;
        public bool StatusToUpdate;
        public bool OfficialsToUpdate;
        public bool SetupToUpdate;
        public bool TeamsToUpdate;
    }

    public class Team
    {
        public int teamNumber;
        public TeamDetail detail = new TeamDetail();
        /// <summary>
        /// Competition and conference records are two separate TeamStatistics objects that start at
        /// 0-0.
        /// </summary>
        public TeamStatistics competitionStatistics = new TeamStatistics();
        public TeamStatistics conferenceStatistics = new TeamStatistics();
        public List<Player> players = new List<Player>();
        public List<Staff> staff = new List<Staff>();
    }

    public class TeamDetail
    {
        public int teamId;
        public string teamName = "";
        public string teamNickname = "";
        public string teamCode = "";
        public string teamCodeLong = "";
        public string externalId = "";
        public string internationalReference = "";
        public string country = "";
        public string countryCode = "";
        public string countryCodeIOC = "";
        public string website = "";
        public string teamNameInternational = "";
        public string teamNicknameInternational = "";
        public string teamCodeInternational = "";
        /// <summary>
        /// Both fields default to False. "TRUE" or "VALUE_true" read as 1 and are written back as
        /// "True".
        /// </summary>
        public EnumTrueFalse isExhibitiongame;
        public EnumTrueFalse isHomeCompetitor;
    }

    /// <summary>Win/loss record, e.g. "12-3" read as sWins 12, sLosses 3.</summary>
    public class TeamStatistics
    {
        public int sWins;
        public int sLosses;
    }

    public class Player
    {
        public int pno;
        public int personId;
        public string firstName = "";
        public string familyName = "";
        public string internationalFirstName = "";
        public string internationalFamilyName = "";
        /// <summary>
        /// Kept as text, so "07" and "7" stay distinct values.
        /// </summary>
        public string shirtNumber = "";
        public string TVName = "";
        public string scoreboardName = "";
        public string nickName = "";
        public string website = "";
        public string externalId = "";
        public string internationalReference = "";
        public string nationality = "";
        public string nationalityCode = "";
        public string nationalityCodeIOC = "";
        /// <summary>
        /// Stays DateTime.MinValue when no birth date has been set.
        /// </summary>
        public DateTime dob;
        public double height;
        /// <summary>
        /// Defaults to None. A position spelling such as "MiddleBlocker" reads as 3 and is written
        /// back as "MH", the first name declared for 3.
        /// </summary>
        public PlayerRole role;
        /// <summary>
        /// Starts empty, so the state for set n exists only once the list holds at least n entries.
        /// </summary>
        public List<SetInformation> setInformation = new List<SetInformation>();
    }

    /// <summary>A player's state in one set (index 0 = set 1).</summary>
    public class SetInformation
    {
        /// <summary>
        /// All four flags default to FALSE (0) until they are set.
        /// </summary>
        public Active active;
        /// <summary>
        /// Reading "True" or "TRUE" gives 1, and writing 1 always gives "True".
        /// </summary>
        public Captain captain;
        public Libero libero;
        public Starter starter;
    }

    public class Staff
    {
        public int personId;
        public string firstName = "";
        public string familyName = "";
        public string internationalFirstName = "";
        public string internationalFamilyName = "";
        public string TVName = "";
        public string nickName = "";
        public string nationality = "";
        public string nationalityCode = "";
        public string nationalityCodeIOC = "";
        /// <summary>
        /// Defaults to COACH. "HeadCoach" reads as the same value 0 and is written back as "COACH".
        /// </summary>
        public StaffType type;
    }

    public class Referee
    {
        public int personId;
        public string firstName = "";
        public string familyName = "";
        public string intertnationalfirstName = "";
        public string intertnationalfamilyName = "";
        public string nationality = "";
        public string nationalityCode = "";
        public string nationalityCodeIOC = "";
        public string nickName = "";
        public string TVName = "";
        public string externalId = "";
        /// <summary>
        /// Defaults to REFEREE_NO_1. "Referee1", "ReftypeFirst" or "FirstReferee" read as 0 and are
        /// all written back as "REFEREE_NO_1".
        /// </summary>
        public RefereeType type;
    }

    public class Operator
    {
        public int personId;
        public string firstName = "";
        public string familyName = "";
        public string nationality = "";
        public string nationalityCode = "";
        public string nationalityCodeIOC = "";
        public string nickName = "";
        public string TVName = "";
        public string externalId = "";
        /// <summary>
        /// "Statistician" reads as 0 and is written back as "OPERATOR".
        /// </summary>
        public OperatorType type;
    }
}
