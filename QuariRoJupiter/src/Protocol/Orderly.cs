/*
 * A subpackage body with no fields of its own, whose text form is always the word "ping".
 */
namespace QuariRo.Jupiter.Protocol
{
    public class Orderly : SubpackageBody
    {
        public override string ToString()
        {
            return "ping";
        }
    }
}
