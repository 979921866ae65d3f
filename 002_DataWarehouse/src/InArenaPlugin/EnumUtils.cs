/*
 * Turns text into MatchStatus or GameSetStatus values; any parse failure is caught, written to the
 * console and replaced by a fixed default, so callers get a value instead of an exception.
 */
using DataObjects;
using System;

namespace InArenaPlugin
{
    class EnumUtils
    {
        public static MatchStatus getMatchStatus(string value)
        {
            MatchStatus enumValue;
            try
            {
                // Parsing is case-sensitive, so "pregame" fails here, while a numeric string
                // parses even when no member has that value.
                enumValue = (MatchStatus)Enum.Parse(typeof(MatchStatus), value);
            }
            catch (Exception)
            {
                enumValue = MatchStatus.PREGAME;
                Console.WriteLine("Error parsing MatchStatus - " + value);
            }
            return enumValue;
        }

        public static GameSetStatus getGameStatus(string value)
        {
            GameSetStatus enumValue;
            try
            {
                // Null or empty input also ends in the catch and yields PROPOSED.
                enumValue = (GameSetStatus)Enum.Parse(typeof(GameSetStatus), value);
            }
            catch (Exception)
            {
                enumValue = GameSetStatus.PROPOSED;
                Console.WriteLine("Error parsing MatchStatus - " + value);
            }
            return enumValue;
        }

    }
}
