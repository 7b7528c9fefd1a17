using System;

namespace OneSConnector.Tools
{
    /// <summary>
    /// Helpers for dates where a value up to the start of year 100 means "not filled"; such dates
    /// map to null.
    /// </summary>
    public static class DateTimeTools
    {
        /// <summary> Задано, не задано, если не позже 1 Января 100 года </summary>
        private static DateTime NotFilledDateTime = new DateTime(0100, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);

        /// <summary> Вернет null если дата/время не задано (не задано, если не позже 1 Января 100 года) или Дату если задано. </summary>
        public static DateTime? ToFilled(DateTime date)
        {
            // Strict comparison: exactly 1 January 100 00:00 counts as not filled too, and so does
            // DateTime.MinValue.
            if (date > NotFilledDateTime)
                return date;
            else
                return null;
        }
    }
}
