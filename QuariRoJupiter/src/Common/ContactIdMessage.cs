using System;
using System.Linq;
using System.Text;
using QuariRo.Jupiter.Protocol;
using AndromedaEventSourceConfig;

namespace QuariRo.Jupiter.Common
{
    /// <summary>
    /// Описывает контакт-id сообщение, которое возвращает конвертер на запрос
    /// </summary>
    public class ContactIdMessage
    {
        public const char TerminateChar = '\u0014';
        /// <summary>
        /// Уникальный номер прибора получателя
        /// </summary>
        public int ObjectNumber { get; set; }

        /// <summary>
        /// Событие
        /// </summary>
        public string EventCode { get; set; }

        /// <summary>
        /// Шлейф или другая зона в объекте
        /// </summary>
        public int ZoneNumber { get; set; }

        /// <summary>
        /// Раздел
        /// </summary>
        public int PartNumber { get; set; }

        /// <summary>
        /// Дата и Время события
        /// </summary>
        public DateTime EventDate { get; set; }
        public bool Resent { get; set; }
        public bool HasAck { get; set; }

        /// <summary>
        /// Сериализация в текст
        /// </summary>
        public string Serialize(EventSourceConfig config)
        {
            var sb = new StringBuilder();

            sb.Append("5");
            // System event codes replace the configured channel with channel 00 and type 1.
            if (ContactIdSystemEventCode.SystemChannelEventCodes.Any(e => e == EventCode))
            {
                // Номер канала и протокола для системных сообщений всегда 001
                sb.AppendFormat("{0:00}", 0);
                sb.AppendFormat("{0}", 1);
            }
            else
            {
                sb.AppendFormat("{0:00}", config.ChannelNum);
                sb.AppendFormat("{0}", config.ChannelType.Index);
            }

            // A fixed separator and the 18 account prefix go before the six-digit object number.
            // Numbers wider than the pad are written in full, which shifts the later fields.
            sb.Append(" 18");
            // Example: object 42, code E130, partition 1, zone 5 gives "000042E130001005",
            // followed by the date.
            sb.AppendFormat("{0:000000}", ObjectNumber);
            sb.AppendFormat("{0}", EventCode);
            sb.AppendFormat("{0:000}", PartNumber);
            sb.AppendFormat("{0:000}", ZoneNumber);
            sb.Append(DateTimeHelper.EncodeContactIdText(EventDate));
            // The terminator marks the end of each message.
            sb.Append(TerminateChar);
            return sb.ToString();
        }

    }
}
