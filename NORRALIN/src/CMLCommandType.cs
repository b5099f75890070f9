/*
 * Command type codes; CMD_ANY shares Set's value 0xFF, so the two names compare equal.
 */
namespace NORRALIN
{
    public enum CMLCommandType
    {
        NoCommandType = 0xCC,
        Get = 0x00,
        Set = 0xFF,
        CMD_ANY = Set
    }
}
