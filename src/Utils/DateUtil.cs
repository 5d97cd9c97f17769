using System;
using System.Collections.Generic;
using System.Globalization;

namespace Paprika.Utils
{
    public static class DateUtil
    {
        /// <summary>
        /// Uses a fixed 24-hour format independent of locale. Milliseconds and DateTimeKind are
        /// dropped, so a round trip through FromString keeps only whole seconds.
        /// </summary>
        public static string ToString(DateTime date)
        {
            // we must always return a date in the exact same format no matter the locale
            // so that we can save it to the DB as a string and later get the same date back
            var en_us = CultureInfo.CreateSpecificCulture("en-US");
            return date.ToString("yyyy-MM-dd HH:mm:ss", en_us);
        }

        public static DateTime FromString(string date)
        {
            // always convert from this format
            var en_us = CultureInfo.CreateSpecificCulture("en-US");
            return Convert.ToDateTime(date, en_us);
        }

        public static bool IsSameDay(this DateTime date, DateTime other)
        {
            return (date.Year == other.Year) && (date.Month == other.Month) && (date.Day == other.Day);
        }

        public static DateTime StartOfDay(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, date.Day);
        }

        public static DateTime EndOfDay(this DateTime date)
        {
            // The end is 23:59:59.000, so times within the last second of the day fall after it.
            return new DateTime(date.Year, date.Month, date.Day, 23, 59, 59);
        }

        /// <summary>
        /// Week starts follow the WeekStartDay setting and fall at midnight.
        /// </summary>
        public static DateTime NextWeekStartDay(this DateTime date)
        {
            return date.FirstDayOfWeek().AddDays(7);
        }

        public static DateTime PreviousWeekStartDay(this DateTime date)
        {
            return date.FirstDayOfWeek().AddDays(-7);
        }

        /// <summary>
        /// Returns the first day of the week that the specified
        /// date is in, the week starting on the WeekStartDay setting (0 is Sunday).
        /// </summary>
        public static DateTime FirstDayOfWeek(this DateTime date)
        {
            DayOfWeek firstDay = (DayOfWeek)Paprika.Properties.Settings.Default.WeekStartDay;

            // gets the first week day on or before the date, so we could end up with the date we've received if it's already the 
            // first day of the week
            var startOfDay = date.StartOfDay();
            // DayOfWeek counts Sunday as 0. Example with Monday as the first day: a Sunday gives 0
            // - 1 = -1, which wraps to 6, so the result is six days earlier.
            int diff = startOfDay.DayOfWeek - firstDay;
            if (diff < 0) diff += 7;
            return startOfDay.AddDays(-diff);
        }

        /// <summary>
        /// Returns the last day of the week that the specified
        /// date is in.
        /// </summary>
        public static DateTime LastDayOfWeek(this DateTime date)
        {
            return date.FirstDayOfWeek().AddDays(6);
        }

        /// <summary>
        /// Seven consecutive midnights, starting at the first day of the week.
        /// </summary>
        public static List<DateTime> GetDaysInWeek(this DateTime date)
        {
            List<DateTime> days = new List<DateTime>();
            var firstDay = date.FirstDayOfWeek();
            for (int i = 0; i < 7; i ++)
            {
                days.Add(firstDay.AddDays(i));            
            }
            return days;
        }
    }
}
