/*
 * Decrypts base64 text with AES in CBC mode, using a UTF-8 key and initialisation vector that are
 * cut or padded to 16 characters. It also declares plain data holders for diagnostic reports,
 * pre-match information and licence responses, plus a process-wide flag for the SQLite encryption
 * state. Finally, it defines enums whose numbers or wire strings other code stores or exchanges.
 * Decrypt is the only method that runs logic; it calls GetCorrectInitialisationVector before
 * building the cipher. The data classes only hold values and contain no behaviour.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using GeniusSports.LiveStats.Core;

namespace Code
{
    /// <summary>
    /// Generic functions that Aes encryption implmentation relies on.
    /// </summary>
    internal class LicenseDataDecryptor
    {
        /// <summary>
        /// Decrypts a given string with the given key and initialization vector.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="keyString"></param>
        /// <param name="initVector"></param>
        /// <returns></returns>
        public static string Decrypt(string data, string keyString, string initVector)
        {
            Guard.ArgumentNotEmpty(keyString, nameof(keyString));
            Guard.ArgumentNotEmpty(initVector, nameof(initVector));
            Guard.ArgumentGreaterThan(keyString.Length, 16, "Length");

            //Ensure we only use a cryptographic key of 16 bytes 
            string cryptographicKey = keyString.Length > 16 ? keyString.Substring(0, 16) : keyString;
            // The vector is normalised by both cutting and padding, while the key above is only
            // cut and never padded, so a key shorter than 16 characters reaches the cipher at its
            // original length.
            string initialisationVector = GetCorrectInitialisationVector(initVector);

            // Convert.FromBase64String throws FormatException for text that is not valid base64
            // and ArgumentNullException for null. Neither exception is caught here, so callers
            // receive it directly.
            byte[] encrypted = Convert.FromBase64String(data);

            // Both strings become bytes through UTF-8. Sixteen ASCII characters give the 16 bytes
            // of an AES-128 key or block, but each character outside ASCII takes more than one
            // byte, which changes the length assigned to Key and IV.
            byte[] initialisationVectorBytes = Encoding.UTF8.GetBytes(initialisationVector);
            byte[] cryptographicKeyBytes = Encoding.UTF8.GetBytes(cryptographicKey);

            // Aes.Create returns the platform's default AES implementation, whose padding defaults
            // to PKCS7. The key size follows from the length of the byte array assigned to Key.
            using (Aes encryptor = Aes.Create())
            {
                // In CBC, the first block is combined with the IV and each later block with the
                // previous ciphertext block. The same key with a different IV therefore changes
                // only the first block of plaintext.
                encryptor.Mode = CipherMode.CBC;
                encryptor.Key = cryptographicKeyBytes;
                encryptor.IV = initialisationVectorBytes;

                // The chain is: a memory stream over the ciphertext, a CryptoStream that decrypts
                // as it is read, and a StreamReader that turns bytes into text. The using blocks
                // dispose them in reverse order.
                using (ICryptoTransform cryptoTransform = encryptor.CreateDecryptor(encryptor.Key, encryptor.IV))
                using (MemoryStream memoryStream = new MemoryStream(encrypted))
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Read))
                using (StreamReader reader = new StreamReader(cryptoStream))
                {
                    // Padding is checked only when the final block is read, so a wrong key or IV
                    // shows up at this call and not when the decryptor is created. StreamReader
                    // decodes as UTF-8 by default and honours a byte order mark.
                    return reader.ReadToEnd(); // Will throw a CryptographicException if that actual left/right key combination is incorrect
                }
            }
        }

        /// <summary>
        /// 16 bytes is the preferred length for our cryptographic key and initialization vectors.
        /// However, in some implementations, although it is officially against the AES spec,
        /// shorter and longer strings are used. In this case, we need to normalise the initialisation vector to an acceptable size.
        /// </summary>
        /// <param name="initVector"></param>
        /// <returns></returns>
        private static string GetCorrectInitialisationVector(string initVector)
        {
            // A vector of exactly 16 characters is returned unchanged. Note that the length is
            // counted in characters, not bytes.
            if (initVector.Length == 16)
            {
                return initVector;
            }

            // For example, a 20-character vector keeps its first 16 characters and drops the last
            // 4.
            if (initVector.Length > 16)
            {
                return initVector.Substring(0, 16);
            }

            // The pad is the character '0', not a zero byte. For example, "abc" becomes "abc"
            // followed by thirteen '0' characters, 16 characters in total.
            return initVector.PadRight(16, '0');
        }
    }
}
namespace Code.DiagnosticInfo
{
	/// <summary>
	/// Pairs an identifier string with a DataObjects.Role. SE_DiagnosticInfo collects these in its
	/// statisticians list.
	/// </summary>
	public class Statistician
	{
		public string statisticanId { get; set; }

		public DataObjects.Role role { get; set; }
	}

	/// <summary>
	/// Groups one match's diagnostic report: identifiers, the environment, the application, staff,
	/// tests and device details. Here leagueId is an int, while the pre-match League class keeps
	/// leagueId as a string.
	/// </summary>
	public class SE_DiagnosticInfo
	{
		public int leagueId { get; set; }

		public int matchId { get; set; }

		public string environment { get; set; }

		public List<Statistician> statisticians { get; set; }

		public string applicationName { get; set; }

		public string applicationVersion { get; set; }

		public List<DataObjects.Test> tests { get; set; }

		public List<DataObjects.DeviceInformation> deviceinformation { get; set; }
	}

	/// <summary>
	/// Every value is a string, including memory and disk sizes, so units and format depend on
	/// whoever fills them. Nothing in this class parses or checks them.
	/// </summary>
	public class LS_SystemInfo
	{
		public string OperatingSystem { get; set; }

		public string OperatingSystemLanguage { get; set; }

		public string Processor { get; set; }

		public string ScreenSize { get; set; }

		public string LocalIPAddress { get; set; }

		public string DeviceName { get; set; }

		public string Region { get; set; }

		public string ShortDateFormat { get; set; }

		public string ShortTimeFormat { get; set; }

		public string LongDateFormat { get; set; }

		public string LongTimeFormat { get; set; }

		public string TotalMemory { get; set; }

		public string FreeMemory { get; set; }

		public string TotalDiskSize { get; set; }

		public string FreeDiskSize { get; set; }
	}
}
namespace Code.PrematchInfo
{
	/// <summary>
	/// Envelope metadata for a pre-match response. SE_PrematchInfo holds a Response, which holds
	/// this Meta beside the Data payload.
	/// </summary>
	public class Meta
	{
		public int version { get; set; }

		public int code { get; set; }

		public string status { get; set; }

		public string request { get; set; }

		public int time { get; set; }

		public int count { get; set; }

		public int limit { get; set; }
	}

	/// <summary>
	/// Used both as the single MatchInformation.match and as each item of Data.matches. It shares
	/// its name with LicenseInfo.Match, so code that imports both namespaces must qualify it.
	/// </summary>
	public class Match
	{
		public string matchTimezone { get; set; }

		public string matchTime { get; set; }

		public string matchTimeUTC { get; set; }

		public string matchName { get; set; }

		public int matchNumber { get; set; }

		public string phaseName { get; set; }

		public int poolNumber { get; set; }

		public string roundNumber { get; set; }

		public string roundDescription { get; set; }

		public string matchType { get; set; }

		public string twitterHashtag { get; set; }

		public int matchId { get; set; }

		public int atNeutralVenue { get; set; }

		public int inConference { get; set; }

		public string externalId { get; set; }

		/// <summary>
		/// gsId is typed object, so it can hold any value; readers must check its runtime type
		/// before use.
		/// </summary>
		public object gsId { get; set; }
	}

	public class League
	{
		public string leagueName { get; set; }

		public string leagueAbbrev { get; set; }

		public string leagueId { get; set; }

		public string geographicRegion { get; set; }

		public string externalId { get; set; }

		public string countryCode { get; set; }

		public string countryCodeIOC { get; set; }

		public string country { get; set; }

		public string leagueNameInternational { get; set; }

		public string leagueAbbrevInternational { get; set; }
	}

	public class Competition
	{
		public string competitionName { get; set; }

		public string competitionAbbrev { get; set; }

		public string standard { get; set; }

		public int competitionId { get; set; }

		public string externalId { get; set; }

		public string twitter { get; set; }

		public string gender { get; set; }

		public int year { get; set; }

		public string ageGroup { get; set; }

		public string competitionNameInternational { get; set; }

		public string competitionAbbrevInternational { get; set; }

		public object gsId { get; set; }
	}

	public class Venue
	{
		public string venueName { get; set; }

		public string venueCode { get; set; }

		public string locationName { get; set; }

		public int venueId { get; set; }

		public string externalId { get; set; }

		public string countryCode { get; set; }

		public string countryCodeIOC { get; set; }

		public string country { get; set; }

		public double latitude { get; set; }

		public double longitude { get; set; }

		public string surfaceName { get; set; }

		public string venueNickname { get; set; }

		public int seatingCapacity { get; set; }

		public string venueNameInternational { get; set; }

		public string venueCodeInternational { get; set; }

		public string venueNicknameInternational { get; set; }

		public string suburb { get; set; }

		public string timezone { get; set; }
	}

	/// <summary>
	/// Identity and naming fields of one team. Team.details refers to it.
	/// </summary>
	public class Details
	{
		public string teamName { get; set; }

		public int teamId { get; set; }

		public string externalId { get; set; }

		public string internationalReference { get; set; }

		public string teamNickname { get; set; }

		public string teamCode { get; set; }

		public string countryCode { get; set; }

		public string countryCodeIOC { get; set; }

		public string country { get; set; }

		public string website { get; set; }

		public string teamNameInternational { get; set; }

		public string teamNicknameInternational { get; set; }

		public string teamCodeInternational { get; set; }

		public int isExhibition { get; set; }

		public object gsId { get; set; }
	}

	/// <summary>
	/// These two statistics classes expose public fields, not properties, unlike most classes here.
	/// </summary>
	public class CompetitionStatistics
	{
		public int sWins;
		public int sLosses;
	}

	public class ConferenceStatistics
	{
		public int sWins;
		public int sLosses;
	}

	/// <summary>
	/// isStarter is a nullable bool, so null stays distinct from false.
	/// </summary>
	public class Player
	{
		public int pno { get; set; }

		public string firstName { get; set; }

		public string familyName { get; set; }

		public string TVName { get; set; }

		public string scoreboardName { get; set; }

		public string internationalFirstName { get; set; }

		public string internationalFamilyName { get; set; }

		public string namePronunciation { get; set; }

		public string nickName { get; set; }

		public int personId { get; set; }

		public string externalId { get; set; }

		public string internationalReference { get; set; }

		public string nationalityCode { get; set; }

		public string nationalityCodeIOC { get; set; }

		public string nationality { get; set; }

		public string sportCountry { get; set; }

		public string sportCountryCode { get; set; }

		public string website { get; set; }

		public bool? isStarter { get; set; }

		public string shirtNumber { get; set; }

		public string homeShirtNumber { get; set; }

		public string awayShirtNumber { get; set; }

		public string playingPosition { get; set; }

		public string dob { get; set; }

		public string gender { get; set; }

		public double height { get; set; }

		public object gsId { get; set; }
	}

	/// <summary>
	/// isCoach is object and isOfficial is string here, while Official types them as string and
	/// int. Values cannot be copied between the two classes without converting them.
	/// </summary>
	public class Staff
	{
		public string staffType { get; set; }

		public string subStaffType { get; set; }

		public int staffOrder { get; set; }

		public object isCoach { get; set; }

		public string isOfficial { get; set; }

		public string shirtNumber { get; set; }

		public string firstName { get; set; }

		public string familyName { get; set; }

		public string TVName { get; set; }

		public string scoreboardName { get; set; }

		public string internationalFirstName { get; set; }

		public string internationalFamilyName { get; set; }

		public string nationalityCode { get; set; }

		public string nationalityCodeIOC { get; set; }

		public string nationality { get; set; }

		public string sportCountry { get; set; }

		public string sportCountryCode { get; set; }

		public string namePronunciation { get; set; }

		public string nickName { get; set; }

		public int personId { get; set; }

		public string externalId { get; set; }

		public string dob { get; set; }

		public object gsId { get; set; }
	}

	/// <summary>
	/// One side of a match: its details, season and conference records, roster, staff and
	/// teamNumber.
	/// </summary>
	public class Team
	{
		public Details details { get; set; }

		public CompetitionStatistics competitionStatistics { get; set; }

		public ConferenceStatistics conferenceStatistics { get; set; }

		public IList<Player> players { get; set; }

		public IList<Staff> staff { get; set; }

		public int teamNumber { get; set; }
	}

	/// <summary>
	/// A wrapper around the list, so the path from the root is matchInformation.teams.teams.
	/// </summary>
	public class Teams
	{
		public IList<Team> teams { get; set; }
	}

	public class MatchInformation
	{
		public Match match { get; set; }

		public League league { get; set; }

		public Competition competition { get; set; }

		public Venue venue { get; set; }

		public Teams teams { get; set; }
	}

	/// <summary>
	/// Timing and limit rules of a match, reached through Setup.periods.
	/// </summary>
	public class Periods
	{
		public int numberOfPeriods { get; set; }

		public int periodLength { get; set; }

		public int extraTime { get; set; }

		public int extraTimeLength { get; set; }

		public int numberOfTimeoutsAllowed { get; set; }

		public int numberOfSubstitutionsAllowed { get; set; }
	}

	public class Setup
	{
		public Periods periods { get; set; }

		public int pointsForWin { get; set; }

		public int pointsForWinTieBreak { get; set; }

		/// <summary>
		/// Starts as an empty string, so a newly built Setup has a non-null formula until something
		/// assigns null.
		/// </summary>
		public string customEfficiencyFormula { get; set; } = string.Empty;
	}

	/// <summary>
	/// Shares most members with Staff but types isCoach as string and isOfficial as int.
	/// </summary>
	public class Official
	{
		public string staffType { get; set; }

		public string subStaffType { get; set; }

		public int staffOrder { get; set; }

		public string isCoach { get; set; }

		public int isOfficial { get; set; }

		public string shirtNumber { get; set; }

		public string firstName { get; set; }

		public string familyName { get; set; }

		public string TVName { get; set; }

		public string scoreboardName { get; set; }

		public string internationalFirstName { get; set; }

		public string internationalFamilyName { get; set; }

		public string nationalityCode { get; set; }

		public string nationalityCodeIOC { get; set; }

		public string nationality { get; set; }

		public string sportCountry { get; set; }

		public string sportCountryCode { get; set; }

		public string namePronunciation { get; set; }

		public string nickName { get; set; }

		public int personId { get; set; }

		public string externalId { get; set; }

		public string dob { get; set; }

		public object gsId { get; set; }
	}

	/// <summary>
	/// Mixes properties and public fields: poolNumber through standingPoints are fields.
	/// </summary>
	public class Standing
	{
		public string teamName { get; set; }

		public string teamNickname { get; set; }

		public string teamCode { get; set; }

		public string teamNameInternational { get; set; }

		public string teamNicknameInternational { get; set; }

		public string teamCodeInternational { get; set; }

		public int competitorId { get; set; }

		public int poolNumber;

		public string phaseName;

		public int position;

		public int played;

		public int won;

		public int lost;

		public int drawn;

		public double standingPoints;

		public string roundNumber { get; set; }

		public DataObjects.MatchType matchType { get; set; }
	}

	/// <summary>
	/// Payload root for pre-match data: match information, setup, officials, standings and a list
	/// of matches.
	/// </summary>
	public class Data
	{
		public MatchInformation matchInformation { get; set; }

		public Setup setup { get; set; }

		public IList<Official> officials { get; set; }

		public IList<Standing> standings { get; set; }

		public IList<Match> matches { get; set; }
	}

	public class Response
	{
		public Meta meta { get; set; }

		public Data data { get; set; }
	}

	/// <summary>
	/// Outermost pre-match object, wrapping the Response that carries Meta and Data.
	/// </summary>
	public class SE_PrematchInfo
	{
		public Response response { get; set; }
	}
}
namespace Code.LicenseInfo
{
	/// <summary>
	/// Option entries are name/value string pairs with no typing. Callers interpret values by name.
	/// </summary>
	public class LicenseOption
	{
		public string name { get; set; }

		public string value { get; set; }
	}

	public class Image
	{
		public string url { get; set; }

		public string type { get; set; }
	}

	public class Match
	{
		public int competitionId { get; set; }

		public int matchId { get; set; }

		public int matchNumber { get; set; }

		public string matchName { get; set; }

		public string competitionName { get; set; }

		public string competitionNameInternational { get; set; }

		public string matchTime { get; set; }

		public string matchTimeUTC { get; set; }

		public string externalId { get; set; }

		public string streamKey { get; set; }

		public string homeTeamName { get; set; }

		public string homeTeamNameInternational { get; set; }

		public string homeTeamCode { get; set; }

		public string awayTeamName { get; set; }

		public string awayTeamNameInternational { get; set; }

		public string awayTeamCode { get; set; }

		public string venueName { get; set; }

		public List<Image> images { get; set; }
	}

	/// <summary>
	/// isBackup is an int, not a bool, and expiryDate is kept as a string. Nothing here parses
	/// either value.
	/// </summary>
	public class LicenseDataRAW
    {
        public string licenseCode { get; set; }

		public string name { get; set; }

		public int isBackup { get; set; }

		public string product { get; set; }

		public string sport { get; set; }

		public string expiryDate { get; set; }

		public string generationData { get; set; }

		public string adminPassword { get; set; }

		public List<LicenseOption> licenseOptions { get; set; }

		public List<Match> matches { get; set; }
	}

	/// <summary>
	/// licenseData and licenseSignature are kept as strings, and mc is an int. Data, Response and
	/// Match here reuse names from PrematchInfo, so qualify them when both namespaces are in scope.
	/// </summary>
	public class Data
	{
		public int mc { get; set; }

		public string licenseData { get; set; }

		public string licenseSignature { get; set; }
	}

	/// <summary>
	/// Carries status and error text beside the data. Nothing here ties status to whether data is
	/// present.
	/// </summary>
	public class Response
	{
		public string status { get; set; }

		public Data data { get; set; }

		public string error { get; set; }

		public string errormessage { get; set; }
	}

	public class SE_LicenseInfo
	{
		public Response response { get; set; }
	}
}
namespace Code
{
	/// <summary>
	/// Holds one static, mutable value shared across the whole process. It starts as
	/// SQLiteUnchecked until some code assigns another state, and there is no locking around reads
	/// or writes.
	/// </summary>
	public static class SQLiteCommons
	{
		public static SQLiteStatus SQLiteCryptStatus = SQLiteStatus.SQLiteUnchecked;
		public enum SQLiteStatus { SQLiteUnchecked, SQLiteEncrypted, SQLitePlainText };

    }
}
namespace DataObjects
{
	/// <summary>
	/// INSERT and DELETE take 0 and 1 implicitly. A new member added between DELETE and
	/// MODIFYQUALIFIER would also get 2 and duplicate MODIFYQUALIFIER's value.
	/// </summary>
	public enum PBP_Action_ProcessingType
	{
		INSERT,
		DELETE,
		MODIFYQUALIFIER = 2,
		/// <summary>
		/// The numeric values are fixed: INSERT is 0, DELETE is 1, MODIFYQUALIFIER is 2 and MODIFY is 3.
		/// Code that stores or sends these as numbers depends on these values
		/// staying as they are.
		/// </summary>
		MODIFY = 3
	}
}
namespace DataWarehouse.LiveStream.DataContracts
{
	/// <summary>
	/// With DataContract on the enum, DataContractSerializer writes each member as its EnumMember
	/// string rather than its member name. Matching on read is by exact string, so changing a Value
	/// breaks existing data.
	/// </summary>
	[DataContract]
	public enum ActionQualifier
	{
		[EnumMember(Value = "confirmed")]
		Confirmed,
		[EnumMember(Value = "blocked")]
		Blocked,
		[EnumMember(Value = "covered")]
		Covered,
		[EnumMember(Value = "negative")]
		Negative,
		[EnumMember(Value = "positive")]
		Positive,
		[EnumMember(Value = "attacker")]
		Attacker,
		[EnumMember(Value = "invasion")]
		Invasion,
		[EnumMember(Value = "blockAssist2")]
		BlockAssist2,
		[EnumMember(Value = "blockAssist3")]
		BlockAssist3,
		[EnumMember(Value = "blockSolo")]
		BlockSolo,
		[EnumMember(Value = "refereeDecision")]
		RefereeDecision,
		[EnumMember(Value = "teamIsRight")]
		TeamIsRight,
		[EnumMember(Value = "teamIsWrong")]
		TeamIsWrong,
		[EnumMember(Value = "inconclusive")]
		Inconclusive,
		[EnumMember(Value = "canceled")]
		Canceled,
		[EnumMember(Value = "requestedBy")]
		RequestedBy,
		[EnumMember(Value = "referee")]
		Referee,
		[EnumMember(Value = "team")]
		Team,
		[EnumMember(Value = "scoreChanges")]
		ScoreChanges,
		[EnumMember(Value = "assignScoreToRequestingTeam")]
		AssignScoreToRequestingTeam,
		[EnumMember(Value = "challengeType")]
		ChallengeType,
		[EnumMember(Value = "undefined")]
		Undefined,
		[EnumMember(Value = "ballInOut")]
		BallInOut,
		[EnumMember(Value = "blockTouch")]
		BlockTouch,
		[EnumMember(Value = "netTouch")]
		NetTouch,
		[EnumMember(Value = "antenna")]
		Antenna,
		[EnumMember(Value = "centerLineFault")]
		CenterLineFault,
		[EnumMember(Value = "serviceLineFault")]
		ServiceLineFault,
		[EnumMember(Value = "floorTouch")]
		FloorTouch,
		[EnumMember(Value = "other")]
		Other,
		[EnumMember(Value = "good")]
		Good,
		[EnumMember(Value = "perfect")]
		Perfect,
		[EnumMember(Value = "challenge")]
		Challenge,
		[EnumMember(Value = "inReview")]
		InReview,
		[EnumMember(Value = "inverted")]
		Inverted,
		[EnumMember(Value = "assigned")]
		Assigned,
		[EnumMember(Value = "method")]
		Method,
		[EnumMember(Value = "set")]
		Set,
		[EnumMember(Value = "spike")]
		Spike,
		[EnumMember(Value = "receptionTeamError")]
		ReceptionTeamError,
		[EnumMember(Value = "server")]
		Server,
		[EnumMember(Value = "sanctionType")]
		SanctionType,
		/// <summary>
		/// The card members write the prefix "sanctionType:" before the card name, while
		/// SanctionType alone writes just "sanctionType".
		/// </summary>
		[EnumMember(Value = "sanctionType:yellowCard")]
		YellowCard,
		[EnumMember(Value = "sanctionType:redCard")]
		RedCard,
		[EnumMember(Value = "sanctionType:yellowRedCard")]
		YellowRedCard,
		[EnumMember(Value = "warning")]
		Warning,
		[EnumMember(Value = "penalty")]
		Penalty,
		[EnumMember(Value = "expulsion")]
		Expulsion,
		[EnumMember(Value = "disqualification")]
		Disqualification,
		[EnumMember(Value = "staffId")]
		StaffId,
		[EnumMember(Value = "poor")]
		Poor,
		[EnumMember(Value = "veryPositive")]
		VeryPositive,
		/// <summary>
		/// The member is named assist in lower case. The serialized string comes from Value, so
		/// renaming the member leaves the wire format as it is.
		/// </summary>
		[EnumMember(Value = "assist")]
		assist,
		[EnumMember(Value = "libero")]
		Libero,
		[EnumMember(Value = "end")]
		End,
		[EnumMember(Value = "start")]
		Start,
		/// <summary>
		/// These values are all lower case, for example "teamlate" rather than camelCase. Because
		/// matching is exact, "teamLate" would not map to this member.
		/// </summary>
		[EnumMember(Value = "prevgame")]
		Prevgame,
		[EnumMember(Value = "teamlate")]
		Teamlate,
		[EnumMember(Value = "early")]
		Early,
		[EnumMember(Value = "underreview")]
		Underreview,
		[EnumMember(Value = "equipment")]
		Equipment,
		[EnumMember(Value = "venue")]
		Venue,
		[EnumMember(Value = "weather")]
		Weather,
		[EnumMember(Value = "spectator")]
		Spectator,
		[EnumMember(Value = "medical")]
		Medical,
		[EnumMember(Value = "statistics")]
		Statistics,
		[EnumMember(Value = "score")]
		Score,
		[EnumMember(Value = "toKill")]
		ToKill,
		[EnumMember(Value = "pointScoring")]
		PointScoring,
		[EnumMember(Value = "sideOut")]
		SideOut,
		[EnumMember(Value = "firstBall")]
		FirstBall,
		[EnumMember(Value = "firstTransition")]
		FirstTransition,
		[EnumMember(Value = "transition")]
		Transition
	}

	/// <summary>
	/// Several strings, such as "start", "end" and "firstBall", also occur in ActionQualifier. Each
	/// enum maps them independently, so the target type decides which member a string becomes.
	/// </summary>
	[DataContract]
	public enum ActionSubtype
	{
		/// <summary>
		/// None is written as an empty string, so an empty subtype value reads back as None.
		/// </summary>
		[EnumMember(Value = "")]
		None,
		[EnumMember(Value = "start")]
		Start,
		[EnumMember(Value = "end")]
		End,
		[EnumMember(Value = "error")]
		Error,
		[EnumMember(Value = "in")]
		In,
		[EnumMember(Value = "over")]
		Over,
		[EnumMember(Value = "afterRally")]
		AfterRally,
		[EnumMember(Value = "duringRally")]
		DuringRally,
		[EnumMember(Value = "officialInjury")]
		OfficialInjury,
		[EnumMember(Value = "playerInjury")]
		PlayerInjury,
		[EnumMember(Value = "staffInjury")]
		StaffInjury,
		[EnumMember(Value = "ace")]
		Ace,
		[EnumMember(Value = "attack")]
		Attack,
		[EnumMember(Value = "block")]
		Block,
		[EnumMember(Value = "sanction")]
		Sanction,
		[EnumMember(Value = "player")]
		Player,
		[EnumMember(Value = "staff")]
		Staff,
		[EnumMember(Value = "team")]
		Team,
		[EnumMember(Value = "out")]
		Out,
		[EnumMember(Value = "facultative")]
		Facultative,
		[EnumMember(Value = "media")]
		Media,
		[EnumMember(Value = "technical")]
		Technical,
		[EnumMember(Value = "firstBall")]
		FirstBall,
		[EnumMember(Value = "firstTransition")]
		FirstTransition,
		[EnumMember(Value = "transition")]
		Transition,
		[EnumMember(Value = "enters")]
		Enters,
		[EnumMember(Value = "exits")]
		Exits,
		[EnumMember(Value = "delayed")]
		Delayed,
		[EnumMember(Value = "loaded")]
		Loaded,
		[EnumMember(Value = "ready")]
		Ready,
		/// <summary>
		/// The member is InProgress, but the wire string is the lower-case "inprogress";
		/// PeriodBreak follows the same pattern.
		/// </summary>
		[EnumMember(Value = "inprogress")]
		InProgress,
		[EnumMember(Value = "periodbreak")]
		PeriodBreak,
		[EnumMember(Value = "interrupted")]
		Interrupted,
		[EnumMember(Value = "cancelled")]
		Cancelled,
		[EnumMember(Value = "rescheduled")]
		Rescheduled,
		[EnumMember(Value = "finished")]
		Finished,
		[EnumMember(Value = "protested")]
		Protested,
		[EnumMember(Value = "complete")]
		Complete,
		[EnumMember(Value = "pending")]
		Pending,
		[EnumMember(Value = "started")]
		Started,
		[EnumMember(Value = "ended")]
		Ended,
		[EnumMember(Value = "confirmed")]
		Confirmed,
		[EnumMember(Value = "unreliable")]
		Unreliable,
		[EnumMember(Value = "reliable")]
		Reliable
	}
}
