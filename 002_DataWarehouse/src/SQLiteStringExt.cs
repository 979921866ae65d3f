/*
 * Swaps each double quote in a string for a single quote; null passes through.
 */
using System;

public static class SQLiteStringExt
{
    public static string replaceInvalidCharsforSQLite(this string str)
    {
        if (str != null)
        {
            // Example: say "hi" becomes say 'hi'.
            return str.Replace('"', '\'');
        }
        return null;
    }
}
