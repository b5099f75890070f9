namespace QuariRo.Jupiter.Protocol
{
    public class DateTimeRequest : SubpackageBody
    {
        /// <summary>
        /// A date-time request has no payload, so Size is fixed at 1.
        /// </summary>
        public static Subpackage CreateDateTimeRequest(byte number)
        {
            Subpackage package1 = new Subpackage();
            DateTimeRequest body = new DateTimeRequest();
            package1.Number = number;
            package1.PackageType = SubPackageType.DateTimeRequest;
            package1.Size = 1;
            package1.Body = body;
            return package1;
        }

        public override string ToString() => 
            "Запрос даты и времени";
    }
}
