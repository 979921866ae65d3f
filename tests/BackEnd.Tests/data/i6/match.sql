-- A small match for the webcast tests: match 7, two teams of seven (one libero each), a coach
-- each, two referees, set 1 under way (5-3) with eight scouted actions (ActionNumber 1-8).
-- Times: ms since 1970 UTC; the set starts at 1700000000000 (2023-11-14 22:13:20 UTC).
INSERT INTO Matches (_id, MatchNumber, Championship, Time, Spectators, Hall, City, Country, Name_Team1, Name_Team2,
    Code_Team1, Code_Team2, ShortName_Team1, ShortName_Team2, HomeTeam, TeamStartingSX, MaxSetNumber, MaxScoreSets, MaxScoreLastSet)
VALUES (7, 12, 'Test League', 1699999000000, 850, 'North Hall', 'Springfield', 'US', 'Home Hawks', 'Away Owls',
    'HAW', 'OWL', 'Hawks', 'Owls', 1, 1, 5, 25, 15);
INSERT INTO Matches_StatsEngine (Id_Matches, MatchKey, Reserved) VALUES (7, 'FIX-7', '101;202');
INSERT INTO Matches_More (ID_Matches, Reserved1, Custom_Remarks) VALUES (7, '', 'first note#second note');
INSERT INTO Matches_Officials (id_matches, FirstName, LastName, ID_Roles, personID) VALUES
    (7, 'Rita', 'First', 0, 9001), (7, 'Sam', 'Second', 1, 9002);
INSERT INTO Matches_Staff (ID_Matches, Team, personID, FirstName, LastName, StaffType) VALUES
    (7, 1, 8001, 'Carl', 'Coach', 'COACH'), (7, 2, 8002, 'Cora', 'Coach', 'COACH');
INSERT INTO Matches_Players (ID_Matches, Team, pno, personID, ShirtNumber, FirstName, LastName, Role, Captain, Libero) VALUES
    (7, 1, 1, 1001, '1', 'Ann', 'One', 'Setter', 1, 0),
    (7, 1, 2, 1002, '2', 'Bea', 'Two', 'Outside', 0, 0),
    (7, 1, 3, 1003, '3', 'Cat', 'Three', 'Outside', 0, 0),
    (7, 1, 4, 1004, '4', 'Dot', 'Four', 'MiddleBlocker', 0, 0),
    (7, 1, 5, 1005, '5', 'Eve', 'Five', 'MiddleBlocker', 0, 0),
    (7, 1, 6, 1006, '6', 'Fay', 'Six', 'Opposite', 0, 0),
    (7, 1, 7, 1007, '7', 'Gil', 'Seven', 'Libero', 0, 1),
    (7, 2, 1, 2001, '11', 'Hal', 'Eleven', 'Setter', 1, 0),
    (7, 2, 2, 2002, '12', 'Ian', 'Twelve', 'Outside', 0, 0),
    (7, 2, 3, 2003, '13', 'Jo', 'Thirteen', 'Outside', 0, 0),
    (7, 2, 4, 2004, '14', 'Kim', 'Fourteen', 'MiddleBlocker', 0, 0),
    (7, 2, 5, 2005, '15', 'Lee', 'Fifteen', 'MiddleBlocker', 0, 0),
    (7, 2, 6, 2006, '16', 'Max', 'Sixteen', 'Opposite', 0, 0),
    (7, 2, 7, 2007, '17', 'Ned', 'Seventeen', 'Libero', 0, 1);
INSERT INTO Matches_Sets (ID_Matches, SetNumber, ScoreHome, ScoreAway, Ended, ShirtLiberoHome1, ShirtLiberoAway1, ShirtSetterHome, ShirtSetterAway)
VALUES (7, 1, 5, 3, 0, '7', '17', '1', '11');
