/*
 * Exception carrying the tag byte that was not recognised in a received packet, and optionally the
 * event number it belonged to, for building a negative acknowledgement.
 */
using System;

namespace NORRALIN
{
    /// <summary>
    /// PANEL_EVENT.FromByteArray throws this exception when it meets a tag byte it does not know.
    /// </summary>
    public class EVNACKException : Exception
    {
        /// <summary>
        /// Неопознанный тэг переданного пакета
        /// </summary>
        private byte m_unknownTag;

        /// <summary>
        /// Номер подтверждаемой команды
        /// </summary>
        private uint m_eventNum;

        /// <summary>
        /// Неопознанный тэг переданного пакета
        /// </summary>
        public byte UnknownTag
        {
            get { return m_unknownTag;  }
        }

        /// <summary>
        /// Номер подтверждаемой команды
        /// </summary>
        public uint EventNum
        {
            get { return m_eventNum; }
        }

        /// <summary>
        /// Инициализация экземпляра класса без номера события (команды)
        /// </summary>
        /// <param name="unknownTag">Неопознанный тэг полученной управляющей команды</param>
        public EVNACKException(byte unknownTag)
        {
            // With this constructor EventNum stays 0. The Exception base constructor is called
            // without a message.
            m_unknownTag = unknownTag;
        }

        /// <summary>
        /// Инициализация экземпляра класса с номеров события (команды)
        /// </summary>
        /// <param name="eventNum">Номер полученной команды</param>
        /// <param name="unknownTag">Неопознанный тэг полученной управляющей команды</param>
        public EVNACKException(uint eventNum, byte unknownTag)
        {
            m_eventNum = eventNum;
            m_unknownTag = unknownTag;
        }
    }
}
