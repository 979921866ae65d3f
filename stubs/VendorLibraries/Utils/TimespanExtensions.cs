// Stand-in for the vendor's TimespanExtensions, used because the vendor library is not available
// here.
using System;

namespace GeniusSports.LiveStats.Utils.Extensions
{
    public static class TimespanExtensions
    {
        public static TimeSpan Seconds(this int value)
        {
            return TimeSpan.FromSeconds(value);
        }
    }
}
