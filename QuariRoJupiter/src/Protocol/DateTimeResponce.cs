/*
 * Carries a date and time in a subpackage body as text of the form "ts-YY/MM/DD,hh:mm:ss". The
 * year is written as an offset from 2000 and restored on decoding. CreateResponce builds the
 * outgoing subpackage with Size equal to body length plus one. The DateTime property decodes the
 * stored body on every read and re-encodes it on every write.
 */
namespace QuariRo.Jupiter.Protocol
{
    using System;
    using System.Text;

    public class DateTimeResponce : SubpackageBody
    {
        public static Subpackage CreateResponce(byte number, DateTime dateTime)
        {
            Subpackage package = new Subpackage();
            DateTimeResponce body = new DateTimeResponce();
            body.Number = number;
            body.DateTime = dateTime;
            body.Body = Encoding.Default.GetBytes(EncodeText(dateTime));
            package.Body = body;
            package.Number = number;
            package.PackageType = SubPackageType.DateTimeResponce;
            package.Size = (byte) (body.Body.Length + 1);
            return package;
        }

        public static DateTime DecodeText(string text)
        {
            string[] dateAndTime = text.Split(new char[] { ',' });
            string[] dateParts = dateAndTime[0].Split(new char[] { '/' });
            // The "ts-" prefix is removed and 2000 added back, so "ts-24" gives 2024.
            int year = Convert.ToInt32(dateParts[0].Replace("ts-", "")) + 2000;
            int month = Convert.ToInt32(dateParts[1]);
            int day = Convert.ToInt32(dateParts[2]);
            string[] timeParts = dateAndTime[1].Split(new char[] { ':' });
            int hour = Convert.ToInt32(timeParts[0]);
            int minute = Convert.ToInt32(timeParts[1]);
            int second = Convert.ToInt32(timeParts[2]);
            return new DateTime(year, month, day, hour, minute, second);
        }

        /// <summary>
        /// The year offset is not zero-padded, so 2005 becomes "ts-5". Years before 2000 come out
        /// negative, as in "ts--5", which DecodeText turns back into 1995.
        /// </summary>
        public static string EncodeText(DateTime dt) => 
            $"ts-{dt.Year - 2000}/{dt.Month:00}/{dt.Day:00},{dt.Hour:00}:{dt.Minute:00}:{dt.Second:00}";

        public override string ToString() => 
            $"Синхронизация даты и времени: {this.DateTime}";

        public DateTime DateTime
        {
            get
            {
                // A null or empty body reads as DateTime.MinValue instead of being parsed.
                if ((this.Body != null) && (this.Body.Length > 0))
                {
                    return DecodeText(Encoding.Default.GetString(this.Body));
                }
                return DateTime.MinValue;
            }
            set
            {
                this.Body = Encoding.Default.GetBytes(EncodeText(value));
            }
        }
    }
}
