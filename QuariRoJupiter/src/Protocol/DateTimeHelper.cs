/*
 * Converts timestamps to and from the text form "dYYYY/MM/DDthh:mm:ss", and also formats a short
 * "hh:mm:ss-DD/MM" form that has no year. GetDateStamp encodes the local current time in the long
 * form.
 */
namespace QuariRo.Jupiter.Protocol
{
    using System;

    public static class DateTimeHelper
    {
        /// <summary>
        /// Splits on 't' into a date and a time, then on '/' and ':'. A missing part throws an
        /// index exception and a non-numeric part throws a format exception.
        /// </summary>
        public static DateTime DecodeText(string text)
        {
            string[] dateAndTime = text.Split(new char[] { 't' });
            string[] dateParts = dateAndTime[0].Split(new char[] { '/' });
            int year = Convert.ToInt32(dateParts[0].Replace("d", ""));
            // A two-digit year such as "d24" is read as 2024, so both year widths decode.
            if (year < 100)
            {
                year += 2000;
            }
            int month = Convert.ToInt32(dateParts[1]);
            int day = Convert.ToInt32(dateParts[2]);
            string[] timeParts = dateAndTime[1].Split(new char[] { ':' });
            int hour = Convert.ToInt32(timeParts[0]);
            int minute = Convert.ToInt32(timeParts[1]);
            int second = Convert.ToInt32(timeParts[2]);
            return new DateTime(year, month, day, hour, minute, second);
        }

        public static string EncodeContactIdText(DateTime dt) => 
            $"{dt.Hour:00}:{dt.Minute:00}:{dt.Second:00}-{dt.Day:00}/{dt.Month:00}";

        public static string EncodeText(DateTime dt) => 
            $"d{dt.Year:0000}/{dt.Month:00}/{dt.Day:00}t{dt.Hour:00}:{dt.Minute:00}:{dt.Second:00}";

        public static string GetDateStamp()
        {
            return EncodeText(DateTime.Now);
        }
    }
}
