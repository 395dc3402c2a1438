using System;

namespace CloudantService.Infrastructure.Util
{
    public static class DateUtil
    {
        /// <summary>
        /// Moves a UTC time by the property's offset in hours; the result is the property's local
        /// time, so it carries no kind.
        /// </summary>
        public static DateTime convertToTimezone(DateTime date, short offsetUTC)
        {
            return DateTime.SpecifyKind(date.AddHours(offsetUTC), DateTimeKind.Unspecified);
        }

        /// <summary>
        /// True when both dates fall on the same calendar day, whatever their times.
        /// </summary>
        public static bool VerifyIfDatesAreEqual(DateTime date1, DateTime date2)
        {
            return date1.Date == date2.Date;
        }
    }
}
