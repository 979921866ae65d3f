// Stand-in for the vendor's argument guard (GeniusSports.LiveStats.Core.Guard), used because the
// vendor library is not available here. Only the members the plug-in calls.
using System;

namespace GeniusSports.LiveStats.Core
{
    public static class Guard
    {
        public static void ArgumentNotEmpty(string value, string name)
        {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException("Value must not be null or empty.", name);
        }

        public static void ArgumentGreaterThan(int value, int min, string name)
        {
            if (value <= min)
                throw new ArgumentOutOfRangeException(name, value, "Value must be greater than " + min + ".");
        }

        public static void ArgumentGreaterOrEqual(int value, int min, string name)
        {
            if (value < min)
                throw new ArgumentOutOfRangeException(name, value, "Value must be greater than or equal to " + min + ".");
        }
    }
}
