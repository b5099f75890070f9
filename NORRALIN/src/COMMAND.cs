/*
 * Holds one COMMAND message (an event number, a generation time and a command object) and converts
 * it to and from its wire form. FromByteArray can remove byte stuffing first, then walks the
 * tagged fields of the message body and hands everything after the command's own header to the
 * TIME or PING parser. ToByteArray builds the body as tagged fields, wraps it in a length prefix
 * and the COMMAND tag, stuffs the bytes and appends END. Fields are set only by the constructor.
 */
using System;

namespace NORRALIN
{
    using System.Collections.Generic;
    using GalteVio;

    /// <summary>
    /// Команда
    /// </summary>
    public struct COMMAND : ICMLPacket
    {
        /// <summary>
        /// Номер команды
        /// </summary>
        private uint m_eventNum;
        /// <summary>
        /// Время генерации команды
        /// </summary>
        private cml_time m_eventTime;
        /// <summary>
        /// Команда с всеми ее атрибутами
        /// </summary>
        private ICMLCommand m_command;

        /// <summary>
        /// Команда с всеми ее атрибутами
        /// </summary>
        public ICMLCommand Command
        {
            get { return m_command;  }
        }

        /// <summary>
        /// Номер команды
        /// </summary>
        public uint EventNum
        {
            get { return m_eventNum;  }
        }

        /// <summary>
        /// Время генерации команды
        /// </summary>
        public cml_time EventTime
        {
            get { return m_eventTime; }
        }

        /// <summary>
        /// Инициализация экземпляра структуры
        /// </summary>
        /// <param name="eventNum">Номер команды</param>
        /// <param name="eventTime">Время генерации команды</param>
        /// <param name="command">Команда со всеми атрибутами</param>
        public COMMAND(uint eventNum, cml_time eventTime, ICMLCommand command)
        {
            m_eventNum = eventNum;
            m_eventTime = eventTime;
            // The command is stored as given, and ToByteArray and ToString read its members, so
            // both need a non-null command.
            m_command = command;
        }

        /// <summary>
        /// Восстановление структуры COMMAND из массива байт
        /// </summary>
        /// <param name="input">Массив байт для формирования структуры COMMAND</param>
        /// <param name="bMakeByteStaffing">Нужно ли выполнить преобразование байтстаффинга или нет</param>
        /// <returns>Структура COMMAND</returns>
        public static COMMAND FromByteArray(byte[] input, bool bMakeByteStaffing)
        {
            if (bMakeByteStaffing)
            {
                // The tag and length checks below read raw values, so pass false only when the
                // stuffing is already removed.
                input = ByteStaffing.ProcessAfterReceive(input);
            }

            int dataStart = -1;
            int offset = 0;
            int dataLength = 0;
            CMLByteProcessor.GetDataStartAndLength(input, ref dataStart, ref dataLength);
            // dataStart stays -1 when no data region is found, which ends in the exception at the
            // bottom.
            if (dataStart >= 0)
            {
                uint eventNum = 0;
                // The current time is used when the message carries no TAG_TIME field.
                cml_time eventTime = cml_time.FromDateTime(DateTime.Now, false);
                ICMLCommand command = null;
                int start = dataStart;
                int len = 0;

                while (start < dataStart + dataLength)
                {
                    // Only the first nonzero event number is kept. Once it is set, another
                    // TAG_NUMBER byte falls through to the command branch, fails the switch and
                    // raises EVNACKException.
                    if (input[start] == (byte) CMLEventPacketTags.TAG_NUMBER && eventNum == 0)
                    { // номер команды     
                        eventNum = BitConverter.ToUInt32(CMLByteProcessor.ExtractBytes(input, start, out len), 0);
                    }
                    else if (input[start] == (byte) CMLEventPacketTags.TAG_TIME)
                    { // время команды
                        eventTime = cml_time.FromByteArray(CMLByteProcessor.ExtractBytes(input, start, out len));
                    }

                    else if (input[start] > 0 && eventNum >= 0)
                    { // сама команда
                        // The tag byte is parsed from its decimal string. A value that is not a
                        // defined command still parses and is then rejected by the switch default.
                        CMLCommand cmdTag = (CMLCommand)System.Enum.Parse(typeof(CMLCommand), input[start].ToString());
                        List<byte> data = new List<byte>();
                        // The header is the tag plus a one-byte length, or a two-byte length when
                        // the byte after the tag is above 127. For example, tag 0x0F followed by
                        // length byte 0x05 puts offset at start + 2.
                        offset = start + (input[start + 1] > 127 ? 3 : 2);
                        // Everything from here to the end of the data region goes to the command
                        // parser, so the command must be the last field.
                        for (int i = offset; i < dataStart + dataLength; i++)
                        {
                            data.Add(input[i]);
                        }
                        switch (cmdTag)
                        {
                            // команда TIME
                            case CMLCommand.TIME:
                                command = CMLCmdTIME.FromByteArray(data.ToArray());
                                break;
                            // команда PING
                            case CMLCommand.PING:
                                command = CMLCmdPING.FromByteArray(data.ToArray());
                                break;
                            default:
                                throw new EVNACKException(eventNum, input[start]);
                        }
                        data.Clear();
                        data = null;
                        // Jumping to the end stops the loop after the command, whatever len still
                        // holds.
                        start = dataStart + dataLength;
                    }
                    else
                    {
                        throw new EVNACKException(eventNum, input[start]);
                    }
                    start += len;
                }
                // A missing or zero event number makes the message unusable.
                if (eventNum > 0)
                {
                    try
                    {
                        return new COMMAND(eventNum, eventTime, command);
                    }
                    catch
                    {
                        throw;
                    }
                }
                else
                {
                    throw new Exception("Не удалось восстановить команду COMMAND, т.к. не обнаружен номер события!");
                }
            }
            else
            {
                throw new Exception("Не удалось восстановить команду COMMAND из массива байт!");
            }
        }

        /// <summary>
        /// Формирование массива байт команды COMMAND
        /// </summary>
        /// <returns>Массив байт COMMAND</returns>
        public byte[] ToByteArray()
        {
            List<byte> packet = new List<byte>();
            List<byte> payload = new List<byte>();
            byte[] data = CMLByteConverter.GetBytes(m_eventNum);
            // номер события
            packet.Add((byte) CMLEventPacketTags.TAG_NUMBER);
            // Each field is written as tag, length prefix, value, which is the layout
            // FromByteArray walks.
            packet.AddRange(CMLLengthProcessor.ProcessLengthForSending(data.Length));
            packet.AddRange(data);
            // метка времени команды
            data = m_eventTime.ToByteArray();
            packet.Add((byte)CMLEventPacketTags.TAG_TIME);
            packet.AddRange(CMLLengthProcessor.ProcessLengthForSending(data.Length));
            packet.AddRange(data);

            // собственно сама команда
            data = CMLByteConverter.GetBytes((short)(byte)m_command.CommandTag);
            // The command tag bytes go in without a field tag, and FromByteArray recognises the
            // command by this tag value.
            packet.AddRange(data);
            // Payload fields are written only when present: NoCommandType, HasParam, HasValue and
            // NoResult decide which ones appear.
            if (m_command.CommandType != CMLCommandType.NoCommandType)
            {
                data = CMLByteConverter.GetBytes((short) (byte) m_command.CommandType);
                payload.Add((byte) CMLCommandPayloadTag.PAYLOAD_DEVTYPE);
                payload.AddRange(CMLLengthProcessor.ProcessLengthForSending(data.Length));
                payload.AddRange(data);
            }
            if (m_command.HasParam)
            {
                data = m_command.ParamToByteArray();
                payload.Add((byte)CMLCommandPayloadTag.PAYLOAD_CMD_PARAM);
                payload.AddRange(CMLLengthProcessor.ProcessLengthForSending(data.Length));
                payload.AddRange(data);
            }
            if (m_command.HasValue)
            {
                data = m_command.ValueToByteArray();
                payload.Add((byte)CMLCommandPayloadTag.PAYLOAD_CMD_VALUE);
                payload.AddRange(CMLLengthProcessor.ProcessLengthForSending(data.Length));
                payload.AddRange(data);
            }
            if (m_command.CommandResult != CMLCommandResult.NoResult)
            {
                payload.Add((byte)CMLCommandPayloadTag.PAYLOAD_RESULT);
                // The result always has a one-byte length and holds the enum value, 0 for OK and 1
                // for ERROR.
                payload.Add(1);
                payload.Add((byte)m_command.CommandResult);
            }
            // The payload length completes the command's header, which FromByteArray skips before
            // passing the rest on.
            packet.AddRange(CMLLengthProcessor.ProcessLengthForSending(payload.Count));
            packet.AddRange(payload.ToArray());
            payload.Clear();
            payload = null;
            // The outer length counts every field built so far, and then the COMMAND tag is put in
            // front of it.
            packet.InsertRange(0, CMLLengthProcessor.ProcessLengthForSending(packet.Count));
            packet.Insert(0, (byte)CMLEventTag.COMMAND);
            List<byte> result = new List<byte>();
            result.AddRange(ByteStaffing.ProcessForSending(packet.ToArray()));
            // END is added after stuffing, so it is the only raw END byte in the message.
            result.Add(ByteStaffing.END);
            return result.ToArray();
        }

        /// <summary>
        /// Преобразование данных структуры COMMAND в строку
        /// </summary>
        /// <returns>Строка с данными по структуре COMMAND</returns>
        public override string ToString()
        {
            return
                string.Format("COMMAND number = {0} time = {1} Command: {2}", m_eventNum, m_eventTime.ToDateTime(), m_command.ToString());
        }

    }
}
