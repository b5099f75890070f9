/*
 * Command codes as named numeric values, each small enough for one byte.
 */
namespace NORRALIN
{
    public enum CMLCommand
    {
        TIME = 0x0F,
        PING = 0x14,
        SC_ARM_DISARM = 0x3C,
        cmlRESET = 0x0A
    }
}
