-- A minimal match for the feed tests: match 7 with two teams, set 1 under way (5-3), one remark.
INSERT INTO Matches (_id, MatchNumber, Championship, Time, Name_Team1, Name_Team2, Code_Team1, Code_Team2,
    HomeTeam, TeamStartingSX, MaxSetNumber, MaxScoreSets, MaxScoreLastSet)
VALUES (7, 12, 'Test League', 1699999000000, 'Home Hawks', 'Away Owls', 'HAW', 'OWL', 1, 1, 5, 25, 15);
INSERT INTO Matches_More (ID_Matches, Reserved1, Custom_Remarks) VALUES (7, '', 'first note');
INSERT INTO Matches_Sets (ID_Matches, SetNumber, ScoreHome, ScoreAway, Ended) VALUES (7, 1, 5, 3, 0);
