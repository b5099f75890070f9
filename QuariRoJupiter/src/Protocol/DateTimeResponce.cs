namespace QuariRo.Jupiter.Protocol
{
    using System;
    using System.Text;

    public class DateTimeResponce : SubpackageBody
    {
        public static Subpackage CreateResponce(byte number, DateTime dateTime)
        {
            string s = EncodeText(dateTime);
            Subpackage package = new Subpackage();
            DateTimeResponce body = new DateTimeResponce();
            body.Number = number;
            body.DateTime = dateTime;
            body.Body = Encoding.Default.GetBytes(s);
            package.Body = body;
            package.Number = number;
            package.PackageType = SubPackageType.DateTimeResponce;
            package.Size = (byte) (body.Body.Length + 1);
            return package;
        }

        /// <summary>
        /// Parses text such as "ts-24/05/01,12:30:00". The year is always offset by 2000, so "24"
        /// gives 2024.
        /// </summary>
        public static DateTime DecodeText(string text)
        {
            string[] strArray = text.Split(new char[] { ',' });
            string[] strArray2 = strArray[0].Split(new char[] { '/' });
            int year = Convert.ToInt32(strArray2[0].Replace("ts-", "")) + 0x7d0;
            int month = Convert.ToInt32(strArray2[1]);
            int day = Convert.ToInt32(strArray2[2]);
            string[] strArray3 = strArray[1].Split(new char[] { ':' });
            int hour = Convert.ToInt32(strArray3[0]);
            int minute = Convert.ToInt32(strArray3[1]);
            int second = Convert.ToInt32(strArray3[2]);
            return new DateTime(year, month, day, hour, minute, second);
        }

        /// <summary>
        /// Writes the year minus 2000 without padding: 2024 becomes "24", 2005 becomes "5", and
        /// years before 2000 come out negative.
        /// </summary>
        public static string EncodeText(DateTime dt) => 
            $"ts-{dt.Year - 0x7d0}/{dt.Month:00}/{dt.Day:00},{dt.Hour:00}:{dt.Minute:00}:{dt.Second:00}";

        public override string ToString() => 
            $"Синхронизация даты и времени: {this.DateTime}";

        public DateTime DateTime
        {
            get
            {
                // A null or empty body yields DateTime.MinValue (tick 0) instead of throwing.
                if ((this.Body != null) && (this.Body.Length > 0))
                {
                    string text = Encoding.Default.GetString(this.Body);
                    return DecodeText(text);
                }
                return new DateTime(0L);
            }
            set
            {
                // The setter re-encodes the body, so Body and DateTime always change together.
                string s = EncodeText(value);
                this.Body = Encoding.Default.GetBytes(s);
            }
        }
    }
}
