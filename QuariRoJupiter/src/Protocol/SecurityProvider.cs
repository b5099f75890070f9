/*
 * Declares a class that has no fields, methods or state of its own.
 */
namespace QuariRo.Jupiter.Protocol
{
    public class SecurityProvider
    {

    }

}
