/*
 * Contract for a command that reports its tag, type and result, and an optional parameter and
 * value, each of which can be read as an object or as bytes.
 */
namespace NORRALIN
{
    public interface ICMLCommand
    {
        CMLCommand CommandTag { get; }

        CMLCommandType CommandType { get; }
        CMLCommandResult CommandResult { get; }

        bool HasParam { get; }
        bool HasValue { get; }
        byte[] ParamToByteArray();
        byte[] ValueToByteArray();
        byte[] ToByteArray();
        object GetParam();
        object GetValue();


    }
}
