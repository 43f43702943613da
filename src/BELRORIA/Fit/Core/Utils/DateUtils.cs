/*
 * Computes the Unix-millisecond bounds of the calendar day that contains a moment. The day is
 * taken in the time zone named by the user's bio data, or in the machine's zone otherwise. The
 * Today variants feed the current UTC time into the same calculations.
 */
using System;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Utils
{
    /// <summary>
    /// Unix-millisecond clock and the user's day bounds in the profile's time zone.
    /// </summary>
    public static class DateUtils
    {
        public static long SysMillis()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        public static long DayStartMilliseconds(BioData bioData, long ms)
        {
            var zone = GetTimeZone(bioData);
            var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone);
            // Only the local date is kept. For example, 01:30 in a UTC+2 zone becomes 00:00 local
            // that day, which is returned as 22:00 UTC on the previous day.
            var midnight = local.Date;
            return new DateTimeOffset(midnight, zone.GetUtcOffset(midnight)).ToUnixTimeMilliseconds();
        }

        public static long DayEndMilliseconds(BioData bioData, long ms)
        {
            var zone = GetTimeZone(bioData);
            var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone);
            var nextMidnight = local.Date.AddDays(1);
            // Subtracting 1 ms makes the end inclusive, so a day runs from its start to its end
            // with no overlap into the next.
            return new DateTimeOffset(nextMidnight, zone.GetUtcOffset(nextMidnight)).ToUnixTimeMilliseconds() - 1;
        }

        public static long TodayStartMilliseconds(BioData bioData)
        {
            return DayStartMilliseconds(bioData, SysMillis());
        }

        public static long TodayEndMilliseconds(BioData bioData)
        {
            return DayEndMilliseconds(bioData, SysMillis());
        }

        private static TimeZoneInfo GetTimeZone(BioData bioData)
        {
            // A null bio data, an empty id, or an id the system cannot resolve (the lookup throws)
            // all fall back to the local zone.
            try
            {
                if (!string.IsNullOrEmpty(bioData?.Timezone))
                    return TimeZoneInfo.FindSystemTimeZoneById(bioData.Timezone);
            }
            catch (Exception)
            {
            }
            return TimeZoneInfo.Local;
        }
    }
}
