namespace NORRALIN
{
    /// <summary>
    /// Field tags inside a command's payload, as CMLCmdTIME and CMLCmdPING read and write them.
    /// </summary>
    public enum CMLCommandPayloadTag
    {
        PAYLOAD_DEVTYPE = 0x00,
        PAYLOAD_CMD_PARAM = 0x01,
        PAYLOAD_CMD_VALUE = 0x02,
        PAYLOAD_RESULT = 0x03
    }
}
