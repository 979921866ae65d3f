using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text;
using Code;
using DataObjects;
using log4net;

/// <summary>
/// The plug-in's reader and writer of the host database (tables in HostDatabase.sql). Connections
/// are opened with OpenEncrypted, like every other host database access. The static members use the
/// connection string of the last instance created (one host database per process).
/// Conventions: times are milliseconds since 1970-01-01 UTC; in Matches_Codes, HV "H" is team 1
/// (ScoreHome) and "V" or "A" team 2 (ScoreAway), and shirt numbers link codes and sets to players.
/// </summary>
public class PlugIn_DB_Library
{
    private static ILog _Logger;
    private static string _ConnectionString;

    // Extra actions made from one code row are numbered 20000000 + actionNumber + n, the range the
    // delete handling retracts together with the row (the sender sends them with id 0).
    internal const int RELATED_ACTION_BASE = 20000000;
    private const int OPERATION_UPDATE = 1;

    public const string NullValue = "null";
    private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public PlugIn_DB_Library(ILog logger, string connectionString)
    {
        _Logger = logger;
        _ConnectionString = connectionString;
    }

    #region Helpers

    private static SQLiteConnection OpenHostDB()
    {
        SQLiteConnection conn = new SQLiteConnection(_ConnectionString);
        conn.OpenEncrypted();
        return conn;
    }

    /// <summary>Builds a command with parameters given as name, value pairs; null becomes "".</summary>
    private static SQLiteCommand Cmd(SQLiteConnection conn, string sql, params object[] nameValues)
    {
        SQLiteCommand cmd = new SQLiteCommand(sql, conn);
        for (int i = 0; i < nameValues.Length; i += 2)
            cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1] ?? "");
        return cmd;
    }

    private static void Exec(SQLiteConnection conn, string sql, params object[] nameValues)
    {
        using (SQLiteCommand cmd = Cmd(conn, sql, nameValues))
            cmd.ExecuteNonQuery();
    }

    private static string Str(SQLiteDataReader r, string column)
    {
        return r[column] == DBNull.Value ? "" : Convert.ToString(r[column], CultureInfo.InvariantCulture);
    }

    private static int TeamFromHV(string hv)
    {
        hv = (hv ?? "").Trim().ToUpper();
        return hv == "H" ? 1 : (hv == "V" || hv == "A") ? 2 : 0;
    }

    private static Team TeamOf(InArenaMatch match, int teamNumber)
    {
        return teamNumber == 1 ? match.team1 : teamNumber == 2 ? match.team2 : null;
    }

    private static Player PlayerByShirt(Team team, string shirt)
    {
        if (team == null || string.IsNullOrWhiteSpace(shirt)) return null;
        return team.players.Find(p => p.shirtNumber != null && p.shirtNumber.Trim() == shirt.Trim());
    }

    private static int PnoByShirt(Team team, string shirt)
    {
        Player player = PlayerByShirt(team, shirt);
        return player == null ? 0 : player.pno;
    }

    private static string[] OnCourt(Matches_Codes_Row row, bool home)
    {
        string[] shirts = home ? new[] { row.P1H, row.P2H, row.P3H, row.P4H, row.P5H, row.P6H }
                               : new[] { row.P1A, row.P2A, row.P3A, row.P4A, row.P5A, row.P6A };
        return shirts.Select(s => (s ?? "").Trim()).Where(s => s.Length > 0).ToArray();
    }

    #endregion

    #region Conversions

    public static string Base64Encode(string plainText)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
    }

    public static string Base64Decode(string base64EncodedData)
    {
        return Encoding.UTF8.GetString(Convert.FromBase64String(base64EncodedData));
    }

    /// <summary>
    /// The value, trimmed, or the "null" marker when it is null, blank or the text "null", so
    /// missing values compare equal whatever their form.
    /// </summary>
    public static string GetValueOrNull(string value)
    {
        if (value == null || value.Trim().Length == 0 || value.Trim().Equals(NullValue, StringComparison.OrdinalIgnoreCase))
            return NullValue;
        return value.Trim();
    }

    /// <summary>Milliseconds since 1970-01-01 UTC. Unspecified times count as local.</summary>
    public static long ConvertDateTimeToLong(DateTime value)
    {
        return (long)(value.ToUniversalTime() - UnixEpoch).TotalMilliseconds;
    }

    /// <summary>Local time of a value in milliseconds since 1970-01-01 UTC.</summary>
    public static DateTime ConvertLongToDateTime(long value)
    {
        return UnixEpoch.AddMilliseconds(value).ToLocalTime();
    }

    /// <summary>Parses a "wins-losses" record such as "10-5"; a missing or non-numeric part is 0.</summary>
    public static TeamStatistics GetSeparatedValues(string record)
    {
        TeamStatistics statistics = new TeamStatistics();
        string[] parts = (record ?? "").Split('-');
        int value;
        if (int.TryParse(parts[0].Trim(), out value)) statistics.sWins = value;
        if (parts.Length > 1 && int.TryParse(parts[1].Trim(), out value)) statistics.sLosses = value;
        return statistics;
    }

    #endregion

    #region Prematch write / restore

    /// <summary>
    /// Creates a host match from the server prematch data: Matches row, Matches_More.Reserved1
    /// (Base64 of the raw prematch JSON), Matches_StatsEngine (key, "team1Id;team2Id"), officials,
    /// players and staff. Returns the new match id, or 0 with the error in message.
    /// </summary>
    public int write_PRE_MatchInfo(InArenaMatch match, out string message, string matchKey, string rawPrematchJson)
    {
        try
        {
            using (SQLiteConnection conn = OpenHostDB())
            using (SQLiteTransaction transaction = conn.BeginTransaction())
            {
                int matchId;
                using (SQLiteCommand cmd = Cmd(conn, "INSERT INTO Matches DEFAULT VALUES; SELECT last_insert_rowid();"))
                    matchId = Convert.ToInt32(cmd.ExecuteScalar());
                Exec(conn, "INSERT INTO Matches_More (ID_Matches, Reserved1) VALUES (@matchId, @reserved1)",
                    "@matchId", matchId, "@reserved1", Base64Encode(rawPrematchJson ?? ""));
                Exec(conn, "INSERT INTO Matches_StatsEngine (Id_Matches, MatchKey) VALUES (@matchId, @matchKey)",
                    "@matchId", matchId, "@matchKey", matchKey);
                WriteMatchData(conn, matchId, match);
                transaction.Commit();
                message = "";
                _Logger?.Info("write_PRE_MatchInfo: match " + matchId + " written for key " + matchKey);
                return matchId;
            }
        }
        catch (Exception ex)
        {
            _Logger?.Error("write_PRE_MatchInfo: " + ex.ToString());
            message = "ERROR: unable to write the match into the database. " + ex.Message;
            return 0;
        }
    }

    /// <summary>Writes the server copy of the match over the local data of matchId.</summary>
    public void restore_PRE_MatchInfo(InArenaMatch originalMatch, int matchId)
    {
        if (originalMatch == null)
        {
            _Logger?.Error("restore_PRE_MatchInfo: no server data for match " + matchId);
            return;
        }
        try
        {
            using (SQLiteConnection conn = OpenHostDB())
            using (SQLiteTransaction transaction = conn.BeginTransaction())
            {
                WriteMatchData(conn, matchId, originalMatch);
                transaction.Commit();
            }
        }
        catch (Exception ex)
        {
            _Logger?.Error("restore_PRE_MatchInfo: " + ex.ToString());
        }
    }

    private static void WriteMatchData(SQLiteConnection conn, int matchId, InArenaMatch m)
    {
        Exec(conn, "UPDATE Matches SET MatchNumber=@matchNumber, Championship=@championship, Time=@time, Hall=@hall, Court=@court, City=@city, Country=@country, " +
                   "GenderType=@gender, ConferenceGame=@conference, NeutralVenue=@neutral, OverallRecordTeam1=@overall1, OverallRecordTeam2=@overall2, " +
                   "ConferenceRecordTeam1=@conference1, ConferenceRecordTeam2=@conference2, Name_Team1=@name1, Name_Team2=@name2, Code_Team1=@code1, Code_Team2=@code2, " +
                   "LongCode_Team1=@long1, LongCode_Team2=@long2, ShortName_Team1=@short1, ShortName_Team2=@short2, ExibitionTeam1=@exhibition1, ExibitionTeam2=@exhibition2, " +
                   "HomeTeam=@homeTeam, MaxSetNumber=@maxSets, MaxScoreSets=@maxScore, MaxScoreLastSet=@maxScoreLast WHERE _id=@matchId",
            "@matchNumber", m.matchInfo.match.matchNumber,
            "@championship", m.matchInfo.competition.competitionName,
            "@time", ConvertDateTimeToLong(m.matchInfo.match.matchTime),
            "@hall", m.matchInfo.venue.venueName,
            "@court", m.matchInfo.venue.surfaceName,
            "@city", m.matchInfo.venue.suburb,
            "@country", m.matchInfo.venue.country,
            "@gender", Convert.ToInt32(m.matchInfo.competition.gender),
            "@conference", Convert.ToInt32(m.matchInfo.match.inConference) != 0 ? 1 : 0,
            "@neutral", Convert.ToInt32(m.matchInfo.venue.isNeutralVenue) != 0 ? 1 : 0,
            "@overall1", m.team1.competitionStatistics.sWins + "-" + m.team1.competitionStatistics.sLosses,
            "@overall2", m.team2.competitionStatistics.sWins + "-" + m.team2.competitionStatistics.sLosses,
            "@conference1", m.team1.conferenceStatistics.sWins + "-" + m.team1.conferenceStatistics.sLosses,
            "@conference2", m.team2.conferenceStatistics.sWins + "-" + m.team2.conferenceStatistics.sLosses,
            "@name1", m.team1.detail.teamName, "@name2", m.team2.detail.teamName,
            "@code1", m.team1.detail.teamCode, "@code2", m.team2.detail.teamCode,
            "@long1", m.team1.detail.teamCodeLong, "@long2", m.team2.detail.teamCodeLong,
            "@short1", m.team1.detail.teamNickname, "@short2", m.team2.detail.teamNickname,
            "@exhibition1", m.team1.detail.isExhibitiongame == EnumTrueFalse.True ? 1 : 0,
            "@exhibition2", m.team2.detail.isExhibitiongame == EnumTrueFalse.True ? 1 : 0,
            "@homeTeam", m.team2.detail.isHomeCompetitor == EnumTrueFalse.True ? 2 : 1,
            "@maxSets", m.matchsetup.settings.numberOfGameSet,
            "@maxScore", m.matchsetup.settings.pointsForWin,
            "@maxScoreLast", m.matchsetup.settings.pointsForWinTieBreak,
            "@matchId", matchId);

        string teamIds = m.team1.detail.teamId + ";" + m.team2.detail.teamId;
        Exec(conn, "UPDATE Matches_StatsEngine SET Reserved=@reserved WHERE Id_Matches=@matchId", "@reserved", teamIds, "@matchId", matchId);
        Exec(conn, "INSERT INTO Matches_StatsEngine (Id_Matches, Reserved) SELECT @matchId, @reserved WHERE NOT EXISTS (SELECT 1 FROM Matches_StatsEngine WHERE Id_Matches=@matchId)",
            "@matchId", matchId, "@reserved", teamIds);

        Exec(conn, "DELETE FROM Matches_Officials WHERE id_matches=@matchId", "@matchId", matchId);
        foreach (Referee referee in m.officials.officials)
        {
            Exec(conn, "INSERT INTO Matches_Officials (id_matches, FirstName, LastName, ID_Roles, CountryISO, personID) VALUES (@matchId, @firstName, @lastName, @role, @country, @personId)",
                "@matchId", matchId, "@firstName", referee.firstName, "@lastName", referee.familyName,
                "@role", RoleOf(referee.type), "@country", referee.nationalityCode, "@personId", referee.personId);
        }

        Exec(conn, "DELETE FROM Matches_Players WHERE ID_Matches=@matchId", "@matchId", matchId);
        Exec(conn, "DELETE FROM Matches_Staff WHERE ID_Matches=@matchId", "@matchId", matchId);
        Team[] teams = { m.team1, m.team2 };
        for (int t = 0; t < teams.Length; t++)
        {
            foreach (Player p in teams[t].players)
            {
                Exec(conn, "INSERT INTO Matches_Players (ID_Matches, Team, pno, personID, ShirtNumber, FirstName, LastName, InternationalFirstName, InternationalLastName, " +
                           "TVName, ScoreboardName, NickName, Website, ExternalId, InternationalReference, Nationality, NationalityCode, NationalityCodeIOC, DOB, Height, Role, Captain, Libero, Active) " +
                           "VALUES (@matchId, @team, @pno, @personId, @shirt, @firstName, @lastName, @intFirstName, @intLastName, @tvName, @scoreboardName, @nickName, @website, " +
                           "@externalId, @intReference, @nationality, @nationalityCode, @nationalityCodeIOC, @dob, @height, @role, @captain, @libero, 1)",
                    "@matchId", matchId, "@team", t + 1, "@pno", p.pno, "@personId", p.personId, "@shirt", p.shirtNumber,
                    "@firstName", p.firstName, "@lastName", p.familyName, "@intFirstName", p.internationalFirstName, "@intLastName", p.internationalFamilyName,
                    "@tvName", p.TVName, "@scoreboardName", p.scoreboardName, "@nickName", p.nickName, "@website", p.website,
                    "@externalId", p.externalId, "@intReference", p.internationalReference, "@nationality", p.nationality,
                    "@nationalityCode", p.nationalityCode, "@nationalityCodeIOC", p.nationalityCodeIOC,
                    "@dob", p.dob == default(DateTime) ? 0 : ConvertDateTimeToLong(p.dob), "@height", p.height, "@role", p.role.ToString(),
                    "@captain", p.setInformation.Any(si => si.captain == Captain.True) ? 1 : 0,
                    "@libero", p.role == PlayerRole.LIBERO || p.setInformation.Any(si => si.libero == Libero.TRUE) ? 1 : 0);
            }
            foreach (Staff s in teams[t].staff)
            {
                Exec(conn, "INSERT INTO Matches_Staff (ID_Matches, Team, personID, FirstName, LastName, InternationalFirstName, InternationalLastName, TVName, NickName, " +
                           "Nationality, NationalityCode, NationalityCodeIOC, StaffType) VALUES (@matchId, @team, @personId, @firstName, @lastName, @intFirstName, @intLastName, " +
                           "@tvName, @nickName, @nationality, @nationalityCode, @nationalityCodeIOC, @type)",
                    "@matchId", matchId, "@team", t + 1, "@personId", s.personId, "@firstName", s.firstName, "@lastName", s.familyName,
                    "@intFirstName", s.internationalFirstName, "@intLastName", s.internationalFamilyName, "@tvName", s.TVName, "@nickName", s.nickName,
                    "@nationality", s.nationality, "@nationalityCode", s.nationalityCode, "@nationalityCodeIOC", s.nationalityCodeIOC, "@type", s.type.ToString());
            }
        }
    }

    /// <summary>
    /// Host ID_Roles of a referee type: its value for first (0), second (1), third referee (2) and
    /// umpire/jury (3); the further types (line judges, commissioner, ...) also become 3.
    /// </summary>
    private static int RoleOf(RefereeType type)
    {
        return Math.Min(Convert.ToInt32(type), 3);
    }

    #endregion

    #region Teams and players

    /// <summary>Team number, home flag (Matches.HomeTeam) and, when still unset, the team id (Matches_StatsEngine.Reserved).</summary>
    public void getTeamsAdditionalInfo(int matchId, Team team, bool isTeam1)
    {
        team.teamNumber = isTeam1 ? 1 : 2;
        using (SQLiteConnection conn = OpenHostDB())
        {
            using (SQLiteCommand cmd = Cmd(conn, "SELECT HomeTeam FROM Matches WHERE _id=@matchId", "@matchId", matchId))
            using (SQLiteDataReader r = cmd.ExecuteReader())
            {
                if (r.Read())
                    team.detail.isHomeCompetitor = (Convert.ToInt32(r["HomeTeam"]) <= 1) == isTeam1 ? EnumTrueFalse.True : EnumTrueFalse.False;
            }
            using (SQLiteCommand cmd = Cmd(conn, "SELECT Reserved FROM Matches_StatsEngine WHERE Id_Matches=@matchId", "@matchId", matchId))
            using (SQLiteDataReader r = cmd.ExecuteReader())
            {
                int teamId;
                string[] ids = r.Read() ? Str(r, "Reserved").Split(';') : new string[0];
                if (team.detail.teamId <= 0 && ids.Length > 1 && int.TryParse(ids[isTeam1 ? 0 : 1], out teamId))
                    team.detail.teamId = teamId;
            }
        }
    }

    /// <summary>
    /// Replaces the team's players and staff with the host roster of the team number. Each player
    /// gets one set entry with the roster captain, libero and active flags.
    /// </summary>
    public void getRosterTeam(int matchId, Team team)
    {
        using (SQLiteConnection conn = OpenHostDB())
        {
            team.players.Clear();
            using (SQLiteCommand cmd = Cmd(conn, "SELECT * FROM Matches_Players WHERE ID_Matches=@matchId AND Team=@team ORDER BY pno", "@matchId", matchId, "@team", team.teamNumber))
            using (SQLiteDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    Player p = new Player();
                    p.pno = Convert.ToInt32(r["pno"]);
                    p.personId = Convert.ToInt32(r["personID"]);
                    p.shirtNumber = Str(r, "ShirtNumber");
                    p.firstName = Str(r, "FirstName");
                    p.familyName = Str(r, "LastName");
                    p.internationalFirstName = Str(r, "InternationalFirstName");
                    p.internationalFamilyName = Str(r, "InternationalLastName");
                    p.TVName = Str(r, "TVName");
                    p.scoreboardName = Str(r, "ScoreboardName");
                    p.nickName = Str(r, "NickName");
                    p.website = Str(r, "Website");
                    p.externalId = Str(r, "ExternalId");
                    p.internationalReference = Str(r, "InternationalReference");
                    p.nationality = Str(r, "Nationality");
                    p.nationalityCode = Str(r, "NationalityCode");
                    p.nationalityCodeIOC = Str(r, "NationalityCodeIOC");
                    long dob = Convert.ToInt64(r["DOB"]);
                    if (dob != 0) p.dob = ConvertLongToDateTime(dob);
                    p.height = Convert.ToDouble(r["Height"]);
                    PlayerRole role;
                    if (Enum.TryParse(Str(r, "Role"), true, out role)) p.role = role;
                    p.setInformation.Clear();
                    p.setInformation.Add(NewSetInformation(Convert.ToBoolean(r["Captain"]), Convert.ToBoolean(r["Libero"]), Convert.ToBoolean(r["Active"]), false));
                    team.players.Add(p);
                }
            }
            team.staff.Clear();
            using (SQLiteCommand cmd = Cmd(conn, "SELECT * FROM Matches_Staff WHERE ID_Matches=@matchId AND Team=@team ORDER BY _id", "@matchId", matchId, "@team", team.teamNumber))
            using (SQLiteDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    Staff s = new Staff();
                    s.personId = Convert.ToInt32(r["personID"]);
                    s.firstName = Str(r, "FirstName");
                    s.familyName = Str(r, "LastName");
                    s.internationalFirstName = Str(r, "InternationalFirstName");
                    s.internationalFamilyName = Str(r, "InternationalLastName");
                    s.TVName = Str(r, "TVName");
                    s.nickName = Str(r, "NickName");
                    s.nationality = Str(r, "Nationality");
                    s.nationalityCode = Str(r, "NationalityCode");
                    s.nationalityCodeIOC = Str(r, "NationalityCodeIOC");
                    StaffType type;
                    if (Enum.TryParse(Str(r, "StaffType"), true, out type)) s.type = type;
                    team.staff.Add(s);
                }
            }
        }
    }

    private static SetInformation NewSetInformation(bool captain, bool libero, bool active, bool starter)
    {
        SetInformation si = new SetInformation();
        si.captain = captain ? Captain.TRUE : Captain.False;
        si.libero = libero ? Libero.TRUE : Libero.FALSE;
        si.active = active ? Active.TRUE : Active.FALSE;
        si.starter = starter ? Starter.TRUE : Starter.FALSE;
        return si;
    }

    /// <summary>Marks the host roster captains (Matches_Players.Captain) in every set entry of both teams.</summary>
    public static void setTeamsCaptains(int matchId, InArenaMatch match)
    {
        try
        {
            HashSet<string> captains = new HashSet<string>();
            using (SQLiteConnection conn = OpenHostDB())
            using (SQLiteCommand cmd = Cmd(conn, "SELECT Team, pno FROM Matches_Players WHERE ID_Matches=@matchId AND Captain=1", "@matchId", matchId))
            using (SQLiteDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                    captains.Add(Convert.ToInt32(r["Team"]) + ":" + Convert.ToInt32(r["pno"]));
            }
            foreach (Team team in new[] { match.team1, match.team2 })
            {
                foreach (Player p in team.players)
                {
                    if (p.setInformation.Count == 0) p.setInformation.Add(NewSetInformation(false, false, false, false));
                    bool captain = captains.Contains(team.teamNumber + ":" + p.pno);
                    foreach (SetInformation si in p.setInformation)
                        si.captain = captain ? Captain.TRUE : Captain.False;
                }
            }
        }
        catch (Exception ex)
        {
            _Logger?.Error("setTeamsCaptains: " + ex.ToString());
        }
    }

    /// <summary>Number of the home team (1 or 2), from the teams' home flags; team 1 when neither is set.</summary>
    public static int getHomeTeamId(InArenaMatch match)
    {
        return match.team2.detail.isHomeCompetitor == EnumTrueFalse.True && match.team1.detail.isHomeCompetitor != EnumTrueFalse.True ? 2 : 1;
    }

    public static int getGuestTeamId(InArenaMatch match)
    {
        return getHomeTeamId(match) == 1 ? 2 : 1;
    }

    /// <summary>
    /// Rebuilds every player's set entries from set 1 to the current set (highest set in
    /// Matches_Codes / Matches_Sets, at least 1): starter = in the six of the set's first code row,
    /// active = in the six of its last code row, libero = a libero shirt of the set (the roster flag
    /// while the set has no Matches_Sets row); the captain flag is kept. The caller holds the
    /// Matches_Codes and Matches_Sets locks. Returns the current set.
    /// </summary>
    public int setLineUp(int matchId, InArenaMatch match)
    {
        int currentSet = 1;
        try
        {
            List<Matches_Codes_Row> codes = LS_DBManager.Matches_Codes;
            List<Matches_Sets_Row> sets = LS_DBManager.Matches_Sets;
            currentSet = Math.Max(currentSet, Math.Max(codes.Select(c => c.SetNumber).DefaultIfEmpty(0).Max(), sets.Select(s => s.SetNumber).DefaultIfEmpty(0).Max()));
            foreach (Team team in new[] { match.team1, match.team2 })
            {
                bool home = team == match.team1;
                foreach (Player p in team.players)
                {
                    string shirt = (p.shirtNumber ?? "").Trim();
                    bool captain = p.setInformation.Any(si => si.captain == Captain.True);
                    bool rosterLibero = p.setInformation.Any(si => si.libero == Libero.TRUE);
                    p.setInformation.Clear();
                    for (int set = 1; set <= currentSet; set++)
                    {
                        List<Matches_Codes_Row> setCodes = codes.FindAll(c => c.SetNumber == set);
                        Matches_Sets_Row setRow = sets.Find(s => s.SetNumber == set);
                        bool libero = setRow == null ? rosterLibero
                            : (home ? new[] { setRow.ShirtLiberoHome1, setRow.ShirtLiberoHome2 } : new[] { setRow.ShirtLiberoAway1, setRow.ShirtLiberoAway2 })
                                .Any(s => (s ?? "").Trim() == shirt && shirt.Length > 0);
                        bool starter = setCodes.Count > 0 && OnCourt(setCodes[0], home).Contains(shirt);
                        bool active = setCodes.Count > 0 && OnCourt(setCodes[setCodes.Count - 1], home).Contains(shirt);
                        p.setInformation.Add(NewSetInformation(captain, libero, active, starter));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _Logger?.Error("setLineUp: " + ex.ToString());
        }
        return currentSet;
    }

    /// <summary>
    /// Qualifiers "libero:teamNumber:pno" for the liberos of both teams in the set
    /// (Matches_Sets.ShirtLibero*), sent with the set start action.
    /// </summary>
    public static List<string> getLiberoInformationFromDB(InArenaMatch match, int gameSet)
    {
        List<string> qualifiers = new List<string>();
        try
        {
            lock (LS_DBManager.Matches_Sets)
            {
                Matches_Sets_Row setRow = LS_DBManager.Matches_Sets.Find(s => s.SetNumber == gameSet);
                if (setRow == null) return qualifiers;
                foreach (string shirt in new[] { setRow.ShirtLiberoHome1, setRow.ShirtLiberoHome2 })
                {
                    Player p = PlayerByShirt(match.team1, shirt);
                    if (p != null) qualifiers.Add("libero:1:" + p.pno);
                }
                foreach (string shirt in new[] { setRow.ShirtLiberoAway1, setRow.ShirtLiberoAway2 })
                {
                    Player p = PlayerByShirt(match.team2, shirt);
                    if (p != null) qualifiers.Add("libero:2:" + p.pno);
                }
            }
        }
        catch (Exception ex)
        {
            _Logger?.Error("getLiberoInformationFromDB: " + ex.ToString());
        }
        return qualifiers;
    }

    #endregion

    #region Substitutions

    /// <summary>
    /// Remaining substitutions and timeouts of a team in a set: the setup's allowances minus the
    /// substitution rows (SubstIn/SubstOut set) and timeout rows (Skill T) of that team and set,
    /// written into every status score of the team; a change marks the status for sending
    /// (StatusToUpdate). The caller holds the Matches_Codes lock.
    /// </summary>
    private static void RecountSubs(InArenaMatch match, int gameSet, int teamNumber)
    {
        List<Matches_Codes_Row> rows = LS_DBManager.Matches_Codes.FindAll(c => c.SetNumber == gameSet && TeamFromHV(c.HV) == teamNumber);
        int subs = Math.Max(0, match.matchsetup.settings.substitutions - rows.Count(c => (c.SubstIn ?? "").Trim().Length > 0 || (c.SubstOut ?? "").Trim().Length > 0));
        int timeouts = Math.Max(0, match.matchsetup.settings.timeouts - rows.Count(c => (c.Skill ?? "").Trim().ToUpper() == "T"));
        foreach (Score score in match.matchstatus.scores.FindAll(s => s.teamNumber == teamNumber))
        {
            if (score.substitutionsRemaining != subs || score.timeoutsRemaining != timeouts)
                match.StatusToUpdate = true;
            score.substitutionsRemaining = subs;
            score.timeoutsRemaining = timeouts;
        }
    }

    /// <summary>Recounts both teams' remaining substitutions and timeouts for the current set.</summary>
    public static void updateSubs(int matchId, InArenaMatch match)
    {
        try
        {
            int currentSet = LS_DBManager.Matches_Codes.Select(c => c.SetNumber).DefaultIfEmpty(1).Max();
            RecountSubs(match, currentSet, 1);
            RecountSubs(match, currentSet, 2);
        }
        catch (Exception ex)
        {
            _Logger?.Error("updateSubs: " + ex.ToString());
        }
    }

    public void updateSubsRemaining(Matches_Codes_Row row, InArenaMatch match)
    {
        RecountSubs(match, row.SetNumber, TeamFromHV(row.HV));
    }

    public void updateSubsRemainingFromDelete(int matchId, int actionNumber, InArenaMatch match, int gameSet, int team)
    {
        RecountSubs(match, gameSet, team);
    }

    #endregion

    #region Actions

    public bool doActionStillExists(int matchId, int actionNumber)
    {
        lock (LS_DBManager.Matches_Codes)
        {
            return LS_DBManager.Matches_Codes.Exists(c => c.ActionNumber == actionNumber.ToString());
        }
    }

    /// <summary>
    /// Translates the Matches_Codes row of actionNumber into actions: a substitution row gives
    /// "substitution" exits (actionNumber, SubstOut) and enters (actionNumber + 1, SubstIn); any
    /// other row one action from its Skill and Effect (see Translate). The first row of a set is
    /// preceded by a "gameSet" start action (not on update). The set times and scores of
    /// GameSetInformations and the remaining substitutions and timeouts of the row's set are fed
    /// from the codes and sets on the way. Unknown rows give no action.
    /// </summary>
    public List<DataObjects.Action> createAction(int matchId, int actionNumber, int operation, InArenaMatch match, bool verbose)
    {
        List<DataObjects.Action> actions = new List<DataObjects.Action>();
        lock (LS_DBManager.Matches_Codes)
        {
            lock (LS_DBManager.Matches_Sets)
            {
                List<Matches_Codes_Row> codes = LS_DBManager.Matches_Codes;
                int index = codes.FindLastIndex(c => c.ActionNumber == actionNumber.ToString());
                if (index < 0)
                {
                    if (verbose) _Logger?.Info("createAction: no code row for action " + actionNumber);
                    return actions;
                }
                Matches_Codes_Row row = codes[index];
                FeedGameSetInformations(codes, row);

                int teamNumber = TeamFromHV(row.HV);
                Team team = TeamOf(match, teamNumber);
                int previousAction = 0;
                if (index > 0) int.TryParse(codes[index - 1].ActionNumber, out previousAction);

                if (operation != OPERATION_UPDATE && !codes.Take(index).Any(c => c.SetNumber == row.SetNumber))
                {
                    DataObjects.Action start = NewAction(row, match, RELATED_ACTION_BASE + actionNumber + 1, 0, 0, previousAction);
                    start.actionType = "gameSet";
                    start.subType = "start";
                    actions.Add(start);
                }

                if ((row.SubstIn ?? "").Trim().Length > 0 || (row.SubstOut ?? "").Trim().Length > 0)
                {
                    DataObjects.Action exits = NewAction(row, match, actionNumber, teamNumber, PnoByShirt(team, row.SubstOut), previousAction);
                    exits.actionType = "substitution";
                    exits.subType = "exits";
                    DataObjects.Action enters = NewAction(row, match, actionNumber + 1, teamNumber, PnoByShirt(team, row.SubstIn), actionNumber);
                    enters.actionType = "substitution";
                    enters.subType = "enters";
                    actions.Add(exits);
                    actions.Add(enters);
                }
                else
                {
                    DataObjects.Action action = NewAction(row, match, actionNumber, teamNumber, PnoByShirt(team, row.PlyN), previousAction);
                    if (teamNumber != 0 && Translate(row, action))
                        actions.Add(action);
                    else if (verbose)
                        _Logger?.Info("createAction: code row " + actionNumber + " (Skill '" + row.Skill + "', HV '" + row.HV + "') gives no action");
                }
                // The set of the row decides the remaining substitutions and timeouts (a new set starts
                // with the full allowance).
                RecountSubs(match, row.SetNumber, 1);
                RecountSubs(match, row.SetNumber, 2);
                if (verbose)
                    foreach (DataObjects.Action a in actions)
                        _Logger?.Info("createAction: " + a.actionNumber + " " + a.actionType + ":" + a.subType + " team " + a.teamNumber + " pno " + a.pno + " set " + a.gameSet);
            }
        }
        return actions;
    }

    /// <summary>
    /// Set start (first code time), set points (Matches_Sets) and set end (last code time of an
    /// ended set) for every set up to the row's, and the row time as latest action time.
    /// </summary>
    private static void FeedGameSetInformations(List<Matches_Codes_Row> codes, Matches_Codes_Row row)
    {
        GameSetInformations info = GameSetInformations.getInstance();
        foreach (int set in codes.Select(c => c.SetNumber).Where(s => s <= row.SetNumber).Distinct().OrderBy(s => s))
        {
            List<Matches_Codes_Row> setCodes = codes.FindAll(c => c.SetNumber == set);
            info.addStartSet(set, ConvertLongToDateTime(setCodes.Min(c => c.time)));
            Matches_Sets_Row setRow = LS_DBManager.Matches_Sets.Find(s => s.SetNumber == set);
            if (setRow == null) continue;
            info.updateSetScore(set, setRow.ScoreHome, setRow.ScoreAway);
            if (setRow.Ended) info.addEndSet(set, ConvertLongToDateTime(setCodes.Max(c => c.time)));
        }
        info.addActionTime(ConvertLongToDateTime(row.time));
    }

    private static DataObjects.Action NewAction(Matches_Codes_Row row, InArenaMatch match, int actionNumber, int teamNumber, int pno, int previousAction)
    {
        DataObjects.Action a = new DataObjects.Action();
        // No subtype unless the translation sets one (an empty one does not parse when published).
        a.subType = null;
        a.actionNumber = actionNumber;
        a.teamNumber = teamNumber;
        a.pno = pno;
        a.gameSet = row.SetNumber;
        a.gameSetType = row.SetNumber > 1 && row.SetNumber == match.matchsetup.settings.numberOfGameSet ? GameSetType.DECIDER : GameSetType.REGULAR;
        a.timeActual = ConvertLongToDateTime(row.time);
        a.inserted = DateTime.UtcNow;
        a.score1 = string.IsNullOrWhiteSpace(row.ScoreHome) ? "0" : row.ScoreHome.Trim();
        a.score2 = string.IsNullOrWhiteSpace(row.ScoreAway) ? "0" : row.ScoreAway.Trim();
        a.previousAction = previousAction;
        a.success = Success.Successful;
        double zone;
        if (double.TryParse(row.StartZ, NumberStyles.Float, CultureInfo.InvariantCulture, out zone)) a.startingZone = zone;
        if (double.TryParse(row.EndZ, NumberStyles.Float, CultureInfo.InvariantCulture, out zone)) a.endingZone = zone;
        return a;
    }

    /// <summary>
    /// Skill: S serve, R reception, A attack, B block, D dig, E set, F freeball, P point (ExSkType S
    /// ace, A attack, B block, else opponent error), T timeout. Effect: '#' perfect/point, '+'
    /// positive, '!' good (attack: covered), '-' negative, '/' poor (attack: blocked, block:
    /// invasion), '=' error. Block '#' takes ExSkType 2 or 3 as a shared block. Returns false for
    /// any other skill.
    /// </summary>
    private static bool Translate(Matches_Codes_Row row, DataObjects.Action a)
    {
        string effect = (row.Effect ?? "").Trim();
        string extra = (row.ExSkType ?? "").Trim().ToUpper();
        a.success = effect == "=" ? Success.UnSuccessful : Success.Successful;
        switch ((row.Skill ?? "").Trim().ToUpper())
        {
            case "S":
                a.actionType = "serve";
                Qualify(a, effect, "#", "veryPositive", "+", "positive", "-", "negative", "/", "poor");
                return true;
            case "A":
                a.actionType = "attack";
                if (effect == "/") a.success = Success.UnSuccessful;
                Qualify(a, effect, "/", "blocked", "!", "covered", "+", "positive", "-", "negative");
                return true;
            case "B":
                a.actionType = "block";
                if (effect == "#")
                {
                    a.subType = "attackValid";
                    a.qualifiers.Add(extra == "2" ? "blockAssist2" : extra == "3" ? "blockAssist3" : "blockSolo");
                }
                else if (effect == "!")
                {
                    a.subType = "attackValid";
                    a.success = Success.UnSuccessful;
                }
                else if (effect == "/" || effect == "=")
                {
                    a.subType = "attackInvalid";
                    a.success = Success.UnSuccessful;
                    Qualify(a, effect, "/", "invasion");
                }
                else
                {
                    a.subType = "attackUnread";
                    Qualify(a, effect, "+", "positive", "-", "negative");
                }
                return true;
            case "R": return Graded(a, "receive", effect);
            case "D": return Graded(a, "defense", effect);
            case "F": return Graded(a, "freeball", effect);
            case "E": return Graded(a, "set", effect);
            case "P":
                a.actionType = "onfault";
                a.subType = extra == "S" ? "ack" : extra == "A" ? "ark" : extra == "B" ? "block" : "error";
                a.success = Success.Successful;
                return true;
            case "T":
                a.actionType = "timeout";
                a.pno = 0;
                return true;
        }
        return false;
    }

    private static bool Graded(DataObjects.Action a, string actionType, string effect)
    {
        a.actionType = actionType;
        a.subType = effect == "=" ? "error" : effect == "/" ? "veryPoor" : "positive";
        Qualify(a, effect, "#", "perfect", "+", "positive", "!", "good", "-", "negative");
        return true;
    }

    /// <summary>Adds the qualifier paired with the effect in map (effect, qualifier, effect, qualifier, ...).</summary>
    private static void Qualify(DataObjects.Action a, string effect, params string[] map)
    {
        for (int i = 0; i < map.Length; i += 2)
            if (effect == map[i]) a.qualifiers.Add(map[i + 1]);
    }

    #endregion
}
