/*
 * Converts prematch data from the in-arena source (the Code.PrematchInfo types) into the plugin's
 * DataObjects match model, and sends JSON status and result commands to connected LS clients.
 * FillInarenaMatchInfo builds a fresh InArenaMatch in the shared static TempServerPluginMatch and
 * copies the competition, venue, league and match blocks into it. It then hands setup, teams (with
 * their players and staff) and officials to the helper fill methods, and returns that same object.
 * Each Send_ method puts a command name and string parameters in a PluginCommand from "PLG" to
 * "LS", serializes it with Json.NET and broadcasts it as one line through ServerPlugin, logging
 * any failure instead of throwing. setMatchSetup reads set and score limits for one match from the
 * SQLite Matches table into ServerPluginMatch and raises its SetupToUpdate flag.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Code;
using Code.PrematchInfo;
using DataObjects;
using log4net;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using SimpleTCP;

namespace InArenaPlugin
{
    internal partial class InArenaPlugin
    {
        /// <summary>
        /// Builds the plugin-side match from one prematch payload. The result is stored in the
        /// static TempServerPluginMatch as well as returned, so a second call replaces the object
        /// reachable through that field. A null competition, venue, league or match block leaves
        /// the matching defaults of a new InArenaMatch, and a null teams block skips both teams.
        /// Enum text fields are parsed with Enum.Parse, so a non-empty value that is not an exact
        /// member name throws out of this method.
        /// </summary>
        private static InArenaMatch FillInarenaMatchInfo(Code.PrematchInfo.Data matchData)
        {
            // A new instance on each call, so nothing from an earlier match carries over into the
            // model being filled.
            TempServerPluginMatch = new InArenaMatch();
            if (matchData.matchInformation.competition != null)
            {
                // An empty ageGroup keeps the model's default. Any other text must name an
                // AgeGroup member exactly, because this Enum.Parse overload is case-sensitive and
                // throws on unknown names.
                if (!matchData.matchInformation.competition.ageGroup.Equals(""))
                {
                    TempServerPluginMatch.matchInfo.competition.ageGroup = (AgeGroup)Enum.Parse(typeof(AgeGroup), matchData.matchInformation.competition.ageGroup);
                }
                TempServerPluginMatch.matchInfo.competition.competitionAbbrev = matchData.matchInformation.competition.competitionAbbrev;
                TempServerPluginMatch.matchInfo.competition.competitionAbbrevInternational = matchData.matchInformation.competition.competitionAbbrevInternational;
                // Same rule as ageGroup: an empty string keeps the default Standard, and other
                // text must match a member name exactly.
                if (!matchData.matchInformation.competition.standard.Equals(""))
                {
                    TempServerPluginMatch.matchInfo.competition.standard = (Standard)Enum.Parse(typeof(Standard), matchData.matchInformation.competition.standard);
                }

                TempServerPluginMatch.matchInfo.competition.competitionId = matchData.matchInformation.competition.competitionId;
                TempServerPluginMatch.matchInfo.competition.competitionName = matchData.matchInformation.competition.competitionName;
                TempServerPluginMatch.matchInfo.competition.competitionNameInternational = matchData.matchInformation.competition.competitionNameInternational;
                TempServerPluginMatch.matchInfo.competition.externalId = matchData.matchInformation.competition.externalId;
                TempServerPluginMatch.matchInfo.competition.twitter = matchData.matchInformation.competition.twitter;
                // As for ageGroup and standard, an empty gender keeps the default. Any other value
                // must be an exact Gender name, or Enum.Parse throws.
                if (!matchData.matchInformation.competition.gender.Equals(""))
                {
                    TempServerPluginMatch.matchInfo.competition.gender = (Gender)Enum.Parse(typeof(Gender), matchData.matchInformation.competition.gender);
                }
                TempServerPluginMatch.matchInfo.competition.year = matchData.matchInformation.competition.year;
                // The neutral-venue and conference flags are set inside the competition block,
                // although their values come from the match block. When competition is null they
                // keep the new model's defaults. Any positive atNeutralVenue counts as neutral;
                // zero or a negative value does not.
                TempServerPluginMatch.matchInfo.venue.isNeutralVenue = IsNeutralVenue.ISNOTNEWTRAL;
                if (matchData.matchInformation.match.atNeutralVenue > 0)
                {
                    TempServerPluginMatch.matchInfo.venue.isNeutralVenue = IsNeutralVenue.ISNEWTRAL;
                }
                // Same positive-means-true rule: inConference 1 gives ISINCONFERENCE and 0 gives
                // NOTINCONFERENCE.
                TempServerPluginMatch.matchInfo.match.inConference = InConference.NOTINCONFERENCE;
                if (matchData.matchInformation.match.inConference > 0)
                {
                    TempServerPluginMatch.matchInfo.match.inConference = InConference.ISINCONFERENCE;
                }
            }
            // The "US" default survives only when the venue block is null. With a venue present,
            // the venue's countryCodeIOC overwrites it, even when that value is empty.
            TempServerPluginMatch.matchInfo.venue.countryCodeIOC = "US";
            if (matchData.matchInformation.venue != null)
            {
                
                TempServerPluginMatch.matchInfo.venue.venueName = matchData.matchInformation.venue.venueName;
                TempServerPluginMatch.matchInfo.venue.venueCode = matchData.matchInformation.venue.venueCode;
                TempServerPluginMatch.matchInfo.venue.venueNickname = matchData.matchInformation.venue.venueNickname;
                TempServerPluginMatch.matchInfo.venue.venueId = matchData.matchInformation.venue.venueId;
                TempServerPluginMatch.matchInfo.venue.externalId = matchData.matchInformation.venue.externalId;
                TempServerPluginMatch.matchInfo.venue.venueNameInternational = matchData.matchInformation.venue.venueNameInternational;
                TempServerPluginMatch.matchInfo.venue.venueCodeInternational = matchData.matchInformation.venue.venueCodeInternational;
                TempServerPluginMatch.matchInfo.venue.venueNicknameInternational = matchData.matchInformation.venue.venueNicknameInternational;
                TempServerPluginMatch.matchInfo.venue.countryCode = matchData.matchInformation.venue.countryCode;
                TempServerPluginMatch.matchInfo.venue.countryCodeIOC = matchData.matchInformation.venue.countryCodeIOC;
                TempServerPluginMatch.matchInfo.venue.country = matchData.matchInformation.venue.country;
                TempServerPluginMatch.matchInfo.venue.suburb = matchData.matchInformation.venue.suburb;
                // Convert.ToDecimal turns the source coordinates into decimal values; a null
                // source becomes 0.
                TempServerPluginMatch.matchInfo.venue.latitude = Convert.ToDecimal(matchData.matchInformation.venue.latitude);
                TempServerPluginMatch.matchInfo.venue.longitude = Convert.ToDecimal(matchData.matchInformation.venue.longitude);
                TempServerPluginMatch.matchInfo.venue.surfaceName = matchData.matchInformation.venue.surfaceName;
                TempServerPluginMatch.matchInfo.venue.seatingCapacity = matchData.matchInformation.venue.seatingCapacity;
                TempServerPluginMatch.matchInfo.venue.timezone = matchData.matchInformation.venue.timezone;
               
            }
            if (matchData.matchInformation.league != null)
            {
                TempServerPluginMatch.matchInfo.league.leagueName = matchData.matchInformation.league.leagueName;
                TempServerPluginMatch.matchInfo.league.leagueAbbrev = matchData.matchInformation.league.leagueAbbrev;
                TempServerPluginMatch.matchInfo.league.leagueNameInternational = matchData.matchInformation.league.leagueNameInternational;
                TempServerPluginMatch.matchInfo.league.leagueAbbrevInternational = matchData.matchInformation.league.leagueAbbrevInternational;
                // leagueId arrives as text and is converted only when it is present and non-empty,
                // so a missing id keeps the model's default. Non-numeric text makes
                // Convert.ToInt32 throw.
                if (matchData.matchInformation.league.leagueId != null && !matchData.matchInformation.league.leagueId.Equals(""))
                {
                    TempServerPluginMatch.matchInfo.league.leagueId = Convert.ToInt32(matchData.matchInformation.league.leagueId);
                }
                TempServerPluginMatch.matchInfo.league.externalId = matchData.matchInformation.league.externalId;
                TempServerPluginMatch.matchInfo.league.countryCode = matchData.matchInformation.league.countryCode;
                TempServerPluginMatch.matchInfo.league.countryCodeIOC = matchData.matchInformation.league.countryCodeIOC;
                TempServerPluginMatch.matchInfo.league.country = matchData.matchInformation.league.country;
                // An empty geographicRegion keeps the default; any other text must be an exact
                // GeographicRegion member name.
                if (!matchData.matchInformation.league.geographicRegion.Equals(""))
                {
                    TempServerPluginMatch.matchInfo.league.geographicRegion = (GeographicRegion)Enum.Parse(typeof(GeographicRegion), matchData.matchInformation.league.geographicRegion);
                }
            }
            if (matchData.matchInformation.match != null)
            {
                // The UTC string wins when both times are given, and the local matchTime is used
                // only when matchTimeUTC is empty. Both must follow the pattern yyyy-MM-dd
                // HH:mm:ss exactly, with a 24-hour clock, or ParseExact throws.
                if (!matchData.matchInformation.match.matchTimeUTC.Equals(""))
                {
                    TempServerPluginMatch.matchInfo.match.matchTime = DateTime.ParseExact(matchData.matchInformation.match.matchTimeUTC, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (!matchData.matchInformation.match.matchTime.Equals(""))
                {
                    TempServerPluginMatch.matchInfo.match.matchTime = DateTime.ParseExact(matchData.matchInformation.match.matchTime, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal);
                }
                // ParseExact yields a DateTime of unspecified kind, and ToLocalTime treats that
                // kind as UTC, so matchTimeUTC is shifted by the local offset. The matchTime
                // fallback is read as local time and stays as it is. When both strings are empty,
                // the model's existing matchTime is the value converted.
                TempServerPluginMatch.matchInfo.match.matchTime = TempServerPluginMatch.matchInfo.match.matchTime.ToLocalTime();
                TempServerPluginMatch.matchInfo.match.matchId = matchData.matchInformation.match.matchId;
                TempServerPluginMatch.matchInfo.match.matchName = matchData.matchInformation.match.matchName;
                TempServerPluginMatch.matchInfo.match.matchNumber = matchData.matchInformation.match.matchNumber;
                TempServerPluginMatch.matchInfo.match.phaseName = matchData.matchInformation.match.phaseName;
                TempServerPluginMatch.matchInfo.match.poolNumber = matchData.matchInformation.match.poolNumber;
                TempServerPluginMatch.matchInfo.match.roundDescription = matchData.matchInformation.match.roundDescription;
                TempServerPluginMatch.matchInfo.match.roundNumber = matchData.matchInformation.match.roundNumber;
                // matchType is parsed without an empty check, so it must always hold an exact
                // DataObjects.MatchType name; an empty string makes Enum.Parse throw.
                TempServerPluginMatch.matchInfo.match.matchType = (DataObjects.MatchType)Enum.Parse(typeof(DataObjects.MatchType), matchData.matchInformation.match.matchType);
                TempServerPluginMatch.matchInfo.match.twitterHashtag = matchData.matchInformation.match.twitterHashtag;
                TempServerPluginMatch.matchInfo.match.externalId = matchData.matchInformation.match.externalId;
            }

            // Runs after the competition block because FillInArenaInfoSetup copies inConference
            // and isNeutralVenue from matchInfo. Moving this call earlier would pass the
            // constructor defaults into the settings instead.
            FillInArenaInfoSetup(TempServerPluginMatch.matchsetup, TempServerPluginMatch.matchInfo, matchData.setup);

            // The first team in the list becomes team1 and is marked home; the second becomes
            // team2 and is marked not home. Entries beyond two are ignored, and with only one
            // team, team2 keeps its defaults.
            if (matchData.matchInformation.teams != null)
            {
                if (matchData.matchInformation.teams.teams.Count > 0)
                {
                    FillInArenaInfoTeams(TempServerPluginMatch.team1, matchData.matchInformation.teams.teams[0]);
                    TempServerPluginMatch.team1.detail.isHomeCompetitor = EnumTrueFalse.VALUE_true;
                    FillInArenaInfoStaff(TempServerPluginMatch.team1.staff, matchData.matchInformation.teams.teams[0].staff);
                }

                if (matchData.matchInformation.teams.teams.Count > 1)
                {
                    FillInArenaInfoTeams(TempServerPluginMatch.team2, matchData.matchInformation.teams.teams[1]);
                    TempServerPluginMatch.team2.detail.isHomeCompetitor = EnumTrueFalse.VALUE_false;
                    FillInArenaInfoStaff(TempServerPluginMatch.team2.staff, matchData.matchInformation.teams.teams[1].staff);
                }
            }

            // Makes the two team codes differ, comparing them case-insensitively. A code shorter
            // than three characters gets "2" appended: "AB" against "ab" turns team2 into "ab2". A
            // longer code drops its first character and keeps only the next two before appending
            // "2": "LAKERS" becomes "AK2". The comparison is repeated after each change.
            while (TempServerPluginMatch.team2.detail.teamCode.ToLower().Equals(TempServerPluginMatch.team1.detail.teamCode.ToLower()))
            {
                // i is reset to 2 on every pass, so each change appends the same digit.
                int i = 2;
                if (TempServerPluginMatch.team2.detail.teamCode.Length < 3)
                {
                    TempServerPluginMatch.team2.detail.teamCode = TempServerPluginMatch.team2.detail.teamCode + i.ToString();
                }
                else
                {
                    TempServerPluginMatch.team2.detail.teamCode = TempServerPluginMatch.team2.detail.teamCode.Substring(1, 2) + i.ToString();
                }
            }
           
            // Officials are filled last and independently of the teams; FillInArenaInfoOfficials
            // clears both of its target lists first.
            FillInArenaInfoOfficials(TempServerPluginMatch.officials, matchData.officials);
            return TempServerPluginMatch;
        }

        /// <summary>
        /// Copies period, timeout, substitution and scoring limits from the prematch setup into the
        /// plugin settings, together with the conference and neutral-venue flags already resolved
        /// into PluginMatchInformation. Any exception, such as a null periods block, is logged at
        /// Info and swallowed. Fields assigned before the failure keep their new values, and the
        /// rest keep whatever they held.
        /// </summary>
        private static void FillInArenaInfoSetup(DataObjects.Setup Pluginsetup, DataObjects.MatchInformation PluginMatchInformation, Code.PrematchInfo.Setup InArenaSetup)
        {
            try
            {
                //Settings
                Pluginsetup.settings.inConference = PluginMatchInformation.match.inConference;
                Pluginsetup.settings.isNeutralVenue = PluginMatchInformation.venue.isNeutralVenue;
                Pluginsetup.settings.numberOfGameSet = InArenaSetup.periods.numberOfPeriods;
                Pluginsetup.settings.gameSetLenght = InArenaSetup.periods.periodLength;
                Pluginsetup.settings.timeouts = InArenaSetup.periods.numberOfTimeoutsAllowed;
                Pluginsetup.settings.substitutions = InArenaSetup.periods.numberOfSubstitutionsAllowed;
                Pluginsetup.settings.pointsForWin = InArenaSetup.pointsForWin;
                Pluginsetup.settings.pointsForWinTieBreak = InArenaSetup.pointsForWinTieBreak;
                Pluginsetup.settings.customEfficiencyFormula = InArenaSetup.customEfficiencyFormula;
            }
            catch (Exception)
            {
                Server_Logger.Info("Error filling Match setup");
            }
        }
        
        /// <summary>
        /// Replaces the contents of the target staff list with one new Staff per source entry, in
        /// source order. The staff type string is mapped through PlugIn_SE_Library; the other
        /// fields are copied as they stand. An empty source list leaves the target empty.
        /// </summary>
        private static void FillInArenaInfoStaff(List<DataObjects.Staff> PlugInStaff, IList<Code.PrematchInfo.Staff> InArenastaff)
        {
            PlugInStaff.Clear();
            for (int index = 0; index < InArenastaff.Count; index++)
            {
                DataObjects.Staff tempstaff = new DataObjects.Staff();
                tempstaff.type = PlugIn_SE_Library.getLS_StaffType_From_IA_StaffType(InArenastaff[index].staffType);
                tempstaff.personId = InArenastaff[index].personId;
                tempstaff.familyName = InArenastaff[index].familyName;
                tempstaff.firstName = InArenastaff[index].firstName;
                tempstaff.TVName = InArenastaff[index].TVName;
                tempstaff.internationalFamilyName = InArenastaff[index].internationalFamilyName;
                tempstaff.internationalFirstName = InArenastaff[index].internationalFirstName;
                tempstaff.nickName = InArenastaff[index].nickName;
                tempstaff.nationality = InArenastaff[index].nationality;
                tempstaff.nationalityCode = InArenastaff[index].nationalityCode;
                tempstaff.nationalityCodeIOC = InArenastaff[index].nationalityCodeIOC;
                PlugInStaff.Add(tempstaff);

            }
        }

        /// <summary>
        /// Sorts each prematch official into one of two lists by its staffType text. The first
        /// group of type strings becomes Operators, and the four referee and judge strings become
        /// Referees. Matching is exact and case-sensitive, so a lowercase "scorer" falls to the
        /// default branch. Both lists are cleared first, so they hold only entries from this
        /// payload.
        /// </summary>
        private static void FillInArenaInfoOfficials(Officials PlugInOfficials, IList<Code.PrematchInfo.Official> InArenaOfficials)
        {
            PlugInOfficials.officials.Clear();
            PlugInOfficials.operators.Clear();
            for (int index = 0; index < InArenaOfficials.Count; index++)
            {
                switch (InArenaOfficials[index].staffType)
                {
                    case "STATISTICIAN":
                    case "COMMISSIONER":
                    case "CHREW_CHIEF":
                    case "STAT_CALLER":
                    case "SCORER":
                    case "SCORERASSISTANT":
                    case "VIDEOCHALLENGE":
                    case "STAT_OPERATOR":
                    case "TECHNICAL_DELEGATE":
                        {
                            addOperator(PlugInOfficials.operators, InArenaOfficials[index]);
                            break;
                        }

                    case "1ST_REFEREE":
                    case "2ND_REFEREE":
                    case "VIDEO_ASSISTANT_REFEREE":
                    case "LINE_JUDGE":
                        {
                            addOfficial(PlugInOfficials.officials, InArenaOfficials[index]);
                            break;
                        }
                    default:
                        {
                            // ! we don't save official with a unknown type
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Builds one Operator from a prematch official and appends it to the list. An empty or
        /// "-1" externalId is stored as "0", so both forms of an absent id end up as one value:
        /// "-1" becomes "0", while "57" stays "57". The staffType string is mapped to an operator
        /// type through PlugIn_SE_Library.
        /// </summary>
        private static void addOperator(List<DataObjects.Operator> PlugInOperators, Code.PrematchInfo.Official official_member)
        {
            DataObjects.Operator tempoperator = new DataObjects.Operator();
            tempoperator.externalId = official_member.externalId;
            if (tempoperator.externalId.Equals("") || tempoperator.externalId.Equals("-1"))
            {
                tempoperator.externalId = "0";
            }
            tempoperator.familyName = official_member.familyName;
            tempoperator.firstName = official_member.firstName;
            tempoperator.nationality = official_member.nationality;
            tempoperator.nationalityCode = official_member.nationalityCode;
            tempoperator.nationalityCodeIOC = official_member.nationalityCodeIOC;
            tempoperator.personId = official_member.personId;
            tempoperator.nickName = official_member.nickName;
            tempoperator.TVName = official_member.TVName;
            
            tempoperator.type = PlugIn_SE_Library.getLS_OperatorType_From_IA_OperatorType(official_member.staffType);
            PlugInOperators.Add(tempoperator);
        }

        /// <summary>
        /// Builds one Referee from a prematch official, using the same externalId rule as
        /// addOperator ("" or "-1" becomes "0"). The international names are copied only when not
        /// null, so a null source leaves the Referee's own value in place. An empty IOC nationality
        /// code is replaced by "US".
        /// </summary>
        private static void addOfficial(List<DataObjects.Referee> PlugInOfficials, Code.PrematchInfo.Official official_member)
        {
            DataObjects.Referee tempreferee = new DataObjects.Referee();
            tempreferee.externalId = official_member.externalId;
            if (tempreferee.externalId.Equals("") || tempreferee.externalId.Equals("-1"))
            {
                tempreferee.externalId = "0";
            }
            tempreferee.familyName = official_member.familyName;
            tempreferee.firstName = official_member.firstName;
            if (official_member.internationalFamilyName != null)
            {
                tempreferee.intertnationalfamilyName = official_member.internationalFamilyName;
            }
            if (official_member.internationalFirstName != null)
            {
                tempreferee.intertnationalfirstName = official_member.internationalFirstName;
            }
            tempreferee.nationality = official_member.nationality;
            tempreferee.nationalityCode = official_member.nationalityCode;
            tempreferee.nationalityCodeIOC = official_member.nationalityCodeIOC;
            if (tempreferee.nationalityCodeIOC.Equals(""))
            {
                tempreferee.nationalityCodeIOC = "US";
            }
            tempreferee.personId = official_member.personId;
            tempreferee.TVName = official_member.TVName;
            tempreferee.nickName = official_member.nickName;
            tempreferee.type = getRefereeTypeFromString(official_member.staffType);
            PlugInOfficials.Add(tempreferee);

        }

        /// <summary>
        /// Maps the four referee staffType strings to RefereeType values; VIDEO_ASSISTANT_REFEREE
        /// maps to ReftypeThird and LINE_JUDGE to ReftypeFifth. Any other text falls back to
        /// ReftypeFirst. Through addOfficial as called from FillInArenaInfoOfficials, only the four
        /// listed strings arrive here.
        /// </summary>
        private static RefereeType getRefereeTypeFromString(string reftype)
        {
            switch (reftype)
            {
                case "1ST_REFEREE": return RefereeType.ReftypeFirst;
                case "2ND_REFEREE": return RefereeType.ReftypeSecond;
                case "VIDEO_ASSISTANT_REFEREE": return RefereeType.ReftypeThird;
                case "LINE_JUDGE": return RefereeType.ReftypeFifth;
                default: return RefereeType.ReftypeFirst;
            }
        }

        /// <summary>
        /// Copies one prematch team into a plugin Team: win and loss statistics, then team details,
        /// then the player list. A missing statistics block gives 0 wins and 0 losses. Any
        /// exception while reading the statistics is logged and forces all four counters to 0, so
        /// the later fields are still filled.
        /// </summary>
        private static void FillInArenaInfoTeams(DataObjects.Team PlugInteam, Code.PrematchInfo.Team InArenaTeam)
        {
            try
            {
                PlugInteam.competitionStatistics.sWins = InArenaTeam.competitionStatistics != null ? InArenaTeam.competitionStatistics.sWins : 0;
                PlugInteam.competitionStatistics.sLosses =
                    InArenaTeam.competitionStatistics != null ? InArenaTeam.competitionStatistics.sLosses : 0;

                PlugInteam.conferenceStatistics.sWins = InArenaTeam.conferenceStatistics != null ? InArenaTeam.conferenceStatistics.sWins : 0;
                PlugInteam.conferenceStatistics.sLosses = InArenaTeam.conferenceStatistics != null ? InArenaTeam.conferenceStatistics.sLosses : 0;                

            }
            catch (Exception e)
            {
                Server_Logger.Info("stat_competitions or : stat_conference not found." + e.ToString());
                PlugInteam.competitionStatistics.sWins = 0;
                PlugInteam.competitionStatistics.sLosses = 0;
                PlugInteam.conferenceStatistics.sWins = 0;
                PlugInteam.conferenceStatistics.sLosses = 0;
            }

            PlugInteam.teamNumber = InArenaTeam.teamNumber;

            PlugInteam.detail.teamName = InArenaTeam.details.teamName;
            PlugInteam.detail.teamId = InArenaTeam.details.teamId;
            PlugInteam.detail.externalId = InArenaTeam.details.externalId;
            PlugInteam.detail.internationalReference = InArenaTeam.details.internationalReference;
            PlugInteam.detail.teamNickname = InArenaTeam.details.teamNickname;
            PlugInteam.detail.teamCode = InArenaTeam.details.teamCode;
            // A blank teamCode is derived from the first three characters of teamName,
            // upper-cased: "Lakers" gives "LAK".
            if(PlugInteam.detail.teamCode.Equals(""))
            {
                PlugInteam.detail.teamCode = PlugInteam.detail.teamName.Substring(0,3).ToUpper();
            }
            
            
            // teamCodeLong is always cleared rather than copied from the source.
            PlugInteam.detail.teamCodeLong = "";
            PlugInteam.detail.country = InArenaTeam.details.country;
            PlugInteam.detail.countryCode = InArenaTeam.details.countryCode;
            PlugInteam.detail.countryCodeIOC = InArenaTeam.details.countryCodeIOC;
            PlugInteam.detail.website = InArenaTeam.details.website;
            PlugInteam.detail.teamNameInternational = InArenaTeam.details.teamNameInternational;
            PlugInteam.detail.teamNicknameInternational = InArenaTeam.details.teamNicknameInternational;
            PlugInteam.detail.teamCodeInternational = InArenaTeam.details.teamCodeInternational;
            // Only an isExhibition value of 1 marks an exhibition game; 0, 2 or any other value
            // gives VALUE_false.
            PlugInteam.detail.isExhibitiongame = InArenaTeam.details.isExhibition == 1 ? EnumTrueFalse.VALUE_true : EnumTrueFalse.VALUE_false;
            // Players are filled last and replace the team's existing player list.
            FillInArenaInfoPlayers(PlugInteam, InArenaTeam);
        }

        /// <summary>
        /// Rebuilds the team's player list from the prematch players in source order and logs how
        /// many were loaded. personId is text in the source and an int here. It is converted only
        /// when non-empty, so an empty id keeps the Player default. Non-numeric text throws out of
        /// the loop and leaves the list partly filled.
        /// </summary>
        private static void FillInArenaInfoPlayers(DataObjects.Team plugInteam, Code.PrematchInfo.Team inArenaTeam)
        {
            plugInteam.players.Clear();
            for (int index = 0; index < inArenaTeam.players.Count; index++)
            {
                DataObjects.Player tempplayer = new DataObjects.Player();
                tempplayer.pno = inArenaTeam.players[index].pno;
                if(!inArenaTeam.players[index].personId.Equals(""))
                {
                    tempplayer.personId = Convert.ToInt32(inArenaTeam.players[index].personId);
                }
                
                tempplayer.familyName = inArenaTeam.players[index].familyName;
                tempplayer.firstName = inArenaTeam.players[index].firstName;
                    // An empty height leaves the Player default in place instead of copying the
                    // empty value.
                    if(!inArenaTeam.players[index].height.Equals(""))
                    {
                        tempplayer.height = inArenaTeam.players[index].height;
                    }
                    
                    tempplayer.shirtNumber = inArenaTeam.players[index].shirtNumber;
                    tempplayer.scoreboardName = inArenaTeam.players[index].scoreboardName;
                    tempplayer.TVName = inArenaTeam.players[index].TVName;
                    tempplayer.internationalFamilyName = inArenaTeam.players[index].internationalFamilyName;
                    tempplayer.internationalFirstName = inArenaTeam.players[index].internationalFirstName;
                    tempplayer.nickName = inArenaTeam.players[index].nickName;
                    tempplayer.website = inArenaTeam.players[index].website;
                    tempplayer.externalId = inArenaTeam.players[index].externalId;
                    tempplayer.internationalReference = inArenaTeam.players[index].internationalReference;
                    tempplayer.nationality = inArenaTeam.players[index].nationality;
                    tempplayer.nationalityCode = inArenaTeam.players[index].nationalityCode;
                    tempplayer.nationalityCodeIOC = inArenaTeam.players[index].nationalityCodeIOC;
                    try
                    {
                        // Wraps playingPosition in quotes so that Json.NET reads it as a JSON
                        // string and converts it to a PlayerRole member; a position X becomes the
                        // JSON text "X". Any value Json.NET cannot map throws and is turned into
                        // PlayerRole.empty, so a bad position does not stop the player load.
                        tempplayer.role = JsonConvert.DeserializeObject<DataObjects.PlayerRole>("\"" + inArenaTeam.players[index].playingPosition + "\"");
                    }
                    catch (Exception)
                    {
                        tempplayer.role = DataObjects.PlayerRole.empty;
                    }

                    // dob is parsed with DateTime.Parse under the current culture, so the accepted
                    // formats follow the machine's regional settings. A null or empty dob leaves
                    // the default.
                    if (inArenaTeam.players[index].dob != null && !inArenaTeam.players[index].dob.Equals(""))
                    {
                        tempplayer.dob = DateTime.Parse(inArenaTeam.players[index].dob);
                    }
                   
                plugInteam.players.Add(tempplayer);


            }
            Server_Logger.Info("Loaded  " + inArenaTeam.players.Count + " player(s)");

        }

        /// <summary>
        /// Writes one line to the in-arena client connection. When no client has been assigned, the
        /// message is dropped silently.
        /// </summary>
        private static void SendPlugInCommandToCLient(string message)
        {
            if (PluginToIAClient == null) { return; }
            PluginToIAClient.WriteLine(message);
        }

        /// <summary>
        /// Tells the LS clients whether the in-arena server is active, along with an error text.
        /// Both values travel as strings, with IsActive as "True" or "False" from bool.ToString.
        /// Like the other Send_ methods, this one logs any failure as Fatal and does not rethrow
        /// it, so the caller gets no exception from sending.
        /// </summary>
        private static void Send_IA_Server_Status(bool IsActive, string _MSG)
        {
            try
            {
                DataObjects.PluginCommand Parent_Command = new DataObjects.PluginCommand();
                Parent_Command.Source = "PLG";
                Parent_Command.Destination.Add("LS");
                Parent_Command.Command = "setInArenaServerStatus";

                DataObjects.PluginCommandParameters paramObj = new DataObjects.PluginCommandParameters();
                paramObj.ParamName = "IsActive";
                paramObj.ParamValue = IsActive.ToString();
                Parent_Command.Parameters.Add(paramObj);

                DataObjects.PluginCommandParameters paramObj2 = new DataObjects.PluginCommandParameters();
                paramObj2.ParamName = "ErrorMSG";
                paramObj2.ParamValue = _MSG;
                Parent_Command.Parameters.Add(paramObj2);

                // Json.NET's default formatting has no line breaks, so the whole command fits the
                // one-line framing that BroadcastLine uses.
                string json_Message = JsonConvert.SerializeObject(Parent_Command);

                // Sends the JSON line to every client connected to ServerPlugin.
                ServerPlugin.BroadcastLine(json_Message);
            }
            catch (Exception ex)
            {
                Server_Logger.Fatal("Send_IA_Server_Status: " + ex.ToString());
            }
        }

        /// <summary>
        /// Forwards a ping to LS with the ping's timestampdate as its only parameter, in whatever
        /// text form that value's ToString gives.
        /// </summary>
        private static void Send_PingToLS(DataObjects.Ping IA_Plugin_Ping)
        {
            try {
                DataObjects.PluginCommand Parent_Command = new DataObjects.PluginCommand();
                Parent_Command.Source = "PLG";
                Parent_Command.Destination.Add("LS");
                Parent_Command.Command = "ping";

                DataObjects.PluginCommandParameters paramObj = new DataObjects.PluginCommandParameters();
                paramObj.ParamName = "timestampdate";
                paramObj.ParamValue = IA_Plugin_Ping.timestampdate.ToString();
                Parent_Command.Parameters.Add(paramObj);                                               

                string json_Message = JsonConvert.SerializeObject(Parent_Command);
                ServerPlugin.BroadcastLine(json_Message);
            }
            catch (Exception ex)
            {
                Server_Logger.Fatal("Send_IA_Server_Status: " + ex.ToString());
            }
        }

        /// <summary>
        /// Reports a diagnostics outcome to LS as a single "result" parameter of "True" or "False".
        /// </summary>
        private static void Send_DiagResultToLS(bool result)
        {
            try
            {
                DataObjects.PluginCommand Parent_Command = new DataObjects.PluginCommand();
                Parent_Command.Source = "PLG";
                Parent_Command.Destination.Add("LS");
                Parent_Command.Command = "sentDiagnosticsResult";

                DataObjects.PluginCommandParameters paramObj = new DataObjects.PluginCommandParameters();
                paramObj.ParamName = "result";
                paramObj.ParamValue = result.ToString() ?? "";
                Parent_Command.Parameters.Add(paramObj);

                string json_Message = JsonConvert.SerializeObject(Parent_Command);
                ServerPlugin.BroadcastLine(json_Message);
            }
            catch (Exception ex)
            {
                Server_Logger.Fatal("Send_DiagResultToLS: " + ex.ToString());
            }
        }

        /// <summary>
        /// Logs the server stop and tells LS with an IAServerStopped command carrying result "OK".
        /// </summary>
        private static void Send_StopIAServer_ToLS()
        {
            try
            {
                Server_Logger.Info("** IAServer Stopped");
                DataObjects.PluginCommand Parent_Command = new DataObjects.PluginCommand();
                Parent_Command.Source = "PLG";
                Parent_Command.Destination.Add("LS");
                Parent_Command.Command = "IAServerStopped";

                DataObjects.PluginCommandParameters paramObj = new DataObjects.PluginCommandParameters();
                paramObj.ParamName = "result";
                paramObj.ParamValue = "OK";
                Parent_Command.Parameters.Add(paramObj);

                string json_Message = JsonConvert.SerializeObject(Parent_Command);
                ServerPlugin.BroadcastLine(json_Message);
            }
            catch (Exception ex)
            {
                Server_Logger.Fatal("Send_IA_Server Stop command: " + ex.ToString());
            }
        }

        /// <summary>
        /// Sends the comparison result for one match: its id, the mismatch list and whether the
        /// teams were found inverted.
        /// </summary>
        private static void Send_MatchMismatchResult_ToLS(int matchID, List<MatchMismatch> match_Mismatch_List, bool TeamsInverted)
        {
            try
            {
                Server_Logger.Info("** Send MatchMismatch Result To LS");
                DataObjects.PluginCommand Parent_Command = new DataObjects.PluginCommand();
                Parent_Command.Source = "PLG";
                Parent_Command.Destination.Add("LS");
                Parent_Command.Command = "GameMismatchResult";

                DataObjects.PluginCommandParameters paramObj = new DataObjects.PluginCommandParameters();
                paramObj.ParamName = "mid";
                paramObj.ParamValue = matchID.ToString();
                Parent_Command.Parameters.Add(paramObj);

                DataObjects.PluginCommandParameters paramObj2 = new DataObjects.PluginCommandParameters();
                paramObj2.ParamName = "mismatch_list";
                // The list is serialized to JSON on its own and then stored as a string parameter,
                // so inside the outer command it appears as an escaped string. A reader has to
                // deserialize the parameter value a second time to get the list back. An empty
                // list travels as "[]".
                paramObj2.ParamValue = JsonConvert.SerializeObject(match_Mismatch_List);
                Parent_Command.Parameters.Add(paramObj2);

                DataObjects.PluginCommandParameters paramObj3 = new DataObjects.PluginCommandParameters();
                paramObj3.ParamName = "teams_inverted";
                paramObj3.ParamValue = TeamsInverted.ToString();
                Parent_Command.Parameters.Add(paramObj3);             
                
                string json_Message = JsonConvert.SerializeObject(Parent_Command);
                ServerPlugin.BroadcastLine(json_Message);
            }
            catch (Exception ex)
            {
                Server_Logger.Fatal("Send_MatchMismatchResult_ToLS: " + ex.ToString());
            }
        }


        /// <summary>
        /// Tells LS that the match with this id has been restored; the id is the only parameter.
        /// </summary>
        private static void Send_RestoreMatchResult_ToLS(int _MID)
        {
            try
            {
                Server_Logger.Info("** Send Restore Match Result To LS");
                DataObjects.PluginCommand Parent_Command = new DataObjects.PluginCommand();
                Parent_Command.Source = "PLG";
                Parent_Command.Destination.Add("LS");
                Parent_Command.Command = "RestoreMatchResult";

                DataObjects.PluginCommandParameters paramObj = new DataObjects.PluginCommandParameters();
                paramObj.ParamName = "mid";
                paramObj.ParamValue = _MID.ToString();
                Parent_Command.Parameters.Add(paramObj);

                string json_Message = JsonConvert.SerializeObject(Parent_Command);
                ServerPlugin.BroadcastLine(json_Message);
            }
            catch (Exception ex)
            {
                Server_Logger.Fatal("Send_RestoreMatchResult_ToLS: " + ex.ToString());
            }
        }

        /// <summary>
        /// Reports a load-by-key outcome, where _MID 0 means failure. A failure sends result
        /// "False" and an error parameter holding _MSG; any other id sends result "True" and a mid
        /// parameter, and _MSG is not sent. For example, _MID 0 with "not found" sends result False
        /// and error "not found", while _MID 12 sends result True and mid "12".
        /// </summary>
        private static void Send_LoadMatchFromKeyResult_ToLS(int _MID, string _MSG)
        {
            try
            {
                Server_Logger.Info("** Send LoadMatchFromKey Result To LS");
                DataObjects.PluginCommand Parent_Command = new DataObjects.PluginCommand();
                Parent_Command.Source = "PLG";
                Parent_Command.Destination.Add("LS");
                Parent_Command.Command = "LoadMatchFromKeyResult";

                DataObjects.PluginCommandParameters paramObj = new DataObjects.PluginCommandParameters();
                paramObj.ParamName = "result";
                paramObj.ParamValue = (_MID != 0).ToString();
                Parent_Command.Parameters.Add(paramObj);

                DataObjects.PluginCommandParameters paramObj2 = new DataObjects.PluginCommandParameters();

                if (_MID != 0)
                {
                    paramObj2.ParamName = "mid";
                    paramObj2.ParamValue = _MID.ToString();
                }
                else
                {
                    paramObj2.ParamName = "error";
                    paramObj2.ParamValue = _MSG;
                }

                Parent_Command.Parameters.Add(paramObj2);

                string json_Message = JsonConvert.SerializeObject(Parent_Command);
                ServerPlugin.BroadcastLine(json_Message);
            }
            catch (Exception ex)
            {
                Server_Logger.Fatal("Send_LoadMatchFromKeyResult_ToLS: " + ex.ToString());
            }
        }

        /// <summary>
        /// Loads set and score limits for one match from the SQLite Matches table into
        /// ServerPluginMatch, then flags the setup for update. For any match found, timeouts,
        /// substitutions and challenges are fixed at 2, 6 and 2. The set count and winning scores
        /// come from the MaxSetNumber, MaxScoreSets and MaxScoreLastSet columns.
        /// </summary>
        private static void setMatchSetup(int MatchID)
        {
            using (SQLiteConnection _conn = new SQLiteConnection(DB_ConnectionString))
            {
                _conn.OpenEncrypted();

                using (SQLiteCommand _command =
                    new SQLiteCommand(String.Format("select * from Matches where _id={0}", MatchID), _conn))
                {                   

                    using (SQLiteDataReader _sqlReader = _command.ExecuteReader())
                    {
                        // With several matching rows, the last one read wins. When no row matches,
                        // the settings keep their previous values.
                        while (_sqlReader.Read())
                        {                            
                            ServerPluginMatch.matchsetup.settings.timeouts = 2;
                            ServerPluginMatch.matchsetup.settings.substitutions = 6;                            
                            ServerPluginMatch.matchsetup.settings.challenges = 2;
                            // Convert.ToInt32 throws on a DBNull column value, so these three
                            // columns must be filled for the row.
                            ServerPluginMatch.matchsetup.settings.numberOfGameSet = Convert.ToInt32(_sqlReader["MaxSetNumber"]);
                            ServerPluginMatch.matchsetup.settings.pointsForWin = Convert.ToInt32(_sqlReader["MaxScoreSets"]);
                            ServerPluginMatch.matchsetup.settings.pointsForWinTieBreak = Convert.ToInt32(_sqlReader["MaxScoreLastSet"]); 
                        }
                    }
                }

                _conn.Close();
            }

            // The flag is raised even when no row was read, so on its own it does not mean the
            // settings changed.
            ServerPluginMatch.SetupToUpdate = true;
        }
      
    }
}
