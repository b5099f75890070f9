namespace NORRALIN
{
    public enum NORRALINCommandType
    {
        /// <summary>
        /// NoCommandType 0xCC lies outside the Get and Set wire values.
        /// </summary>
        NoCommandType = 0xCC,
        Get = 0x00,
        Set = 0xFF
    }
}
