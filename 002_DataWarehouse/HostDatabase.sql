-- Host statistics database: the tables and columns the plug-in reads and writes.
-- Times (Matches.Time, Matches.EndTime, Matches_Codes.time, Matches_Players.DOB) are
-- milliseconds since 1970-01-01 UTC (PlugIn_DB_Library.ConvertDateTimeToLong / ConvertLongToDateTime).
-- Text columns read with a plain (string) cast are NOT NULL DEFAULT ''.

CREATE TABLE IF NOT EXISTS Seasons (
    _id INTEGER PRIMARY KEY,
    Description TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS Matches (
    _id INTEGER PRIMARY KEY,
    MatchNumber INTEGER NOT NULL DEFAULT 0,
    Championship TEXT NOT NULL DEFAULT '',
    Time INTEGER NOT NULL DEFAULT 0,
    EndTime INTEGER NOT NULL DEFAULT 0,
    Spectators INTEGER DEFAULT 0,
    Hall TEXT NOT NULL DEFAULT '',
    Court TEXT NOT NULL DEFAULT '',
    City TEXT NOT NULL DEFAULT '',
    Country TEXT NOT NULL DEFAULT '',
    GenderType INTEGER NOT NULL DEFAULT 0,
    ConferenceGame INTEGER DEFAULT 0,
    NeutralVenue INTEGER DEFAULT 0,
    OverallRecordTeam1 TEXT,
    OverallRecordTeam2 TEXT,
    ConferenceRecordTeam1 TEXT,
    ConferenceRecordTeam2 TEXT,
    Name_Team1 TEXT NOT NULL DEFAULT '',
    Name_Team2 TEXT NOT NULL DEFAULT '',
    Code_Team1 TEXT NOT NULL DEFAULT '',
    Code_Team2 TEXT NOT NULL DEFAULT '',
    LongCode_Team1 TEXT NOT NULL DEFAULT '',
    LongCode_Team2 TEXT NOT NULL DEFAULT '',
    ShortName_Team1 TEXT NOT NULL DEFAULT '',
    ShortName_Team2 TEXT NOT NULL DEFAULT '',
    ExibitionTeam1 INTEGER NOT NULL DEFAULT 0,
    ExibitionTeam2 INTEGER NOT NULL DEFAULT 0,
    HomeTeam INTEGER NOT NULL DEFAULT 1,          -- 0 or 1: team 1 is home; 2: team 2 is home
    TeamStartingSX INTEGER NOT NULL DEFAULT 1,    -- team number starting on the left
    MaxSetNumber INTEGER NOT NULL DEFAULT 5,
    MaxScoreSets INTEGER NOT NULL DEFAULT 25,
    MaxScoreLastSet INTEGER NOT NULL DEFAULT 15,
    SystemCheckResult TEXT NOT NULL DEFAULT ''
);

-- Referees of a match. ID_Roles: 0 first referee, 1 second referee, 2 third referee, 3 umpire/jury.
CREATE TABLE IF NOT EXISTS Matches_Officials (
    _id INTEGER PRIMARY KEY,
    id_matches INTEGER NOT NULL,
    FirstName TEXT NOT NULL DEFAULT '',
    LastName TEXT NOT NULL DEFAULT '',
    ID_Roles INTEGER NOT NULL DEFAULT 0,
    CountryISO TEXT NOT NULL DEFAULT '',
    personID INTEGER NOT NULL DEFAULT 0
);

-- Players of a match. Team is the team number (1 or 2); pno is the player's number in the
-- feed; ShirtNumber matches Matches_Codes.PlyN / P1H..P6A / SubstIn / SubstOut and the
-- Matches_Sets libero shirts. Captain, Libero, Active: 0 or 1.
CREATE TABLE IF NOT EXISTS Matches_Players (
    _id INTEGER PRIMARY KEY,
    ID_Matches INTEGER NOT NULL,
    Team INTEGER NOT NULL,
    pno INTEGER NOT NULL DEFAULT 0,
    personID INTEGER NOT NULL DEFAULT 0,
    ShirtNumber TEXT NOT NULL DEFAULT '',
    FirstName TEXT NOT NULL DEFAULT '',
    LastName TEXT NOT NULL DEFAULT '',
    InternationalFirstName TEXT NOT NULL DEFAULT '',
    InternationalLastName TEXT NOT NULL DEFAULT '',
    TVName TEXT NOT NULL DEFAULT '',
    ScoreboardName TEXT NOT NULL DEFAULT '',
    NickName TEXT NOT NULL DEFAULT '',
    Website TEXT NOT NULL DEFAULT '',
    ExternalId TEXT NOT NULL DEFAULT '',
    InternationalReference TEXT NOT NULL DEFAULT '',
    Nationality TEXT NOT NULL DEFAULT '',
    NationalityCode TEXT NOT NULL DEFAULT '',
    NationalityCodeIOC TEXT NOT NULL DEFAULT '',
    DOB INTEGER NOT NULL DEFAULT 0,
    Height REAL NOT NULL DEFAULT 0,
    Role TEXT NOT NULL DEFAULT '',
    Captain INTEGER NOT NULL DEFAULT 0,
    Libero INTEGER NOT NULL DEFAULT 0,
    Active INTEGER NOT NULL DEFAULT 1
);

-- Team staff of a match. StaffType is the StaffType member name.
CREATE TABLE IF NOT EXISTS Matches_Staff (
    _id INTEGER PRIMARY KEY,
    ID_Matches INTEGER NOT NULL,
    Team INTEGER NOT NULL,
    personID INTEGER NOT NULL DEFAULT 0,
    FirstName TEXT NOT NULL DEFAULT '',
    LastName TEXT NOT NULL DEFAULT '',
    InternationalFirstName TEXT NOT NULL DEFAULT '',
    InternationalLastName TEXT NOT NULL DEFAULT '',
    TVName TEXT NOT NULL DEFAULT '',
    NickName TEXT NOT NULL DEFAULT '',
    Nationality TEXT NOT NULL DEFAULT '',
    NationalityCode TEXT NOT NULL DEFAULT '',
    NationalityCodeIOC TEXT NOT NULL DEFAULT '',
    StaffType TEXT NOT NULL DEFAULT ''
);

-- Reserved1: Base64 of the raw prematch JSON; Custom_Remarks: notes separated by '#'.
CREATE TABLE IF NOT EXISTS Matches_More (
    _id INTEGER PRIMARY KEY,
    ID_Matches INTEGER NOT NULL,
    Reserved1 TEXT NOT NULL DEFAULT '',
    Custom_Remarks TEXT NOT NULL DEFAULT ''
);

-- MatchKey: the stream key the match was loaded with; Reserved: "team1Id;team2Id".
CREATE TABLE IF NOT EXISTS Matches_StatsEngine (
    _id INTEGER PRIMARY KEY,
    Id_Matches INTEGER NOT NULL,
    MatchKey TEXT NOT NULL DEFAULT '',
    Reserved TEXT
);

-- One row per set. HomeTeamPosition 0: home team on the left. Ended: 0 or 1.
CREATE TABLE IF NOT EXISTS Matches_Sets (
    _id INTEGER PRIMARY KEY,
    ID_Matches INTEGER NOT NULL,
    SetNumber INTEGER NOT NULL,
    ScoreHome INTEGER NOT NULL DEFAULT 0,
    ScoreAway INTEGER NOT NULL DEFAULT 0,
    Duration INTEGER NOT NULL DEFAULT 0,
    HomeTeamPosition INTEGER NOT NULL DEFAULT 0,
    Ended INTEGER NOT NULL DEFAULT 0,
    ShirtLiberoHome1 TEXT NOT NULL DEFAULT '',
    ShirtLiberoHome2 TEXT NOT NULL DEFAULT '',
    ShirtLiberoAway1 TEXT NOT NULL DEFAULT '',
    ShirtLiberoAway2 TEXT NOT NULL DEFAULT '',
    ShirtSetterHome TEXT NOT NULL DEFAULT '',
    ShirtSetterAway TEXT NOT NULL DEFAULT ''
);

-- One row per scouted action. HV: 'H' home / 'V' visitor; PlyN: shirt number;
-- Skill: S serve, R reception, A attack, B block, D dig, E set, F freeball, P point (opponent fault),
-- C substitution (SubstIn/SubstOut shirts), T timeout;
-- Effect: '#' perfect/point, '+' positive, '!' good, '-' negative, '/' poor, '=' error;
-- P1H..P6H / P1A..P6A: shirt numbers on court (home / away) after the action.
CREATE TABLE IF NOT EXISTS Matches_Codes (
    _id INTEGER PRIMARY KEY,
    ID_Matches INTEGER NOT NULL,
    SetNumber INTEGER NOT NULL DEFAULT 1,
    messageId INTEGER NOT NULL DEFAULT 0,
    ActionNumber INTEGER NOT NULL DEFAULT 0,
    time INTEGER NOT NULL DEFAULT 0,
    HV TEXT NOT NULL DEFAULT '',
    PlyN TEXT NOT NULL DEFAULT '',
    Skill TEXT NOT NULL DEFAULT '',
    Effect TEXT NOT NULL DEFAULT '',
    PtSO TEXT NOT NULL DEFAULT '',
    ExSkType TEXT NOT NULL DEFAULT '',
    SetBall TEXT NOT NULL DEFAULT '',
    BallType TEXT NOT NULL DEFAULT '',
    ScoreHome INTEGER NOT NULL DEFAULT 0,
    ScoreAway INTEGER NOT NULL DEFAULT 0,
    StartZ TEXT NOT NULL DEFAULT '',
    EndZ TEXT NOT NULL DEFAULT '',
    SubstIn TEXT NOT NULL DEFAULT '',
    SubstOut TEXT NOT NULL DEFAULT '',
    P1H TEXT NOT NULL DEFAULT '', P2H TEXT NOT NULL DEFAULT '', P3H TEXT NOT NULL DEFAULT '',
    P4H TEXT NOT NULL DEFAULT '', P5H TEXT NOT NULL DEFAULT '', P6H TEXT NOT NULL DEFAULT '',
    P1A TEXT NOT NULL DEFAULT '', P2A TEXT NOT NULL DEFAULT '', P3A TEXT NOT NULL DEFAULT '',
    P4A TEXT NOT NULL DEFAULT '', P5A TEXT NOT NULL DEFAULT '', P6A TEXT NOT NULL DEFAULT ''
);

-- Commands the host sends to the plug-in: command is Base64 of a PluginCommand JSON;
-- reserved2 keeps the original id when commands are imported.
CREATE TABLE IF NOT EXISTS LS_Commands (
    id INTEGER PRIMARY KEY,
    command TEXT NOT NULL DEFAULT '',
    id_Match INTEGER NOT NULL,
    reserved2 INTEGER
);
