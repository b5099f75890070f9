namespace NORRALIN
{
    public interface ICMLCommand
    {
        NORRALINCommand CommandTag { get; }

        NORRALINCommandType CommandType { get; }
        NORRALINCommandResult CommandResult { get; }

        /// <summary>
        /// HasParam and HasValue tell callers whether ParamToByteArray and ValueToByteArray have
        /// content to encode.
        /// </summary>
        bool HasParam { get; }
        bool HasValue { get; }
        byte[] ParamToByteArray();
        byte[] ValueToByteArray();
        byte[] ToByteArray();
        object GetParam();
        object GetValue();


    }
}
