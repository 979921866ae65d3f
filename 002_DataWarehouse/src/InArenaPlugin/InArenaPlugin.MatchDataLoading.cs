/*
 * These methods load one match's data from an encrypted SQLite database into the shared static
 * ServerPluginMatch object and hand parts of it to PLG_MessageEnqueMemory. Each one first checks
 * that the database file exists and opens its own connection for its queries. It then copies
 * columns from the Matches row, or from related tables and DB_library helpers, into
 * ServerPluginMatch fields. Database errors are caught and logged rather than rethrown, so the
 * enqueue calls placed after the try blocks still send whatever the object holds at that point.
 * PLG_SetTeamPosition prefers the in-memory LS_DBManager.Matches_Sets over the database, and
 * PLG_SetTeamsLineUp builds its line-up while holding locks on two LS_DBManager collections.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using DataObjects;
using Code;
using log4net;

namespace InArenaPlugin
{
    partial class InArenaPlugin
    {
        #region Functions in PLG
        /// <summary>
        /// Fills match, competition, venue, attendance and officials data for MatchID, then
        /// enqueues three messages: matchInfo with -1 as the last argument, and matchsummary and
        /// officials with _SE_ID. The enqueues run even when the file is missing or a read throws,
        /// so fields not reached keep their earlier values.
        /// </summary>
        static private void PLG_SetGameInfo(int MatchID, int _commandID , int _IAV_ID , int _SE_ID)
        {
            try
            {
                // The path is built by plain string concatenation, so DB_Path must already end
                // with a directory separator for this check to find the file.
                if (File.Exists(DB_Path + DB_Name))
                {
                    Server_Logger.Info("READ Game Info");
                    using (SQLiteConnection newDBcon = new SQLiteConnection(DB_ConnectionString))
                    {
                        newDBcon.OpenEncrypted();
                        using (SQLiteCommand cmd = new SQLiteCommand("select * from Matches where _id=@matchId", newDBcon))
                        {
                            cmd.Parameters.AddWithValue("@matchId", MatchID);
                            using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                            {
                                // Nothing limits the query to one row. With no matching row the
                                // object is left unchanged, and if several rows matched, each
                                // would overwrite the previous one, so the last would win.
                                while (dataReader.Read())
                                {
                                    // The incoming MatchID is written only while matchId is still
                                    // 0, so a nonzero id already on the object is kept even if it
                                    // differs from MatchID.
                                    if(ServerPluginMatch.matchInfo.match.matchId == 0)
                                    {
                                        ServerPluginMatch.matchInfo.match.matchId = MatchID;
                                    }
                                    // Convert.ToInt32 throws on a NULL or non-numeric MatchNumber.
                                    // Catching it here sets the number to 0 and lets the rest of
                                    // the row still load, unlike the unguarded casts below.
                                    try
                                    {
                                        ServerPluginMatch.matchInfo.match.matchNumber = Convert.ToInt32(dataReader["MatchNumber"]);
                                    }
                                    catch (Exception)
                                    {
                                        Server_Logger.Error("PLG_SetGameInfo::MatchNumber is empty");
                                        ServerPluginMatch.matchInfo.match.matchNumber = 0;
                                    }
                                    // The direct (string) casts throw InvalidCastException on a
                                    // NULL column. That jumps to the outer catch, skipping the
                                    // remaining fields and the whole officials query, though the
                                    // enqueues at the end still run.
                                    ServerPluginMatch.matchInfo.competition.competitionName = (string)dataReader["Championship"];
                                    // Time is stored as a 64-bit integer and turned into a
                                    // DateTime by ConvertLongToDateTime.
                                    ServerPluginMatch.matchInfo.match.matchTime = PlugIn_DB_Library.ConvertLongToDateTime((long)dataReader["Time"]);
                                    if (!dataReader.IsDBNull(dataReader.GetOrdinal("Spectators")))
                                    {
                                        ServerPluginMatch.matchsummary.attendance = Convert.ToInt32(dataReader["Spectators"]);
                                    }
                                    ServerPluginMatch.matchInfo.venue.venueName = (string)dataReader["Hall"];
                                    ServerPluginMatch.matchInfo.venue.surfaceName = (string)dataReader["Court"];
                                    ServerPluginMatch.matchInfo.venue.suburb = (string)dataReader["City"];
                                    ServerPluginMatch.matchInfo.venue.country = (string)dataReader["Country"];
                                    // Enum.ToObject does not check that GenderType is a defined
                                    // Gender member, so an unexpected integer is stored as an
                                    // undefined enum value rather than failing.
                                    ServerPluginMatch.matchInfo.competition.gender = (Gender)Enum.ToObject(typeof(Gender), Convert.ToInt32(dataReader["GenderType"]));

                                    // For these nullable flags a NULL leaves the previous value on
                                    // the object instead of resetting it.
                                    if (!dataReader.IsDBNull(dataReader.GetOrdinal("ConferenceGame")))
                                    {
                                        ServerPluginMatch.matchInfo.match.inConference = (InConference)Enum.ToObject(typeof(InConference), Convert.ToBoolean(dataReader["ConferenceGame"]));
                                    }
                                    if (!dataReader.IsDBNull(dataReader.GetOrdinal("NeutralVenue")))
                                    {
                                        ServerPluginMatch.matchInfo.venue.isNeutralVenue = (IsNeutralVenue)Enum.ToObject(typeof(IsNeutralVenue), Convert.ToBoolean(dataReader["NeutralVenue"]));
                                    }
                                    //these fields maybe available only in a later version of the database schema which is why we check for null first
                                    if (!dataReader.IsDBNull(dataReader.GetOrdinal("OverallRecordTeam1")))
                                    {
                                        // The stored record text goes to GetSeparatedValues, and
                                        // its result replaces the team's competition statistics.
                                        ServerPluginMatch.team1.competitionStatistics = PlugIn_DB_Library.GetSeparatedValues((string)dataReader["OverallRecordTeam1"]);
                                    }
                                    if (!dataReader.IsDBNull(dataReader.GetOrdinal("ConferenceRecordTeam1")))
                                    {
                                        ServerPluginMatch.team1.conferenceStatistics = PlugIn_DB_Library.GetSeparatedValues((string)dataReader["ConferenceRecordTeam1"]);
                                    }
                                    if (!dataReader.IsDBNull(dataReader.GetOrdinal("OverallRecordTeam2")))
                                    {
                                        ServerPluginMatch.team2.competitionStatistics = PlugIn_DB_Library.GetSeparatedValues((string)dataReader["OverallRecordTeam2"]);
                                    }
                                    if (!dataReader.IsDBNull(dataReader.GetOrdinal("ConferenceRecordTeam2")))
                                    {
                                        ServerPluginMatch.team2.conferenceStatistics = PlugIn_DB_Library.GetSeparatedValues((string)dataReader["ConferenceRecordTeam2"]);
                                    }
                                }
                            }
                        }
                        newDBcon.Close();
                    }

                    // The officials query gets its own connection after the first one is closed.
                    using (SQLiteConnection newDBcon = new SQLiteConnection(DB_ConnectionString))
                    {
                        newDBcon.OpenEncrypted();
                        using (SQLiteCommand cmd = new SQLiteCommand("select * from Matches_Officials where id_matches=@matchId", newDBcon))
                        {
                            cmd.Parameters.AddWithValue("@matchId", MatchID);
                            // The list is cleared before reading, so each call rebuilds it. If a
                            // row throws partway through, the list holds only the officials read
                            // so far, and that partial list is what gets enqueued.
                            ServerPluginMatch.officials.officials.Clear();
                            using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                            {
                                while (dataReader.Read())
                                {
                                    Referee newOfficial = new Referee();

                                    newOfficial.firstName = (string)dataReader["FirstName"];
                                    newOfficial.familyName = (string)dataReader["LastName"];
                                    // The role id is mapped to a referee type through
                                    // getRefereeTypeFromLS, and the raw id is also kept as text in
                                    // externalId; for example, ID_Roles 3 gives externalId "3".
                                    newOfficial.type = getRefereeTypeFromLS(Convert.ToInt32(dataReader["ID_Roles"]));
                                    // The same CountryISO value fills both nationality codes.
                                    newOfficial.nationalityCode = (string)dataReader["CountryISO"];
                                    newOfficial.nationalityCodeIOC = (string)dataReader["CountryISO"];
                                    newOfficial.personId = Convert.ToInt32(dataReader["personID"]);
                                    newOfficial.externalId = Convert.ToString(Convert.ToInt32(dataReader["ID_Roles"]));
                                    // No nickname or TV name is read from the database; both are
                                    // set to empty strings.
                                    newOfficial.nickName = "";
                                    newOfficial.TVName = "";

                                    ServerPluginMatch.officials.officials.Add(newOfficial);
                                }
                            }
                        }
                        newDBcon.Close();
                    }
                }
                else
                {
                    Server_Logger.Error("SetGameInfo: DataBase not found!");
                }
            }
            catch (Exception e)
            {
                Server_Logger.Error("SetGameInfo: " + e.ToString());
            }

            // This sits outside the try, so it runs after a successful read, a missing file or a
            // logged exception alike.
            PLG_MessageEnqueMemory(_commandID, ServerPluginMatch.matchInfo, _IAV_ID , -1);
            PLG_MessageEnqueMemory(_commandID, ServerPluginMatch.matchsummary, _IAV_ID , _SE_ID);
            PLG_MessageEnqueMemory(_commandID, ServerPluginMatch.officials, _IAV_ID , _SE_ID);
        }

        /// <summary>
        /// Fills names, codes, exhibition and home flags for both teams from the Matches row and
        /// team ids from Matches_StatsEngine.Reserved, then calls DB_library for additional team
        /// data. No message is enqueued here.
        /// </summary>
        static private void PLG_SetTeamsInfo(int MatchID, int _commandID, int _IAV_ID, int _SE_ID)
        {
            try
            {
                if (File.Exists(DB_Path + DB_Name))
                {
                    Server_Logger.Info("READ Teams Informations");
                    using (SQLiteConnection newDBcon = new SQLiteConnection(DB_ConnectionString))
                    {
                        newDBcon.OpenEncrypted();
                        using (SQLiteCommand cmd = new SQLiteCommand("select * from Matches where _id=@matchId", newDBcon))
                        {
                            cmd.Parameters.AddWithValue("@matchId", MatchID);
                            using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                            {
                                while (dataReader.Read())
                                {
                                    ServerPluginMatch.team1.teamNumber = 1;
                                    ServerPluginMatch.team1.detail.teamName = (string)dataReader["Name_Team1"];
                                    ServerPluginMatch.team1.detail.teamCode = (string)dataReader["Code_Team1"];
                                    ServerPluginMatch.team1.detail.teamCodeLong = (string)dataReader["LongCode_Team1"];
                                    ServerPluginMatch.team1.detail.teamNickname = (string)dataReader["ShortName_Team1"];
                                    ServerPluginMatch.team1.detail.isExhibitiongame = Convert.ToBoolean(dataReader["ExibitionTeam1"]) ? EnumTrueFalse.True : EnumTrueFalse.False;

                                    // One HomeTeam value sets both flags, and exactly one team is
                                    // marked home: 0 or 1 marks team1 (team2 gets False below),
                                    // while 2 or more marks team2.
                                    ServerPluginMatch.team1.detail.isHomeCompetitor = Convert.ToInt16(dataReader["HomeTeam"]) <= 1 ? EnumTrueFalse.True : EnumTrueFalse.False;

                                    //second team data
                                    ServerPluginMatch.team2.teamNumber = 2;
                                    ServerPluginMatch.team2.detail.teamName = (string)dataReader["Name_Team2"];
                                    ServerPluginMatch.team2.detail.teamCode = (string)dataReader["Code_Team2"];
                                    ServerPluginMatch.team2.detail.teamCodeLong = (string)dataReader["LongCode_Team2"];
                                    ServerPluginMatch.team2.detail.teamNickname = (string)dataReader["ShortName_Team2"];
                                    ServerPluginMatch.team2.detail.isExhibitiongame = Convert.ToBoolean(dataReader["ExibitionTeam2"]) ? EnumTrueFalse.True : EnumTrueFalse.False;

                                    ServerPluginMatch.team2.detail.isHomeCompetitor = Convert.ToInt16(dataReader["HomeTeam"]) > 1 ? EnumTrueFalse.True : EnumTrueFalse.False;
                                }
                            }
                        }

                        // The same connection is reused. The first reader has already been
                        // disposed by its using block, so the second command can run.
                        using (SQLiteCommand cmd = new SQLiteCommand("select Reserved from Matches_StatsEngine where Id_Matches=@matchId", newDBcon))
                        {
                            cmd.Parameters.AddWithValue("@matchId", MatchID);
                            using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                            {
                                try
                                {
                                    while (dataReader.Read())
                                    {
                                        // Reserved is expected to hold at least two
                                        // semicolon-separated parts, team1's id first and team2's
                                        // second; for example, "12;34" gives 12 and 34. A single
                                        // part such as "12" is ignored. Each id is written only if
                                        // the team has none yet (0 or less), so existing ids are
                                        // kept.
                                        if (!dataReader.IsDBNull(dataReader.GetOrdinal("Reserved")))
                                        {
                                            string sReserved = (string)dataReader["Reserved"];
                                            if (sReserved.Length > 0)
                                            {
                                                string[] sp = sReserved.Split(';');
                                                if (sp.Length > 1)
                                                {
                                                    try
                                                    {
                                                        // If sp[0] is not a valid integer, the exception is
                                                        // thrown before team2 is handled, so team2's id
                                                        // stays unset as well. The error is only logged at
                                                        // Info level.
                                                        if (ServerPluginMatch.team1.detail.teamId <= 0)
                                                        {
                                                            ServerPluginMatch.team1.detail.teamId = Convert.ToInt32(sp[0]);
                                                        }
                                                        if (ServerPluginMatch.team2.detail.teamId <= 0)
                                                        {
                                                            ServerPluginMatch.team2.detail.teamId = Convert.ToInt32(sp[1]);
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Server_Logger.Info("error parsing TeamIDs = sReserved :" + ex.Message);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {}
                            }
                        }
                        newDBcon.Close();
                    }
                    // The boolean tells getTeamsAdditionalInfo which team it receives: true for
                    // team1 and false for team2. These calls run only if the file exists and no
                    // earlier statement threw.
                    DB_library.getTeamsAdditionalInfo(MatchID, ServerPluginMatch.team1,true);
                    DB_library.getTeamsAdditionalInfo(MatchID, ServerPluginMatch.team2,false);
                }
                else
                {
                    Server_Logger.Error("SetTeamsInfo: DataBase not found!");
                }
            }
            catch (Exception e)
            {
                Server_Logger.Error("SetTeamsInfo: " + e.ToString());
            }
        }

        /// <summary>
        /// Loads both rosters through DB_library, then sets captains and rebuilds the team data
        /// with setIaTeams. Those last two calls sit outside the try, so they run even when the
        /// file is missing, and any exception they throw reaches the caller. The Teams object
        /// setIaTeams returns is not used here.
        /// </summary>
        static private void PLG_SetPlayersInfo(int MatchID, int _commandID, int _IAV_ID, int _SE_ID)
        {
            try
            {
                if (File.Exists(DB_Path + DB_Name))
                {
                    Server_Logger.Info("READ Player Informations");
                    DB_library.getRosterTeam(MatchID, ServerPluginMatch.team1);
                    DB_library.getRosterTeam(MatchID, ServerPluginMatch.team2);
                }
                else
                {
                    Server_Logger.Error("SetPlayersInfo: DataBase not found!");
                }
            }
            catch (Exception e)
            {
                Server_Logger.Error("SetPlayersInfo: " + e.ToString());
            }

            PlugIn_DB_Library.setTeamsCaptains(MatchID, ServerPluginMatch);
            setIaTeams(ServerPluginMatch);
        }

        static private void PLG_SetMatchSummary(int MatchID, int _commandID, int _IAV_ID, int _SE_ID)
        {
            try
            {
                if (File.Exists(DB_Path + DB_Name))
                {
                    Server_Logger.Info("READ Match Summary");
                    using (SQLiteConnection newDBcon = new SQLiteConnection(DB_ConnectionString))
                    {
                        newDBcon.OpenEncrypted();
                        using (SQLiteCommand cmd = new SQLiteCommand("select * from Matches where _id=@matchId", newDBcon))
                        {
                            cmd.Parameters.AddWithValue("@matchId", MatchID);
                            using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                            {
                                while (dataReader.Read())
                                {
                                    // As in the game-info read, a NULL Spectators value leaves
                                    // the previous attendance.
                                    if (!dataReader.IsDBNull(dataReader.GetOrdinal("Spectators")))
                                    {
                                        ServerPluginMatch.matchsummary.attendance = Convert.ToInt32(dataReader["Spectators"]);
                                    }
                                    // The start time comes from the GameSetInformations singleton
                                    // (set 1's start), not from the database row.
                                    GameSetInformations gameInfo = GameSetInformations.getInstance();
                                    ServerPluginMatch.matchsummary.timeActual = gameInfo.getStartTime(1);
                                    // An EndTime of 0 means the match has not ended and becomes
                                    // DateTime.MinValue. The difference is then negative, and the
                                    // clamp below turns the duration into 0, as it does while set 1 has no
                                    // start time (MinValue) yet.
                                    ServerPluginMatch.matchsummary.timeEndActual = ((long)dataReader["EndTime"] > 0 ? PlugIn_DB_Library.ConvertLongToDateTime((long)dataReader["EndTime"]) : DateTime.MinValue);
                                    // Math.Round uses banker's rounding. For example, a start of
                                    // 18:00:00 and an end of 19:47:40 give 107.67 minutes, which
                                    // rounds to 108, while an exact 106.5 would round to 106.
                                    ServerPluginMatch.matchsummary.duration = (int)Math.Round((ServerPluginMatch.matchsummary.timeEndActual - ServerPluginMatch.matchsummary.timeActual).TotalMinutes);
                                    if(ServerPluginMatch.matchsummary.duration < 0 || ServerPluginMatch.matchsummary.timeActual == DateTime.MinValue)
                                    {
                                        ServerPluginMatch.matchsummary.duration = 0;
                                    }
                                    // durationActual is taken from the live game state and is kept
                                    // apart from the computed start-to-end duration above.
                                    ServerPluginMatch.matchsummary.durationActual = gameInfo.getCurrentMatchDuration();
                                }
                            }
                        }
                        newDBcon.Close();
                    }
                }
                else
                {
                    Server_Logger.Error("SetMatchSummary: DataBase not found!");
                }
            }
            catch (Exception e)
            {
                Server_Logger.Error("SetMatchSummary: " + e.ToString());
            }

            // The summary is enqueued whatever happened above, including a missing file.
            PLG_MessageEnqueMemory(_commandID, ServerPluginMatch.matchsummary, _IAV_ID , _SE_ID);
        }

        /// <summary>
        /// Sets teamOnLeft from the in-memory set rows if there are any, otherwise from the match's
        /// TeamStartingSX column, then enqueues matchstatus with -1 as the last argument. Both
        /// paths are skipped when the database file is missing, even though the first one reads no
        /// file.
        /// </summary>
        static private void PLG_SetTeamPosition(int MatchID, int _commandID, int _IAV_ID, int _SE_ID)
        {
            try
            {
                if (File.Exists(DB_Path + DB_Name))
                {
                    Server_Logger.Info("READ Team Positions");
                    bool foundSetPosition = false;
                    // Each set row overwrites teamOnLeft, so the last row in Matches_Sets decides.
                    // A HomeTeamPosition of 0 puts the home team's id on the left, and any other
                    // value puts the guest team's id there.
                    foreach (Matches_Sets_Row setRow in LS_DBManager.Matches_Sets)
                    {
                        foundSetPosition = true;
                        ServerPluginMatch.matchstatus.teamOnLeft = (setRow.HomeTeamPosition == 0) ? PlugIn_DB_Library.getHomeTeamId(ServerPluginMatch) : PlugIn_DB_Library.getGuestTeamId(ServerPluginMatch);
                    }

                    // The database is queried only when Matches_Sets has no rows at all, such as
                    // before the first set has been recorded.
                    if(!foundSetPosition)
                    {
                        using (SQLiteConnection newDBcon = new SQLiteConnection(DB_ConnectionString))
                        {
                            newDBcon.OpenEncrypted();
                            using (SQLiteCommand cmd = new SQLiteCommand("select * from Matches where _id=@matchId", newDBcon))
                            {
                                cmd.Parameters.AddWithValue("@matchId", MatchID);
                                using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                                {
                                    while (dataReader.Read())
                                    {
                                        ServerPluginMatch.matchstatus.teamOnLeft = Convert.ToInt32(dataReader["TeamStartingSX"]);
                                    }
                                }
                            }
                            newDBcon.Close();
                        }
                    }
                }
                else
                {
                    Server_Logger.Error("SetTeamPosition: DataBase not found!");
                }
            }
            catch (Exception e)
            {
                Server_Logger.Error("SetTeamPosition: " + e.ToString());
            }
            
            PLG_MessageEnqueMemory(_commandID, ServerPluginMatch.matchstatus, _IAV_ID, -1);
        }

        /// <summary>
        /// Builds the line-up and tags it with the current set number. There is no file check and
        /// no try/catch here, so any exception from setLineUp or setIaTeams reaches the caller and
        /// nothing is enqueued.
        /// </summary>
        static private void PLG_SetTeamsLineUp(int MatchID , int _commandID, int _IAV_ID, int _SE_ID)
        {
            int currGameSet = 0;
            // The locks are taken in a fixed order, Matches_Codes then Matches_Sets. Any other
            // code that holds both must take them in the same order, or the two threads can
            // deadlock.
            lock (LS_DBManager.Matches_Codes)
            {
                lock (LS_DBManager.Matches_Sets)
                {
                    // setLineUp writes the line-up into ServerPluginMatch and returns the current
                    // set number, which is kept for the message below.
                    currGameSet = DB_library.setLineUp(MatchID, ServerPluginMatch);
                }
            }
            // The Teams object built from the updated match gets the set number before it is
            // enqueued, so receivers know which set the line-up belongs to.
            DataObjects.Teams lineUpTeams = setIaTeams(ServerPluginMatch);
            lineUpTeams.gameSet = currGameSet;
            PLG_MessageEnqueMemory(_commandID, lineUpTeams , _IAV_ID, _SE_ID);

        }

        #endregion
    }
}
