/*
 * Operation codes; CMLSettingArmAllowed puts SET before the setting data and SAVE after it.
 */
namespace NORRALIN
{
    public enum NORRALINSettingOperationType
    {
        SET = 0x08,
        GET = 0x09,
        SAVE = 0x0A
    }
}
