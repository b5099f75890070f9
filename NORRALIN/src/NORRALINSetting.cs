/*
 * Setting identifiers; CMLSettingArmAllowed places ARM_ALLOWED inside the SECURITY group.
 */
namespace NORRALIN
{
    public enum NORRALINSetting
    {
        SECURITY = 0x28,
        ARM_ALLOWED = 0x00
    }
}
