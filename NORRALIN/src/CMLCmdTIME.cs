/*
 * Models the TIME command that reads or sets an object's clock, using cml_time values, and
 * converts it to and from a tagged byte body. The fields are tag 0 for the command type, tag 1 for
 * PARAM, tag 2 for VALUE and tag 3 for the result. A null time means no time, which suppresses
 * both PARAM and VALUE. FromByteArray and ToByteArray use the same result layout: tag 3 followed
 * directly by the result byte, with no length byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NORRALIN
{
    /// <summary>
    /// TIME - команда синхронизации времени объекта.
    /// </summary>
    public struct CMLCmdTIME : ICMLCommand
    {
        private CMLCommandType m_commandType;
        private CMLCommandResult m_commandResult;
        /// <summary>
        /// A reference that may be null. Null for a request means a Get without data; for a reply
        /// it means a result with no time.
        /// </summary>
        private cml_time m_time;

        public CMLCommand CommandTag
        {
            get { return CMLCommand.TIME; }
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
        #region ICMLCommand Members

        public bool HasParam
        {
            // True only for a Set that has a time, for example Set with the current time.
            get { return m_time != null && m_commandType == CMLCommandType.Set; }
        }

        public bool HasValue
        {
            // True for a Get or a reply that has a time. The same time is then sent as VALUE.
            get { return m_time != null && (m_commandType == CMLCommandType.Get || m_commandType == CMLCommandType.NoCommandType); }
        }

        public byte[] ParamToByteArray()
        {
            return m_time.ToByteArray();
        }

        public byte[] ValueToByteArray()
        {
            return m_time.ToByteArray();
        }
        #endregion
        #region public
        public object GetParam()
        {
            return m_time;
        }

        public object GetValue()
        {
            return m_time;
        }

        /// <summary>
        /// Builds a request with no result. A null param makes it serialize like the type-only
        /// constructor.
        /// </summary>
        public CMLCmdTIME(CMLCommandType commandType, cml_time param)
        {
            m_commandResult = CMLCommandResult.NoResult;
            m_commandType = commandType;
            m_time = param;
        }

        /// <summary>
        /// Builds a reply that carries only a result. NoResult is rejected because a reply needs a
        /// result.
        /// </summary>
        public CMLCmdTIME(CMLCommandResult result)
        {
            if (result == CMLCommandResult.NoResult)
            {
                throw
                    new ArgumentOutOfRangeException(
                        "Результат выполнения команды", @"В выбранном конструкторе результат выполнения команды не может принимать значения NoResult!");
            }
            m_commandResult = result;
            m_time = null;
            m_commandType = CMLCommandType.NoCommandType;
        }

        /// <summary>
        /// Builds a reply that carries both a result and a time. NoResult is rejected here as well.
        /// </summary>
        public CMLCmdTIME(CMLCommandResult result, cml_time value)
        {
            if (result == CMLCommandResult.NoResult)
            {
                throw
                    new ArgumentOutOfRangeException(
                        "Результат выполнения команды", @"В выбранном конструкторе результат выполнения команды не может принимать значения NoResult!");
            }
            m_commandResult = result;
            m_time = value;
            m_commandType = CMLCommandType.NoCommandType;
        }

        /// <summary>
        /// Builds a request with no time, such as a plain Get, which serializes to the type field
        /// alone.
        /// </summary>
        public CMLCmdTIME(CMLCommandType commandType)
        {
            m_commandResult = CMLCommandResult.NoResult;
            m_commandType = commandType;
            m_time = null;
        }

        public static CMLCmdTIME FromByteArray(byte[] input)
        {
            int index = 0;
            int offset = 0;
            var commandType = CMLCommandType.NoCommandType;
            var commandResult = CMLCommandResult.NoResult;
            // Defaults to the current local time in whole seconds. A request body with no PARAM or
            // VALUE field therefore still ends up holding a time, and HasParam or HasValue becomes
            // true for it.
            cml_time time = cml_time.FromDateTime(DateTime.Now, false);

            while (index < input.Length)
            {
                // Type field: the type is read two bytes after the tag and three bytes are
                // skipped, as in the PING command.
                if (input[index] == 0)
                {
                    commandType = (CMLCommandType)Enum.Parse(typeof(CMLCommandType), input[index + 2].ToString());
                    index += 3;
                } else if (input[index] == 1 || input[index] == 2) //PARAM или VALUE
                {
                    // ExtractBytes returns the field data and sets offset to the number of bytes
                    // the field took. The data is decoded as seconds, plus milliseconds when it is
                    // longer than four bytes.
                    time = cml_time.FromByteArray(CMLByteProcessor.ExtractBytes(input, index, out offset));
                    index += offset;
                }                            
                else if (input[index] == 3)
                {
                    // The result is tag 3 followed directly by one byte, so the value sits at
                    // index + 1 and the field is two bytes long.
                    commandResult = (CMLCommandResult)Enum.Parse(typeof(CMLCommandResult), input[index + 1].ToString());
                    index += 2;
                }
                else
                {
                    // Any other tag aborts parsing with that tag byte.
                    throw new EVNACKException(input[index]);
                }
            }

            // A reply keeps the VALUE time when one was parsed (offset is only set by that field).
            if (commandType == CMLCommandType.NoCommandType)
            {
                return offset > 0 ? new CMLCmdTIME(commandResult, time) : new CMLCmdTIME(commandResult);
            }
            // For a request the time is always passed on, even when it is the default current
            // time.
            return new CMLCmdTIME(commandType, time);
        }

        public byte[] ToByteArray()
        {
            List<byte> dataBufer = new List<byte>();
            if (m_commandType != CMLCommandType.NoCommandType)
            {
                //В TIME Command-ени тип следующий за тэгом шлется как INT16, т.е. u_short, - при посылке от в INT показывает ошибку.
                byte[] command = CMLByteConverter.GetBytes(Convert.ToInt16((byte)m_commandType)); 
                dataBufer.Add((byte)0); //set-get command
                dataBufer.AddRange(CMLLengthProcessor.ProcessLengthForSending(command.Length));
                dataBufer.AddRange(command);
            }

            //PARAM
            if (HasParam)
            {
                var param = ParamToByteArray();
                dataBufer.Add((byte)1); //param
                dataBufer.AddRange( CMLLengthProcessor.ProcessLengthForSending(param.Length));
                dataBufer.AddRange(param);
            }

            //VALUE
            if (HasValue)
            {
                var value = ValueToByteArray();
                dataBufer.Add((byte)2); //value
                dataBufer.AddRange(CMLLengthProcessor.ProcessLengthForSending(value.Length));
                dataBufer.AddRange(value);
            }

            //RESULT
            if (m_commandResult != CMLCommandResult.NoResult)
            {
                dataBufer.Add((byte)3); //result
                // No length byte is written for the result, matching the two-byte field that
                // FromByteArray reads.
                dataBufer.Add((byte)m_commandResult); 
            }

            // Prefixes the body length and then the TIME tag, giving tag, length, fields.
            dataBufer.InsertRange(0, CMLLengthProcessor.ProcessLengthForSending(dataBufer.Count));
            dataBufer.Insert(0, (byte)CommandTag);

            return dataBufer.ToArray();
        }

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
                // Shows only whole seconds, because ToDateTime ignores milliseconds.
                strBuffer.AppendFormat("Param = {0} ", m_time.ToDateTime());
            }
            if (HasValue)
            {
                strBuffer.AppendFormat("Value = {0} ", m_time.ToDateTime());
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
