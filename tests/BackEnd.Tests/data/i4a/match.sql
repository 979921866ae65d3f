-- A small match for the host database (schema: 002_DataWarehouse/HostDatabase.sql), match 7.
-- Set 1 ended 25-23, set 2 running at 1-0. Times are ms since 1970-01-01 UTC
-- (1700000000000 = 2023-11-14 22:13:20 UTC, set 1 starts then, set 2 thirty minutes later).
INSERT INTO Matches (_id, MatchNumber, Championship, Time, EndTime, Spectators, Hall, Court, City, Country,
    GenderType, ConferenceGame, NeutralVenue, OverallRecordTeam1, OverallRecordTeam2,
    Name_Team1, Name_Team2, Code_Team1, Code_Team2, ShortName_Team1, ShortName_Team2,
    HomeTeam, TeamStartingSX, MaxSetNumber, MaxScoreSets, MaxScoreLastSet)
VALUES (7, 12, 'Autumn League', 1699999200000, 0, 850, 'City Hall', 'Court A', 'Springfield', 'USA',
    1, 0, 0, '10-5', '7-8',
    'Home Club', 'Away Club', 'HOM', 'AWY', 'Home', 'Away',
    1, 1, 5, 25, 15);

INSERT INTO Matches_Officials (id_matches, FirstName, LastName, ID_Roles, CountryISO, personID) VALUES
    (7, 'Rita', 'First', 0, 'USA', 901),
    (7, 'Sam', 'Second', 1, 'CAN', 902);

-- Team 1 (home) shirts 1-8, team 2 (away) shirts 11-18; pno = position in the roster.
-- Captains: shirts 1 and 11; liberos: shirts 7 and 17.
INSERT INTO Matches_Players (ID_Matches, Team, pno, personID, ShirtNumber, FirstName, LastName, Captain, Libero) VALUES
    (7, 1, 1, 101, '1', 'Ann', 'One', 1, 0),   (7, 1, 2, 102, '2', 'Bea', 'Two', 0, 0),
    (7, 1, 3, 103, '3', 'Cat', 'Three', 0, 0), (7, 1, 4, 104, '4', 'Dee', 'Four', 0, 0),
    (7, 1, 5, 105, '5', 'Eve', 'Five', 0, 0),  (7, 1, 6, 106, '6', 'Fay', 'Six', 0, 0),
    (7, 1, 7, 107, '7', 'Gia', 'Seven', 0, 1), (7, 1, 8, 108, '8', 'Hal', 'Eight', 0, 0),
    (7, 2, 1, 201, '11', 'Ida', 'Eleven', 1, 0), (7, 2, 2, 202, '12', 'Jo', 'Twelve', 0, 0),
    (7, 2, 3, 203, '13', 'Kim', 'Thirteen', 0, 0), (7, 2, 4, 204, '14', 'Lou', 'Fourteen', 0, 0),
    (7, 2, 5, 205, '15', 'Mia', 'Fifteen', 0, 0), (7, 2, 6, 206, '16', 'Ned', 'Sixteen', 0, 0),
    (7, 2, 7, 207, '17', 'Oz', 'Seventeen', 0, 1), (7, 2, 8, 208, '18', 'Pat', 'Eighteen', 0, 0);

INSERT INTO Matches_More (ID_Matches, Custom_Remarks) VALUES (7, 'Season opener#Live on TV');
INSERT INTO Matches_StatsEngine (Id_Matches, MatchKey, Reserved) VALUES (7, 'KEY7', '101;202');

INSERT INTO Matches_Sets (ID_Matches, SetNumber, ScoreHome, ScoreAway, HomeTeamPosition, Ended,
    ShirtLiberoHome1, ShirtLiberoAway1) VALUES
    (7, 1, 25, 23, 0, 1, '7', '17'),
    (7, 2, 1, 0, 1, 0, '7', '17');

-- Scouted actions. A substitution takes two action numbers (exits, enters): 6 and 7.
INSERT INTO Matches_Codes (ID_Matches, SetNumber, ActionNumber, time, HV, PlyN, Skill, Effect, ExSkType,
    ScoreHome, ScoreAway, SubstIn, SubstOut,
    P1H, P2H, P3H, P4H, P5H, P6H, P1A, P2A, P3A, P4A, P5A, P6A) VALUES
    (7, 1, 1, 1700000000000, 'H', '1', 'S', '+', '', 0, 0, '', '',  '1','2','3','4','5','6', '11','12','13','14','15','16'),
    (7, 1, 2, 1700000002000, 'V', '12', 'R', '#', '', 0, 0, '', '', '1','2','3','4','5','6', '11','12','13','14','15','16'),
    (7, 1, 3, 1700000004000, 'V', '13', 'A', '#', '', 0, 0, '', '', '1','2','3','4','5','6', '11','12','13','14','15','16'),
    (7, 1, 4, 1700000005000, 'V', '13', 'P', '#', 'A', 0, 1, '', '', '1','2','3','4','5','6', '11','12','13','14','15','16'),
    (7, 1, 5, 1700000006000, 'H', '4', 'B', '#', '2', 1, 1, '', '', '1','2','3','4','5','6', '11','12','13','14','15','16'),
    (7, 1, 6, 1700000060000, 'H', '', 'C', '', '', 1, 1, '8', '2',  '1','8','3','4','5','6', '11','12','13','14','15','16'),
    (7, 1, 8, 1700000070000, 'V', '', 'T', '', '', 1, 1, '', '',    '1','8','3','4','5','6', '11','12','13','14','15','16'),
    (7, 2, 10, 1700001800000, 'V', '11', 'S', '=', '', 0, 0, '', '', '1','2','3','4','5','6', '11','12','13','14','15','16'),
    (7, 2, 11, 1700001800500, 'H', '', 'P', '#', '', 1, 0, '', '',  '1','2','3','4','5','6', '11','12','13','14','15','16');
