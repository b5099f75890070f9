namespace NORRALIN
{
    /// <summary>
    /// Field tags inside PANEL_EVENT, COMMAND, EVACK and EVNACK. TAG_NUMBER is 1, as PING's layout
    /// fixes; none of the others equals a CMLCommand tag, so COMMAND can tell its fields from the
    /// command itself.
    /// </summary>
    public enum CMLEventPacketTags
    {
        TAG_NUMBER = 0x01,
        TAG_TIME = 0x02,
        TAG_TYPE = 0x03,
        TAG_EVENT_CODE = 0x04,
        TAG_PART = 0x05,
        TAG_ZONE_USER = 0x06,
        TAG_EVENT_TIME = 0x07,
        TAG_OBJECT = 0x08
    }
}
