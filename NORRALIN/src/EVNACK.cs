using System;

namespace NORRALIN
{
    using System.Collections.Generic;
    using GalteVio;

    /// <summary>
    /// Подтверждение приема команды, события
    /// </summary>
    public struct EVNACK : ICMLPacket
    {
        /// <summary>
        /// Номер подтверждаемой команды
        /// </summary>
        private uint m_eventNum;

        /// <summary>
        /// Неопознанный тэг переданного пакета
        /// </summary>
        private byte m_unknownTag;

        /// <summary>
        /// Неопознанный тэг переданного пакета
        /// </summary>
        public byte UnknownTag
        {
            get { return m_unknownTag; }
        }

        /// <summary>
        /// Номер подтверждаемой команды
        /// </summary>
        public uint EventNum
        {
            get { return m_eventNum; }
        }

        /// <summary>
        /// Инициализация экземпляра структуры
        /// </summary>
        /// <param name="eventNum">Номер комнды</param>
        /// <param name="unknownTag">Тэг команды</param>
        public EVNACK(uint eventNum, byte unknownTag)
        {
            m_eventNum = eventNum;
            m_unknownTag = unknownTag;
        }


        /// <summary>
        /// Формирование массива байт команды EVNACK
        /// </summary>
        /// <returns>Массив байт EVNACK</returns>
        public byte[] ToByteArray()
        {
            List<byte> data = new List<byte>();


            // номер сообщения
            data.AddRange(CMLByteConverter.GetBytes(m_eventNum));
            foreach (byte b in CMLLengthProcessor.ProcessLengthForSending(data.Count))
            {
                data.Insert(0, b);
            }
            data.Insert(0, (byte)CMLEventPacketTags.TAG_NUMBER);
            data.Add(m_unknownTag);
            data.InsertRange(0, CMLLengthProcessor.ProcessLengthForSending(data.Count));
            data.Insert(0, (byte)CMLEventTag.EVNACK);

            List<byte> result = new List<byte>();
            result.AddRange(ByteStaffing.ProcessForSending(data.ToArray()));
            result.Add(ByteStaffing.END);
            return result.ToArray();
        }

        /// <summary>
        /// Преобразование данных структуры EVNACK в строку
        /// </summary>
        /// <returns>Строка с данными по структуре EVNACK</returns>
        public override string ToString()
        {
            return string.Format("EVNACK Event number = {0} Unknown tag = {1} [{1:X2}]", m_eventNum, m_unknownTag);
        }

        /// <summary>
        /// Восстановление структуры EVNACK из массива байт
        /// </summary>
        /// <param name="input">Массив байт для формирования структуры EVNACK</param>
        /// <param name="bMakeByteStaffing">Нужно ли выполнить преобразование байтстаффинга или нет</param>
        /// <returns>Структура EVNACK</returns>
        public static EVNACK FromByteArray(byte[] input, bool bMakeByteStaffing)
        {
            try
            {
                if (bMakeByteStaffing)
                {
                    input = ByteStaffing.ProcessAfterReceive(input);
                }

                int dataStart = -1;
                int dataLength = 0;
                CMLByteProcessor.GetDataStartAndLength(input, ref dataStart, ref dataLength);

                int offset = 0;
                uint eventNum = 0;
                if (input[dataStart] == (byte) CMLEventPacketTags.TAG_NUMBER && eventNum == 0)
                { // номер события     
                    eventNum = BitConverter.ToUInt32(CMLByteProcessor.ExtractBytes(input, dataStart, out offset), 0);

                    dataStart += offset;
                    return new EVNACK(eventNum, input[dataStart]);
                }
                else
                {
                    throw new Exception("Не удалось восстановить EVNACK из массива байт");
                }
            }
            catch
            {
                throw;
            }
        }

    }
}
