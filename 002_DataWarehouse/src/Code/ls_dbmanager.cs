/*
 * Keeps an in-memory record of the sets of one match and reads one match's data from a SQLite
 * database into static lists. GameSetInformations is a single shared object. addStartSet and
 * addEndSet fill its list of set records, updateSetScore gives each set its own score, and
 * getScore1 and getScore2 report how many sets each side had won at a given action time. The
 * sets-won counts stored on a record are computed only once, when that record is first created,
 * from the scores of lower-numbered sets. For that reason the earlier sets' scores have to be
 * stored before a later set is added. LS_DBManager, also a single shared object, keeps one
 * SQLiteConnection, opens it with OpenEncrypted and closes it again around each query.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using log4net;
using System.Linq;
using System.IO;

namespace Code
{
    /// <summary>
    /// The single instance keeps its set records and highest action time until clear is called, so
    /// nothing is reset between matches unless a caller does it.
    /// </summary>
    class GameSetInformations
    {
        /// <summary>
        /// Holds one record per set number, because every adding path looks for an existing record
        /// first. Most public methods lock this list; addSetScore and getLatestSetScore take no
        /// lock of their own and are reached here from inside locked methods.
        /// </summary>
        private List<GameSetInfo> gameSetInformation = new List<GameSetInfo>();
        /// <summary>
        /// Latest action time seen so far. It only rises through addActionTime, and only clear
        /// resets it to MinValue.
        /// </summary>
        private DateTime highestTime = DateTime.MinValue;
        private static GameSetInformations gameSetInformations;
        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call.
        /// </summary>
        public static GameSetInformations getInstance()
        {
            if (gameSetInformations == null)
            {
                gameSetInformations = new GameSetInformations();
            }
            return gameSetInformations;
        }
        /// <summary>
        /// Empties the set list and resets the highest action time, so later durations and scores
        /// start from no data.
        /// </summary>
        public void clear()
        {
            lock (gameSetInformation)
            {
                gameSetInformation.Clear();
            }
            highestTime = DateTime.MinValue;
        }

        /// <summary>
        /// Keeps the maximum: an earlier or equal time leaves highestTime unchanged.
        /// </summary>
        public void addActionTime(DateTime time)
        {
            if (time > highestTime)
            {
                highestTime = time;
            }
        }

        /// <summary>
        /// Gives the minutes from set 1's start to the latest action time. Math.Round rounds to
        /// even at a midpoint. Example: a start at 14:00:00 and a last action at 15:29:40 give
        /// 89.67, which rounds to 90; 88.5 would round to 88.
        /// </summary>
        public int getCurrentMatchDuration()
        {
            return (int)Math.Round((highestTime - getStartTime(1)).TotalMinutes);
        }

        /// <summary>
        /// Score1 and Score2 are the sets each side won before this set. SetScore1 and SetScore2
        /// are this set's own score and are compared to pick its winner. isEnded is set only by
        /// addEndSet.
        /// </summary>
        private class GameSetInfo
        {
            public int gameSetNumber = 0;
            public int Score1 = 0;
            public int Score2 = 0;
            public int SetScore1 = 0;
            public int SetScore2 = 0;
            public bool isEnded = false;
            public DateTime startingTime = DateTime.MinValue;
            public DateTime endingTime = DateTime.MinValue;
        };

        /// <summary>
        /// Finds the record for the set or creates it. An existing record only has its start time
        /// replaced, and its sets-won counts stay as they were.
        /// </summary>
        public void addStartSet(int noGameSet, DateTime startTime)
        {

            lock (gameSetInformation)
            {
                GameSetInfo newGameSetInfo = gameSetInformation.FirstOrDefault(x => x.gameSetNumber == noGameSet);
                if (newGameSetInfo != null)
                {
                    newGameSetInfo.startingTime = startTime;
                }
                else
                {
                    newGameSetInfo = new GameSetInfo();
                    newGameSetInfo.gameSetNumber = noGameSet;
                    newGameSetInfo.startingTime = startTime;
                    gameSetInformation.Add(newGameSetInfo);
                    // Runs after Add because addSetScore looks the record up in the list to store
                    // the counts. It counts only the lower sets present at this moment.
                    addSetScore(noGameSet);
                }
            }
        }
        /// <summary>
        /// Uses the same find-or-create steps as addStartSet but records the end time and marks the
        /// set ended. A set first seen here keeps startingTime at MinValue.
        /// </summary>
        public void addEndSet(int noGameSet, DateTime endTime)
        {
            lock (gameSetInformation)
            {
                GameSetInfo newGameSetInfo = gameSetInformation.FirstOrDefault(x => x.gameSetNumber == noGameSet);
                if (newGameSetInfo != null)
                {
                    newGameSetInfo.endingTime = endTime;
                    newGameSetInfo.isEnded = true;
                }
                else
                {
                    newGameSetInfo = new GameSetInfo();
                    newGameSetInfo.gameSetNumber = noGameSet;
                    newGameSetInfo.endingTime = endTime;
                    newGameSetInfo.isEnded = true;
                    gameSetInformation.Add(newGameSetInfo);
                    addSetScore(noGameSet);
                }
            }
        }

        /// <summary>
        /// Stores the set's own score on an existing record; an unknown set number is ignored. The
        /// Score1 and Score2 already stored on later sets are not recomputed.
        /// </summary>
        public void updateSetScore( int noGameSet, int score1, int score2)
        {
            lock (gameSetInformation)
            {
                GameSetInfo gameSetInfo = gameSetInformation.FirstOrDefault(x => x.gameSetNumber == noGameSet);
                if (gameSetInfo != null)
                {
                    gameSetInfo.SetScore1 = score1;
                    gameSetInfo.SetScore2 = score2;
                }
            }
        }

        /// <summary>
        /// Among sets numbered below noGameSet, counts how many each side won by comparing SetScore
        /// values. Ties, including unscored 0-0 sets, count for neither side. Example: before set
        /// 3, sets at 25-20 and 18-25 give 1 and 1.
        /// </summary>
        public void addSetScore( int noGameSet)
        {
            int score1 = 0;
            int score2 = 0;
            // ToArray copies the matching records before the loop, so the loop reads a fixed
            // snapshot.
            foreach( GameSetInfo  gameSetInfo in gameSetInformation.Where(x => x.gameSetNumber < noGameSet).ToArray())
            {
                if( gameSetInfo.SetScore1 > gameSetInfo.SetScore2)
                {
                    score1++;
                }
                if (gameSetInfo.SetScore2 > gameSetInfo.SetScore1)
                {
                    score2++;
                }
            }
            // The counts are written only when a record for noGameSet exists; otherwise the work
            // is discarded.
            GameSetInfo gameSetInfoFind = gameSetInformation.FirstOrDefault(x => x.gameSetNumber == noGameSet);
            if (gameSetInfoFind != null)
            {
                gameSetInfoFind.Score1 = score1;
                gameSetInfoFind.Score2 = score2;
            }
        }
        /// <summary>
        /// Makes the same count as addSetScore but returns it instead of storing it, and works
        /// whether or not noGameSet has a record.
        /// </summary>
        public (int score1, int score2) getLatestSetScore(int noGameSet)
        {
            int score1 = 0;
            int score2 = 0;
            foreach (GameSetInfo gameSetInfo in gameSetInformation.Where(x => x.gameSetNumber < noGameSet ).ToArray())
            {
                if (gameSetInfo.SetScore1 > gameSetInfo.SetScore2)
                {
                    score1++;
                }
                if (gameSetInfo.SetScore2 > gameSetInfo.SetScore1)
                {
                    score2++;
                }
            }
            return ( score1,  score2);
        }
        /// <summary>
        /// Returns MinValue both for an unknown set and for a set created only by addEndSet.
        /// </summary>
        public DateTime getStartTime(int noGameSet)
        {
            lock (gameSetInformation)
            {
                GameSetInfo newGameSetInfo = gameSetInformation.FirstOrDefault(x => x.gameSetNumber == noGameSet);
                if (newGameSetInfo != null)
                {
                    return newGameSetInfo.startingTime;
                }
                else
                {
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Returns MinValue both for an unknown set and for a set not yet ended through addEndSet.
        /// </summary>
        public DateTime getEndTime(int noGameSet)
        {
            lock (gameSetInformation)
            {
                GameSetInfo newGameSetInfo = gameSetInformation.FirstOrDefault(x => x.gameSetNumber == noGameSet);
                if (newGameSetInfo != null)
                {
                    return newGameSetInfo.endingTime;
                }
                else
                {
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Sets won by side 1 as of actionTime. When the set has ended at or before actionTime, the
        /// set's own winner is added; a set still running adds nothing. Example: Score1=1, and the
        /// set ends 25-22 at 15:00. An action at 15:00 gets 2, and one at 14:59 gets 1.
        /// </summary>
        public int getScore1(int noGameSet, DateTime actionTime)
        {
            // Set 0 returns 0 before any lookup or lock.
            if (noGameSet == 0)
            {
                return 0;
            }
            lock (gameSetInformation)
            {
                GameSetInfo newGameSetInfo = gameSetInformation.FirstOrDefault(x => x.gameSetNumber == noGameSet);
                if (newGameSetInfo != null)
                {
                    if( newGameSetInfo.isEnded && newGameSetInfo.endingTime <= actionTime)
                    {
                        return newGameSetInfo.Score1 + (newGameSetInfo.SetScore1 > newGameSetInfo.SetScore2 ? 1 : 0);
                    }
                    else
                    {
                        return newGameSetInfo.Score1;
                    }

                }
                else
                {
                    // For an unknown set, addSetScore finds no record and stores nothing. The
                    // result is then counted fresh from the lower sets, and no record is created.
                    addSetScore(noGameSet);
                    return getLatestSetScore(noGameSet).score1;
                }
            }
        }

        /// <summary>
        /// Mirrors getScore1 for side 2. Example: Score2=0 and the set ends 22-25 at 15:00; an
        /// action at 15:00 gets 1, and one at 14:59 gets 0.
        /// </summary>
        public int getScore2(int noGameSet, DateTime actionTime)
        {
            if( noGameSet == 0)
            {
                return 0;
            }
            lock (gameSetInformation)
            {
                GameSetInfo newGameSetInfo = gameSetInformation.FirstOrDefault(x => x.gameSetNumber == noGameSet);
                if (newGameSetInfo != null)
                {
                    if (newGameSetInfo.isEnded && newGameSetInfo.endingTime <= actionTime)
                    {
                        return newGameSetInfo.Score2 + (newGameSetInfo.SetScore2 > newGameSetInfo.SetScore1 ? 1 : 0);
                    }
                    else
                    {
                        return newGameSetInfo.Score2;
                    }
                }
                else
                {
                    addSetScore(noGameSet);
                    return getLatestSetScore(noGameSet).score2;
                }
            }
        }

        /// <summary>
        /// Counts records, not the highest set number, so a gap in the set numbers gives a count
        /// below the highest number.
        /// </summary>
        public int getSetNumber()
        {
            lock (gameSetInformation)
            {
                return gameSetInformation.Count();
            }
        }
    };

    /// <summary>
    /// GetLS_Commands fills id from the reserved2 column, falling back to 0, and new_id from the id
    /// column.
    /// </summary>
    public class LS_Command_Row
    {
        public int id;
        public int new_id;
        public LS_Command_Row()
        {
        }
    }

    /// <summary>
    /// Holds one Matches_Codes row. Every column is kept as text except _id, SetNumber, messageId
    /// and time, so ScoreHome and ScoreAway are strings here.
    /// </summary>
    public class Matches_Codes_Row
    {
        public int _id;
        public int SetNumber = 1;
        public int messageId = 1;
        public long time;
        public string HV = "";
        public string PlyN = "";
        public string Skill = "";
        public string Effect = "";
        public string PtSO = "";
        public string ExSkType = "";
        public string SetBall = "";
        public string BallType = "";
        public string ActionNumber = "";
        public string ScoreHome = "";
        public string ScoreAway = "";
        public string EndZ = "";
        public string StartZ = "";
        public string SubstIn = "";
        public string SubstOut = "";
        public string P1A = "";
        public string P2A = "";
        public string P3A = "";
        public string P4A = "";
        public string P5A = "";
        public string P6A = "";
        public string P1H = "";
        public string P2H = "";
        public string P3H = "";
        public string P4H = "";
        public string P5H = "";
        public string P6H = "";
        public Matches_Codes_Row()
        {
        }
    }

    /// <summary>
    /// Holds one Matches_Sets row. The defaults of 1 are replaced by the stored values whenever a
    /// row is read.
    /// </summary>
    public class Matches_Sets_Row
    {
        public int _id;
        public int SetNumber = 1;
        public int ScoreHome = 1;
        public int ScoreAway = 1;
        public int Duration = 1;
        public int HomeTeamPosition = 1;
        public bool Ended;
        public string ShirtLiberoHome1 = "";
        public string ShirtLiberoHome2 = "";
        public string ShirtLiberoAway1 = "";
        public string ShirtLiberoAway2 = "";
        public string ShirtSetterHome = "";
        public string ShirtSetterAway = "";
        public Matches_Sets_Row()
        {
        }
    }

    class LS_DBManager
    {
        /// <summary>
        /// Default folder under the user's Personal folder. The path and name are only stored; the
        /// connection is built from DB_ConnectionString alone.
        /// </summary>
        private string DB_Path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\GeniusSports\\LiveStats.VolleyBall.NCAA\\";
        private string DB_Name = "LiveStatsDatabase01.db3";
        /// <summary>
        /// Empty until setDB_ConnectionString is called. It has to be set before the first
        /// getDBConnection, because the connection is created once and later changes are not
        /// applied to it.
        /// </summary>
        private string DB_ConnectionString = "";
                                                     
        /// <summary>
        /// These lists are static, so every caller shares them. updateFromLS_Database clears and
        /// refills each one under a lock on that list.
        /// </summary>
        public static List<Matches_Codes_Row> Matches_Codes = new List<Matches_Codes_Row>();
        public static List<Matches_Sets_Row> Matches_Sets = new List<Matches_Sets_Row>();

        /// <summary>
        /// A single connection, created lazily and opened and closed around each query.
        /// </summary>
        SQLiteConnection dbConnection;

        /// <summary>
        /// Returns one row per LS_Commands entry of the match. After the open succeeds, any failure
        /// is rethrown as InvalidOperationException carrying the original message, and the finally
        /// block still closes the connection.
        /// </summary>
        public List<LS_Command_Row> GetLS_Commands(int MatchID)
        {
            List<LS_Command_Row> rows = new List<LS_Command_Row>();
                
            dbConnection = getDBConnection();
            lock (rows)
            {
                dbConnection.OpenEncrypted();
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(string.Format("Select id,reserved2 from LS_Commands where id_Match={0}", MatchID), dbConnection))
                    {
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                LS_Command_Row row = new LS_Command_Row();
                                try
                                {
                                    // A reserved2 value that cannot be converted, including
                                    // DBNull, for which Convert.ToInt32 throws, gives id 0 and
                                    // does not stop the read.
                                    row.id = Convert.ToInt32((reader["reserved2"]));
                                }
                                catch
                                {
                                    row.id = 0;
                                }

                                // The id column has no fallback, so a bad value here ends the
                                // whole read through the outer catch.
                                row.new_id = Convert.ToInt32((reader["id"]));
                                rows.Add(row);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new System.InvalidOperationException("ERROR: unable to get Commands List From LS Table | " + ex.Message);
                }
                finally
                {
                    dbConnection.Close();
                }
            }
                return rows;
        }
        /// <summary>
        /// Replaces the static lists with this match's codes, ordered by time, and its sets,
        /// ordered by SetNumber. A list is cleared before it is read and nothing here catches
        /// errors, so a failed query leaves that list empty or partly filled and the exception
        /// reaches the caller.
        /// </summary>
        public void updateFromLS_Database(int MatchID)
        {
            dbConnection = getDBConnection();
            lock (Matches_Codes)
            { 
                Matches_Codes.Clear();
                dbConnection.OpenEncrypted();
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(string.Format("select * from Matches_Codes where ID_Matches={0} ORDER BY time ", MatchID), dbConnection))
                    {
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Matches_Codes_Row row = new Matches_Codes_Row();
                                row._id = Convert.ToInt32((reader["_id"]));
                                row.SetNumber = Convert.ToInt32((reader["SetNumber"]));
                                row.messageId = Convert.ToInt32((reader["messageId"]));
                                row.HV = Convert.ToString((reader["HV"]));
                                row.PlyN = Convert.ToString((reader["PlyN"]));
                                row.Skill = Convert.ToString((reader["Skill"]));
                                row.Effect = Convert.ToString((reader["Effect"]));
                                row.PtSO = Convert.ToString((reader["PtSO"]));
                                row.ExSkType = Convert.ToString((reader["ExSkType"]));
                                row.SetBall = Convert.ToString((reader["SetBall"]));
                                row.ActionNumber = Convert.ToString((reader["ActionNumber"]));
                                row.ScoreHome = Convert.ToString((reader["ScoreHome"]));
                                row.ScoreAway = Convert.ToString((reader["ScoreAway"]));
                                // Unlike the Convert calls, this cast needs the reader to return a
                                // boxed long; a NULL or text value throws InvalidCastException.
                                row.time = (Int64)((reader["time"]));
                                row.EndZ = Convert.ToString((reader["EndZ"]));
                                row.StartZ = Convert.ToString((reader["StartZ"]));
                                row.SubstIn = Convert.ToString((reader["SubstIn"]));
                                row.SubstOut = Convert.ToString((reader["SubstOut"]));
                                row.BallType = Convert.ToString((reader["BallType"]));
                                row.P1A = Convert.ToString((reader["P1A"]));
                                row.P2A = Convert.ToString((reader["P2A"]));
                                row.P3A = Convert.ToString((reader["P3A"]));
                                row.P4A = Convert.ToString((reader["P4A"]));
                                row.P5A = Convert.ToString((reader["P5A"]));
                                row.P6A = Convert.ToString((reader["P6A"]));
                                row.P1H = Convert.ToString((reader["P1H"]));
                                row.P2H = Convert.ToString((reader["P2H"]));
                                row.P3H = Convert.ToString((reader["P3H"]));
                                row.P4H = Convert.ToString((reader["P4H"]));
                                row.P5H = Convert.ToString((reader["P5H"]));
                                row.P6H = Convert.ToString((reader["P6H"]));
                                Matches_Codes.Add(row);
                            }
                        }
                    }
                }
                finally
                {
                    dbConnection.Close();
                }
            }
            // Reopens the same connection, which the first query's finally block closed.
            lock (Matches_Sets)
            {
                Matches_Sets.Clear();
                dbConnection.OpenEncrypted();
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(string.Format("select * from Matches_Sets where ID_Matches={0} ORDER BY SetNumber", MatchID), dbConnection))
                    {
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Matches_Sets_Row row = new Matches_Sets_Row();
                                row._id = Convert.ToInt32((reader["_id"]));
                                row.SetNumber = Convert.ToInt32((reader["SetNumber"]));
                                row.ScoreHome = Convert.ToInt32((reader["ScoreHome"]));
                                row.ScoreAway = Convert.ToInt32((reader["ScoreAway"]));
                                row.Duration = Convert.ToInt32((reader["Duration"]));
                                row.HomeTeamPosition = Convert.ToInt32((reader["HomeTeamPosition"]));
                                // Convert.ToBoolean turns a stored number into true when it is
                                // nonzero.
                                row.Ended = Convert.ToBoolean((reader["Ended"]));
                                row.ShirtLiberoHome1 = Convert.ToString((reader["ShirtLiberoHome1"]));
                                row.ShirtLiberoHome2 = Convert.ToString((reader["ShirtLiberoHome2"]));
                                row.ShirtLiberoAway1 = Convert.ToString((reader["ShirtLiberoAway1"]));
                                row.ShirtLiberoAway2 = Convert.ToString((reader["ShirtLiberoAway2"]));
                                row.ShirtSetterHome = Convert.ToString((reader["ShirtSetterHome"]));
                                row.ShirtSetterAway = Convert.ToString((reader["ShirtSetterAway"]));
                                Matches_Sets.Add(row);
                            }
                        }
                    }
                }
                finally
                {
                    dbConnection.Close();
                }
            }
        }

        private static LS_DBManager ls_dbManager = null;
        /// <summary>
        /// Creates the manager on the first call and returns that same object afterwards.
        /// </summary>
        public static LS_DBManager getInstance()
        {
            if (ls_dbManager == null)
            {
                ls_dbManager = new LS_DBManager();
            }
            return ls_dbManager;
        }

        public void setDB_Path(string value)
        {
            this.DB_Path = value;
        }

        public void setDB_Name(string value)
        {
            this.DB_Name = value;
        }

        public void setDB_ConnectionString(string value)
        {
            this.DB_ConnectionString = value;
        }

        /// <summary>
        /// Creates the connection on the first call from the current connection string and returns
        /// the same unopened object on later calls.
        /// </summary>
        public SQLiteConnection getDBConnection()
        {
            if (dbConnection == null)
            {
                dbConnection = new SQLiteConnection(DB_ConnectionString);
            }
            return dbConnection;
        }
    }
}
