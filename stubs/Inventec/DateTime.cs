// Stand-in for the hospital system's date helpers (Inventec.Common.DateTime), which can't be had.
// A time number is a long of the form yyyyMMddHHmmss.
using System.Globalization;

namespace Inventec.Common.DateTime
{
    public static class Convert
    {
        /// <summary>The time, or null when the number is no valid time.</summary>
        public static System.DateTime? TimeNumberToSystemDateTime(long time)
        {
            System.DateTime result;
            if (System.DateTime.TryParseExact(time.ToString(CultureInfo.InvariantCulture), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                return result;
            }
            return null;
        }

        /// <summary>dd/MM/yyyy, or empty when the number is no valid time.</summary>
        public static string TimeNumberToDateString(long time)
        {
            System.DateTime? date = TimeNumberToSystemDateTime(time);
            return date.HasValue ? date.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : "";
        }
    }

    public static class Calculation
    {
        /// <summary>Whole days from the date of from to the date of to; 0 when either is invalid.</summary>
        public static long DifferenceDate(long from, long to)
        {
            System.DateTime? fromDate = Convert.TimeNumberToSystemDateTime(from);
            System.DateTime? toDate = Convert.TimeNumberToSystemDateTime(to);
            if (!fromDate.HasValue || !toDate.HasValue)
            {
                return 0;
            }
            return (long)(toDate.Value.Date - fromDate.Value.Date).TotalDays;
        }
    }
}
