/*
 * Builds an empty date-and-time request subpackage whose Size of 1 follows the
 * body-length-plus-one rule with no body bytes.
 */
namespace QuariRo.Jupiter.Protocol
{
    public class DateTimeRequest : SubpackageBody
    {
        public static Subpackage CreateDateTimeRequest(byte number)
        {
            Subpackage package = new Subpackage();
            package.Number = number;
            package.PackageType = SubPackageType.DateTimeRequest;
            package.Size = 1;
            package.Body = new DateTimeRequest();
            return package;
        }

        public override string ToString() => 
            "Запрос даты и времени";
    }
}
