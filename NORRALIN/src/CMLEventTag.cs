/*
 * Tag bytes for messages; CMLSettingArmAllowed puts SETTING as the first byte of its packet.
 */
namespace NORRALIN
{
    public enum CMLEventTag
    {
        NO_TAG = 0x00,

        ACCOUNT = 0x01,
        
        EVACK = 0x02,
    
        EVNACK = 0x03,
        
        PING = 0x04,
    
        COMMAND = 0x0F,
        SETTING = 0x10,
        PANEL_EVENT = 0x46,
        EVMAN = 0x51,

        /// <summary>
        /// These cml-prefixed names share their base members' values, so each pair compares equal.
        /// </summary>
        cmlACCOUNT = ACCOUNT,
        cmlEVACK = EVACK,
        cmlEVNACK = EVNACK,
        cmlPING = PING,
        cmlCOMMAND = COMMAND,
        cmlPANEL_EVENT = PANEL_EVENT
    }
}
