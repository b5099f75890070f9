/*
 * Result codes; NoResult is -1, outside the byte range, and ReqFail shares ERROR's value.
 */
namespace NORRALIN
{
    public enum CMLCommandResult
    {
        NoResult = -1,
        OK = 0x00,
        ERROR = 0x01,
        ReqFail = ERROR
    }
}
