/*
 * Models the PING command that reads or sets a ping interval, and converts it to and from a tagged
 * byte body. The body is a run of fields, each a tag byte followed by its data: 0 is the command
 * type, 1 is PARAM, 2 is VALUE and 3 is the result. Whether PARAM or VALUE is written depends on
 * the command type and on a non-zero interval, through HasParam and HasValue. FromByteArray
 * rebuilds the struct from such a body, and ToByteArray writes one, prefixed with the PING tag and
 * the total length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NORRALIN
{
    /// <summary>
    /// PING - команда установки/получения интервала пинга
    /// </summary>
    public struct CMLCmdPING : ICMLCommand
    {
        private CMLCommandType m_commandType;
        private CMLCommandResult m_commandResult;
        /// <summary>
        /// Holds the interval for every form of the command. Zero stands for no interval, so
        /// neither PARAM nor VALUE is emitted for it.
        /// </summary>
        private uint m_pingInterval;

        public CMLCommand CommandTag
        {
            get { return CMLCommand.PING; }
        }

        /// <summary>
        /// Тип команды: Запрос (Get) или установка (Set), NoCommandType - ответ команды.
        /// </summary>
        public CMLCommandType CommandType
        {
            get { return m_commandType; }
        }

        /// <summary>
        /// Результат выполнения команды. Если CommandResult != NoResult значит содержит ответ КК (управляющему центру).
        /// </summary>
        public CMLCommandResult CommandResult
        {
            get { return m_commandResult; }
        }
        #region implementation ICMLCommand
        public bool HasParam
        {
            // True only for a Set with a non-zero interval, for example Set 30. A Set with 0 sends
            // no PARAM field at all.
            get { return m_pingInterval > 0 && m_commandType == CMLCommandType.Set; }
        }

        public bool HasValue
        {
            // True for a Get or a reply with a non-zero interval. The same field then travels as
            // VALUE instead of PARAM.
            get { return m_pingInterval > 0 && (m_commandType == CMLCommandType.Get || m_commandType == CMLCommandType.NoCommandType); }
        }

        public byte[] ParamToByteArray()
        {
            return CMLByteConverter.GetBytes(m_pingInterval);
        }

        public byte[] ValueToByteArray()
        {
            return CMLByteConverter.GetBytes(m_pingInterval);
        }
        #endregion
        #region public
        public object GetParam()
        {
            return m_pingInterval;
        }

        public object GetValue()
        {
            return m_pingInterval;
        }

        /// <summary>
        /// Builds a request (Get or Set) that carries no result, so ToByteArray writes no RESULT
        /// field for it.
        /// </summary>
        public CMLCmdPING(CMLCommandType commandType, uint param)
        {
            m_commandResult = CMLCommandResult.NoResult;
            m_commandType = commandType;
            m_pingInterval = param;
        }

        /// <summary>
        /// Builds a reply: the command type is forced to NoCommandType, so only VALUE and RESULT
        /// can be serialized.
        /// </summary>
        public CMLCmdPING(CMLCommandResult result, uint value)
        {
            // A reply must carry a real result; passing NoResult throws before any field is set.
            if (result == CMLCommandResult.NoResult)
            {
                throw
                    new ArgumentOutOfRangeException(
                        "Результат выполнения команды", @"В выбранном конструкторе результат выполнения команды не может принимать значения NoResult!");
            }
            m_commandResult = result;
            m_pingInterval = value;
            m_commandType = CMLCommandType.NoCommandType;
        }

        /// <summary>
        /// Builds a request with a zero interval, such as a plain Get, which serializes to the type
        /// field alone.
        /// </summary>
        public CMLCmdPING(CMLCommandType commandType)
        {
            m_commandResult = CMLCommandResult.NoResult;
            m_commandType = commandType;
            m_pingInterval = 0;
        }

        /// <summary>
        /// Создает из потока байт экземпляр структуры PING.
        /// Предположения:
        /// - в массиве байт команды только 1 тэг.
        /// - входной массив корректен в смысле целостности операторов и тэгов, в нем не больше 1 экземпляра структуры PING.
        /// - длина массива корректна, последний бит конца пакета присутствует!
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static CMLCmdPING FromByteArray(byte[] input)
        {
            int index = 0;
            int offset = 0;
            var commandType = CMLCommandType.NoCommandType;
            var commandResult = CMLCommandResult.NoResult;
            UInt32 pingInterval = 0;

            // Walks the fields in order. Each branch must advance index past its whole field, or
            // the loop would read data bytes as tags.
            while (index < input.Length)
            {
                if (input[index] == 0)
                {
                    // Takes the byte two positions after tag 0 as the type and skips three bytes.
                    // Enum.Parse on a numeric string also accepts values the enum does not name.
                    commandType = (CMLCommandType)Enum.Parse(typeof(CMLCommandType), input[index + 2].ToString());
                    index += 3;
                }
                else if (input[index] == 1 || input[index] == 2) //PARAM или VALUE
                {
                    // ExtractBytes returns the field data and, through offset, how many bytes the
                    // field took. PARAM and VALUE both fill the same interval, so if both appear,
                    // the later one wins.
                    pingInterval = BitConverter.ToUInt32(CMLByteProcessor.ExtractBytes(input, index, out offset), 0);
                    index += offset;
                }
                else if (input[index] == 3)
                {
                    // The result field is tag, length, value, so the value sits at index + 2 and
                    // the field is three bytes long.
                    commandResult = (CMLCommandResult)Enum.Parse(typeof(CMLCommandResult), input[index + 2].ToString());
                    index += 3;
                }
                else
                {
                    // Any other tag aborts parsing with the offending tag byte.
                    throw new EVNACKException(input[index]);
                }
            }

            // With no type field, the body is taken as a reply. If it also had no result field,
            // that constructor throws because the result is NoResult.
            if (commandType == CMLCommandType.NoCommandType)
            {
                return new CMLCmdPING(commandResult, pingInterval);
            }
            return new CMLCmdPING(commandType, pingInterval);
        }

        public byte[] ToByteArray()
        {
            List<byte> dataBufer = new List<byte>();
            if (m_commandType != CMLCommandType.NoCommandType)
            {
                // The type is sent in its Int16 form, not as a single byte.
                byte[] command = CMLByteConverter.GetBytes(Convert.ToInt16((byte)m_commandType));
                dataBufer.Add((byte)0); //set-get command
                dataBufer.AddRange(CMLLengthProcessor.ProcessLengthForSending(command.Length));
                dataBufer.AddRange(command);
            }

            //PARAM
            if (HasParam)
            {
                byte[] param = ParamToByteArray();
                dataBufer.Add((byte)1); //param
                dataBufer.AddRange(CMLLengthProcessor.ProcessLengthForSending(param.Length));
                dataBufer.AddRange(param);
            }

            //VALUE
            if (HasValue)
            {
                byte[] value = ValueToByteArray();
                dataBufer.Add((byte)2); //value
                dataBufer.AddRange(CMLLengthProcessor.ProcessLengthForSending(value.Length));
                dataBufer.AddRange(value);
            }

            //RESULT
            if (m_commandResult != CMLCommandResult.NoResult)
            {
                // The result is written as tag 3, length 1, then the result value as one byte,
                // which is the layout FromByteArray reads.
                dataBufer.Add((byte)3); //result
                dataBufer.Add((byte)1);
                dataBufer.Add((byte)m_commandResult);
            }

            // The length of the whole body is inserted first and the command tag in front of it,
            // giving tag, length, fields.
            dataBufer.InsertRange(0, CMLLengthProcessor.ProcessLengthForSending(dataBufer.Count));
            dataBufer.Insert(0, (byte)CommandTag);

            return dataBufer.ToArray();
        }


        /// <summary>
        /// Prints the same optional parts that ToByteArray would emit, each with its enum name and
        /// number.
        /// </summary>
        public override string ToString()
        {
            StringBuilder strBuffer = new StringBuilder();

            strBuffer.AppendFormat("{0} [{1}] ", CommandTag, (int)CommandTag);
            if (m_commandType != CMLCommandType.NoCommandType)
            {
                strBuffer.AppendFormat("Command type = {0} [{1}] ", m_commandType, (int)m_commandType);
            }
            if (HasParam)
            {
                strBuffer.AppendFormat("Param = {0} ", m_pingInterval);
            }
            if (HasValue)
            {
                strBuffer.AppendFormat("Value = {0} ", m_pingInterval);
            }
            if (m_commandResult != CMLCommandResult.NoResult)
            {
                strBuffer.AppendFormat("Command result = {0} [{1}] ", m_commandResult, (int)m_commandResult);
            }

            return strBuffer.ToString();
        }
        #endregion
    }
}
