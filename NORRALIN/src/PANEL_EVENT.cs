/*
 * Holds one panel event and converts it to and from a framed byte packet. ToByteArray writes each
 * field as tag, length and trimmed value bytes, wraps them in an outer PANEL_EVENT tag and total
 * length, applies ByteStaffing and appends ByteStaffing.END. FromByteArray optionally undoes the
 * stuffing, reads the outer header, walks the inner tags into local values and builds the struct
 * through the checking constructor. The checks therefore run both when building and when receiving
 * an event.
 */
using System;

namespace NORRALIN
{
    using System.Collections.Generic;
    using GalteVio;

    /// <summary>
    /// Событие с прибора
    /// </summary>
    public struct PANEL_EVENT : ICMLPacket
    {
        /// <summary>
        /// Номер события
        /// </summary>
        private uint m_eventNum;
        /// <summary>
        /// Тип устройства, сгенерировавшего событие
        /// </summary>
        private uint m_TYPE;
        /// <summary>
        /// Код события
        /// </summary>
        private uint m_CODE;
        /// <summary>
        /// Раздел
        /// </summary>
        private uint m_PART;
        /// <summary>
        /// Объектовый номер 
        /// </summary>
        private uint m_OBJECTNUM;
        /// <summary>
        /// Зона/Пользователь
        /// </summary>
        private uint m_ZONEUSER;
        /// <summary>
        /// Время возникновения события
        /// </summary>
        private cml_time m_eventTime;

        /// <summary>
        /// Объектовый номер 
        /// </summary>
        public uint OBJECTNUM
        {
            get { return m_OBJECTNUM;  }
        }

        /// <summary>
        /// Зона (Пользователь)
        /// </summary>
        public uint ZONEUSER
        {
            get { return m_ZONEUSER; }
        }

        /// <summary>
        /// Раздел
        /// </summary>
        public uint PART
        {
            get { return m_PART; }
        }

        /// <summary>
        /// Код события
        /// </summary>
        public uint CODE
        {
            get { return m_CODE; }
        }

        /// <summary>
        /// Тип устройства, сгенерировавшего событие
        /// </summary>
        public uint TYPE
        {
            get { return m_TYPE; }
        }

        /// <summary>
        /// Номер события
        /// </summary>
        public uint EventNum
        {
            get { return m_eventNum;  }
        }

        /// <summary>
        /// Время возникновения события
        /// </summary>
        public cml_time EventTime
        {
            get { return m_eventTime; }
        }

        /// <summary>
        /// Инициализация экземпляра структуры с объектовым номером
        /// </summary>
        /// <param name="eventNum">Номер события</param>
        /// <param name="type">Тип устройства, сгенерировавшего событие</param>
        /// <param name="code">Код события</param>
        /// <param name="part">Раздел</param>
        /// <param name="zoneUser">Зона (Пользователь)</param>
        /// <param name="objectnum">Объектовый номер</param>
        /// <param name="eventTime">Время возникновения события</param>
        public PANEL_EVENT(uint eventNum, uint type, uint code, uint part, uint zoneUser, uint objectnum, cml_time eventTime)
        {
            // The event number and object number are not checked. The other fields must fit their
            // ranges or construction throws, which also happens on receive.
            m_eventNum = eventNum;
            m_eventTime = eventTime;

            // тип устройства
            if(type > 255) 
                throw new Exception("Тип устройства должен быть в диапазоне 0..255!");
            m_TYPE = type;

            //код события
            if (code > 65535) 
                throw new Exception("Код события должен быть в диапазоне 0..65535!");
            m_CODE = code;

            // раздел
            if (part > 255)
                throw new Exception("Раздел должен быть в диапазоне 0..255!");
            m_PART = part;

            // зона/Пользователь
            if (zoneUser > 4095)
                throw new Exception("Зона/Пользователь должен быть в диапазоне 0..4095!");
            m_ZONEUSER = zoneUser;

            // объектовый номер
            m_OBJECTNUM = objectnum;

        }

        /// <summary>
        /// Инициализация экземпляра структуры без объектового номера
        /// </summary>
        /// <param name="eventNum">Номер события</param>
        /// <param name="type">Тип устройства, сгенерировавшего событие</param>
        /// <param name="code">Код события</param>
        /// <param name="part">Раздел</param>
        /// <param name="zoneUser">Зона (Пользователь)</param>
        /// <param name="eventTime">Время возникновения события</param>
        public PANEL_EVENT(uint eventNum, uint type, uint code, uint part, uint zoneUser, cml_time eventTime)
        {
            // Object number 0 means "absent": ToByteArray then leaves out the object field and
            // ToString leaves out OBJECT.
            m_eventNum = eventNum;
            m_eventTime = eventTime;

            // тип устройства
            if (type > 255)
                throw new Exception("Тип устройства должен быть в диапазоне 0..255!");
            m_TYPE = type;

            //код события
            if (code > 65535)
                throw new Exception("Код события должен быть в диапазоне 0..65535!");
            m_CODE = code;

            // раздел
            if (part > 255)
                throw new Exception("Раздел должен быть в диапазоне 0..255!");
            m_PART = part;

            // зона/Пользователь
            if (zoneUser > 4095)
                throw new Exception("Зона/Пользователь должен быть в диапазоне 0..4095!");
            m_ZONEUSER = zoneUser;

            // объектовый номер отсутствует
            m_OBJECTNUM = 0;
        }

        #region Реализация ICMLPacket

        /// <summary>
        /// Формирование массива байт события PANEL_EVENT
        /// </summary>
        /// <returns>Массив байт PANEL_EVENT</returns>
        public byte[] ToByteArray()
        {
            // result collects the unstuffed tag-length-value bytes. data receives the stuffed
            // frame that is returned.
            List<byte> result = new List<byte>();
            List<byte> data = new List<byte>();

            // номер события
            byte[] b = CMLByteConverter.GetBytes(m_eventNum);
            // The number field is built backwards: value, then length inserted before it, then tag
            // before that. It ends up first, as tag, length and value, for example
            // [TAG_NUMBER,0x01,0x05] for event 5.
            result.AddRange(b);
            result.InsertRange(0, CMLLengthProcessor.ProcessLengthForSending(b.Length));
            result.Insert(0, (byte)CMLEventPacketTags.TAG_NUMBER);
            // тип события
            b = CMLByteConverter.GetBytes(m_TYPE);
            // The remaining fields are appended in a fixed order. FromByteArray does not depend on
            // this order because it dispatches on each tag.
            result.Add((byte)CMLEventPacketTags.TAG_TYPE);
            result.AddRange(CMLLengthProcessor.ProcessLengthForSending(b.Length));
            result.AddRange(b);
            // код события
            b = CMLByteConverter.GetBytes(m_CODE);
            result.Add((byte)CMLEventPacketTags.TAG_EVENT_CODE);
            result.AddRange(CMLLengthProcessor.ProcessLengthForSending(b.Length));
            result.AddRange(b);
            // раздел
            b = CMLByteConverter.GetBytes(m_PART);
            result.Add((byte)CMLEventPacketTags.TAG_PART);
            result.AddRange(CMLLengthProcessor.ProcessLengthForSending(b.Length));
            result.AddRange(b);
            // зона/Пользователь
            b = CMLByteConverter.GetBytes(m_ZONEUSER);
            result.Add((byte)CMLEventPacketTags.TAG_ZONE_USER);
            result.AddRange(CMLLengthProcessor.ProcessLengthForSending(b.Length));
            result.AddRange(b);
            // время события
            b = m_eventTime.ToByteArray();
            result.Add((byte)CMLEventPacketTags.TAG_EVENT_TIME);
            result.AddRange(CMLLengthProcessor.ProcessLengthForSending(b.Length));
            result.AddRange(b);
            // объектовый номер -> только если присвоен
            if (m_OBJECTNUM > 0)
            {
                b = CMLByteConverter.GetBytes(m_OBJECTNUM);
                result.Add((byte)CMLEventPacketTags.TAG_OBJECT);
                result.AddRange(CMLLengthProcessor.ProcessLengthForSending(b.Length));
                result.AddRange(b);
            }
            // пакет CMLEventPacket
            result.InsertRange(0, CMLLengthProcessor.ProcessLengthForSending(result.Count));
            result.Insert(0, (byte)CMLEventTag.PANEL_EVENT);
            // байтстаффинг B160 + CID (0xFD) в конце
            data.AddRange(ByteStaffing.ProcessForSending(result.ToArray()));
            data.Add(ByteStaffing.END);

            return data.ToArray();
        }


        /// <summary>
        /// Восстановление структуры PANEL_EVENT из массива байт
        /// </summary>
        /// <param name="input">Массив байт для формирования структуры PANEL_EVENT</param>
        /// <param name="bMakeByteStaffing">Нужно ли выполнить преобразование байтстаффинга или нет</param>
        /// <returns>Структура PANEL_EVENT</returns>
        public static PANEL_EVENT FromByteArray(byte[] input, bool bMakeByteStaffing)
        {
            // Pass false when the caller has already removed the stuffing, because running it
            // twice would change the data.
            if (bMakeByteStaffing)
            {
                input = ByteStaffing.ProcessAfterReceive(input);
            }

            int dataStart = -1;
            int dataLength = 0;
            // input[0] is taken as the event tag and is not checked here. The inner fields span
            // dataStart..dataStart+dataLength.
            CMLByteProcessor.GetDataStartAndLength(input, ref dataStart, ref dataLength);

            if (dataStart >= 0)
            {
                uint eventNum = 0;
                uint type = 0;
                uint code = 0;
                uint objectNum = 0;
                uint part = 0;
                uint zoneUser = 0;
                // If no time tag is present, the event gets the current local time.
                cml_time eventTime = cml_time.FromDateTime(DateTime.Now, false);
                int start = dataStart;
                int offset = 0;
                try
                {
                    // Each step reads one field and moves start by that field's full size, so the
                    // loop stops at the end of the declared body.
                    while (start < dataStart + dataLength)
                    {
                        switch (input[start])    
                        {
                            // номер события
                            case (byte)CMLEventPacketTags.TAG_NUMBER: 
                                // ExtractBytes pads the field to four bytes, so a one-byte value
                                // such as {0x05} reads as 5. Only the first four bytes are read.
                                eventNum = BitConverter.ToUInt32(CMLByteProcessor.ExtractBytes(input, start, out offset), 0);
                                break;
                            // время возникновения события
                            case (byte)CMLEventPacketTags.TAG_TIME:
                            // Both time tags are accepted and fill the same field. If both appear,
                            // the later one wins.
                            case (byte)CMLEventPacketTags.TAG_EVENT_TIME:
                                eventTime = cml_time.FromByteArray(CMLByteProcessor.ExtractBytes(input, start, out offset));
                                break;
                            // тип устройства
                            case (byte)CMLEventPacketTags.TAG_TYPE:
                                type = BitConverter.ToUInt32(CMLByteProcessor.ExtractBytes(input, start, out offset), 0);
                                break;
                            // код события
                            case (byte)CMLEventPacketTags.TAG_EVENT_CODE:
                                code = BitConverter.ToUInt32(CMLByteProcessor.ExtractBytes(input, start, out offset), 0);
                                break;
                            // раздел
                            case (byte)CMLEventPacketTags.TAG_PART:
                                part = BitConverter.ToUInt32(CMLByteProcessor.ExtractBytes(input, start, out offset), 0);
                                break;
                            // зона/пользователь
                            case (byte)CMLEventPacketTags.TAG_ZONE_USER:
                                zoneUser = BitConverter.ToUInt32(CMLByteProcessor.ExtractBytes(input, start, out offset), 0);
                                break;
                            // объектовый номер
                            case (byte)CMLEventPacketTags.TAG_OBJECT:
                                objectNum = BitConverter.ToUInt32(CMLByteProcessor.ExtractBytes(input, start, out offset), 0);
                                break;
                            default:
                                // An unknown tag stops the parse. The event number is passed only
                                // if its tag came earlier, otherwise it is 0.
                                throw new EVNACKException(eventNum, input[start]);
                        }
                        start += offset;
                    }
                    // Values read from the wire go through the checking constructor, so for
                    // example a TYPE of 300 throws here.
                    return new PANEL_EVENT(eventNum, type, code, part, zoneUser, objectNum, eventTime);
                }
                catch
                {
                    throw;
                }
                
            }
            else
            {
                throw new Exception("Не удалось восстановить сообщение EVNACK, т.к. не найден тэг номера события!");
            }

        }


 
        /// <summary>
        /// Преобразование данных структуры PANEL_EVENT в строку
        /// </summary>
        /// <returns>Строка с данными по структуре PANEL_EVENT</returns>
        public override string ToString()
        {
            // Numbers are formatted as hex with fixed widths, for example CODE 0x1A prints as
            // 001A. The placeholders print OBJECT ({6}) before TIME ({5}).
            if (m_OBJECTNUM > 0)
            {
                return
                    string.Format(
                        "PANEL_EVENT number = {0} TYPE = {1} CODE = {2} PART = {3} ZU = {4} OBJECT = {6} TIME = {5}",
                        m_eventNum, m_TYPE, m_CODE.ToString("X4"), m_PART.ToString("X2"),
                        m_ZONEUSER.ToString("X3"), m_eventTime.ToDateTime(), m_OBJECTNUM.ToString());
            }
            else
            {
                return
                    string.Format(
                        "PANEL_EVENT Event number = {0} TYPE = {1} CODE = {2} PART = {3} ZU = {4} TIME = {5}",
                        m_eventNum, m_TYPE, m_CODE.ToString("X4"), m_PART.ToString("X2"),
                        m_ZONEUSER.ToString("X3"), m_eventTime.ToDateTime());
            }
        }
        #endregion
    }
}
