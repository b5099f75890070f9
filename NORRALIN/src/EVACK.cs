/*
 * Reads and writes an acknowledgement packet holding a message number, an optional tag for what is
 * acknowledged and, for a command, the command object. FromByteArray optionally undoes byte
 * stuffing, finds the data block through CMLByteProcessor, reads the number block, then reads an
 * optional trailing tag, and only a TIME command is rebuilt into an object. ToByteArray writes the
 * same layout the other way round: the number block, an optional tag block, an outer length and
 * the EVACK tag, all byte-stuffed and closed with the END byte. The three constructors set the
 * number alone, the number with a tag, or all three fields.
 */
using System;

namespace NORRALIN
{
    using System.Collections.Generic;
    using GalteVio;

    /// <summary>
    /// Подтверждение приема команды, события
    /// </summary>
    public struct EVACK : ICMLPacket
    {
        /// <summary>
        /// Номер подтверждаемой команды
        /// </summary>
        private uint m_eventNum;
        /// <summary>
        /// Команда, на прием которой происходит подтверждение
        /// </summary>
        private ICMLCommand m_command;
        /// <summary>
        /// Тэг переданной команды
        /// </summary>
        private CMLEventTag m_eventTag;


        /// <summary>
        /// Номер подтверждаемой команды
        /// </summary>
        public uint EventNum
        {
            get { return m_eventNum; }
        }

        /// <summary>
        /// Тэг переданной команды
        /// </summary>
        public CMLEventTag EventTag
        {
            get { return m_eventTag; }
        }

        /// <summary>
        /// Команда, на прием которой происходит подтверждение
        /// </summary>
        public ICMLCommand Command
        {
            get { return m_command; }
        }

        /// <summary>
        /// Инициализация экземпляра структуры EVACK
        /// </summary>
        /// <param name="eventNum">Номер комнды</param>
        /// <param name="eventTag">Тэг команды</param>
        /// <param name="command">Объект команды</param>
        public EVACK(uint eventNum, CMLEventTag eventTag, ICMLCommand command)
        {
            m_eventNum = eventNum;
            m_eventTag = eventTag;
            m_command = command;
        }

        /// <summary>
        /// Инициализация экземпляра структуры EVACK без самой команды
        /// </summary>
        /// <param name="eventNum">Номер комнды</param>
        /// <param name="eventTag">Тэг команды</param>
        public EVACK(uint eventNum, CMLEventTag eventTag)
        {
            m_eventNum = eventNum;
            m_eventTag = eventTag;
            // Without a command object, COMMAND is still accepted as the tag here, but ToByteArray
            // would then fail on the null command.
            m_command = null;
        }

        /// <summary>
        /// Инициализация экземпляра структуры EVACK минимумом параметров
        /// </summary>
        /// <param name="eventNum">Номер комнды</param>
        public EVACK(uint eventNum)
        {
            m_eventNum = eventNum;
            // With only a number, the tag is NO_TAG, so ToByteArray writes no tag block.
            m_eventTag = CMLEventTag.NO_TAG;
            m_command = null;
        }

        /// <summary>
        /// Восстановление структуры EVACK из массива байт
        /// </summary>
        /// <param name="input">Массив байт для формирования структуры EVACK</param>
        /// <param name="bMakeByteStaffing">Нужно ли выполнить преобразование байтстаффинга или нет</param>
        /// <returns>Структура EVACK</returns>
        public static EVACK FromByteArray(byte[] input, bool bMakeByteStaffing)
        {
            if (bMakeByteStaffing)
            {
                // Stuffing is undone before any offset is computed, because escaped bytes would
                // shift every index read below.
                input = ByteStaffing.ProcessAfterReceive(input);
            }
            try
            {
                int dataStart = -1;
                int dataLength = 0;
                // dataStart stays -1 when no data block is found, which leads to the exception
                // below.
                CMLByteProcessor.GetDataStartAndLength(input, ref dataStart, ref dataLength);

                if(dataStart >= 0)
                {
                    var offset = 0;
                    var start = dataStart;
                    uint eventNum = 0;
                    ICMLCommand command = null;
                    // длина блока номера команды
                    dataLength = input[start + 1] <= 127
                                     ? input[start + 1]
                                     : CMLLengthProcessor.ProcessLengthAfterReceive(new byte[2] { input[start + 1], input[start + 2] });
                    // The bound uses the length byte of the number block, and start moves by the
                    // offset ExtractBytes reports. Any block met here must carry TAG_NUMBER.
                    while (start < dataStart + dataLength)
                    {
                        if (input[start] == (byte)CMLEventPacketTags.TAG_NUMBER)
                        { // номер команды     
                            eventNum =
                                BitConverter.ToUInt32(
                                    CMLByteProcessor.ExtractBytes(input, start, out offset),
                                    0);
                        }
                        else
                        { // не найден номер команды
                            // The unexpected tag byte is passed to the exception.
                            throw new EVNACKException(input[start]);
                        }
                        start += offset;
                    }
                    CMLEventTag eventTag = CMLEventTag.NO_TAG;
                    // A tag is read only when at least one more byte follows it, so a single last
                    // byte is never taken as a tag.
                    if (start < input.Length - 1)
                    {
                        eventTag = (CMLEventTag)input[start];
                        switch (eventTag)
                        { // тэг переданной команды
                            case CMLEventTag.ACCOUNT: // квитанция на посылку события с Панели
                                break;
                            case CMLEventTag.COMMAND: // квитанция на посылку команды
                                // A length byte of 127 or less is the length itself. A larger one
                                // starts a two-byte length that CMLLengthProcessor decodes.
                                dataLength = input[start + 1] <= 127
                                                 ? input[start + 1]
                                                 : CMLLengthProcessor.ProcessLengthAfterReceive(new byte[2] { input[start + 1], input[start + 2] });
                                // The header is skipped to reach the value. For example, a length
                                // byte 0x05 puts the data at start + 2, while a length byte 0x81
                                // (over 127) puts it at start + 3.
                                dataStart = start + (input[start + 1] > 127 ? 3 : 2);
                                start = dataStart;
                                // The first byte of the command block is the command code. Codes
                                // other than TIME leave command null, so the result carries the
                                // COMMAND tag without a command object.
                                CMLCommand tagCmd = (CMLCommand)input[start];
                                if(tagCmd == CMLCommand.TIME)
                                { // команда TIME
                                    List<byte> Cmd = new List<byte>();
                                    dataLength = input[start + 1] <= 127
                                                     ? input[start + 1]
                                                     : CMLLengthProcessor.ProcessLengthAfterReceive(new byte[2] { input[start + 1], input[start + 2] });
                                    dataStart = start + (input[start + 1] > 127 ? 3 : 2);
                                    start = dataStart;
                                    // Exactly dataLength value bytes of the TIME block are copied
                                    // for CMLCmdTIME to parse.
                                    for (int i = start;  i < start + dataLength; i++)
                                    {
                                        Cmd.Add(input[i]);
                                    }
                                    command = CMLCmdTIME.FromByteArray(Cmd.ToArray());
                                    Cmd.Clear();
                                    Cmd = null;


                                }
                                break;
                            case CMLEventTag.PANEL_EVENT: // квитанция на посылку события с Панели
                                break;
                            case CMLEventTag.PING: // квитанция на команду PING
                                break;
                        }
                    }
                    // The constructor follows the tag: NO_TAG gives a number-only packet, COMMAND
                    // includes the possibly null command, and every other tag keeps the tag
                    // without a command.
                    switch (eventTag)
                    {
                        case CMLEventTag.NO_TAG:
                            return new EVACK(eventNum);
                        case CMLEventTag.COMMAND:
                            return new EVACK(eventNum, eventTag, command);
                        default:
                            return new EVACK(eventNum, eventTag);
                    }

                }
                else
                {
                    // Reached when GetDataStartAndLength found no data block.
                    throw new Exception("Не удалось восстановить команду EVACK из массива байт!");
                }
            }
            catch
            {	    
                throw;
            }            
        }

        /// <summary>
        /// Формирование массива байт команды EVACK
        /// </summary>
        /// <returns>Массив байт EVACK</returns>
        public byte[] ToByteArray()
        {
            List<byte> data = new List<byte>();


            // номер сообщения
            data.AddRange(CMLByteConverter.GetBytes(m_eventNum));
            // The encoded length of the number bytes is placed in front of them, and then the
            // TAG_NUMBER tag in front of that, so the block reads as tag, length, value.
            foreach (byte b in CMLLengthProcessor.ProcessLengthForSending(data.Count))
            {
                data.Insert(0, b);
            }
            data.Insert(0, (byte) CMLEventPacketTags.TAG_NUMBER);
            // PING adds its tag with a zero length. COMMAND adds its tag, a length and the
            // serialized command. Other tags add nothing after the number block.
            switch (m_eventTag)
            {
                case CMLEventTag.PING:
                    data.Add((byte)CMLEventTag.PING);
                    data.Add((byte)0);
                    break;
                case CMLEventTag.COMMAND:
                    // For the COMMAND tag m_command must be set, or this call throws.
                    byte[] cmd = m_command.ToByteArray();
                    data.Add((byte)CMLEventTag.COMMAND);
                    data.AddRange(CMLLengthProcessor.ProcessLengthForSending(cmd.Length));
                    data.AddRange(cmd);
                    break;
            }
            // The outer length is taken after every block is in place, so it covers the number and
            // tag blocks but not the EVACK tag inserted in front of it.
            data.InsertRange(0, CMLLengthProcessor.ProcessLengthForSending(data.Count));
            data.Insert(0, (byte)CMLEventTag.EVACK);

            List<byte> result = new List<byte>();
            // Stuffing covers the whole frame, and END is appended afterwards so it is not escaped
            // and marks the frame end.
            result.AddRange(ByteStaffing.ProcessForSending(data.ToArray()));
            result.Add(ByteStaffing.END);
            return result.ToArray();
        }

        /// <summary>
        /// Преобразование данных структуры EVACK в строку
        /// </summary>
        /// <returns>Строка с данными по структуре EVACK</returns>
        public override string ToString()
        {
            // The command text is added only when a command object is present.
            if (m_command != null)
            {
                return string.Format("EVACK number = {0}, tag = {1} [{2}], command = {3}", m_eventNum, m_eventTag,
                                     (int) m_eventTag, m_command.ToString());
            }

            return string.Format("EVACK number = {0}, tag = {1} [{2}]", m_eventNum, m_eventTag,
                                 (int) m_eventTag);
        }
    }
}
