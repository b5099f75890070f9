using System.Data.OleDb;
using AndromedaEventSourceConfig;

namespace QuariRo.Jupiter.Common
{
    /// <summary>
    /// Работа со списком событий (кодами) для отображения в таблице событий
    /// </summary>
    public class ContactIdSystemEventCode
    {
        #region Системные события

        /// <summary>
        /// Системное сообщение о том, что объект с уникальным номером отсутсвует в БД
        /// </summary>
        public const string ObjectNotFound = @"ZZWJ";

        /// <summary>
        /// Системное сообщение о том, что оборудование С2000-М неверно разобрало полученное сообщение 
        /// Контакт-ID
        /// </summary>
        public const string DecodeError = @"ZZWK";

        /// <summary>
        /// Системное сообщение о том, что данные об отправке команды поступили от прибора раньше, 
        /// чем сама команда была подтверждена, либо вообще не удалось отправить команду в прибор,
        /// либо истекло время ожидания ее подтверждения.
        /// </summary>
        public const string CommandHasAcknowledge = @"ZZUE";

        /// <summary>
        /// Системное сообщение о том, что команда поставлена в очередь на отправку в прибор.
        /// </summary>
        public const string CommandSent = @"ZZUC";

        /// <summary>
        /// Системное сообщение о том, что команда не отослана в прибор, т.к. истекло время бездействия сервера.
        /// </summary>
        public const string CommandDontSentNoActivity = @"ZZUD";

        /// <summary>
        /// Системное сообщение о том, что подтверждение от прибора не получено.
        /// </summary>
        public const string CommandNotAcknowledge = @"ZZUF";

        #endregion

        /// <summary>
        /// Membership in this list decides the channel used by ContactIdMessage.Serialize.
        /// </summary>
        private static string[] _systemChannelEventCodes = new string[]{
            ObjectNotFound,
            DecodeError,
            CommandHasAcknowledge,
            CommandDontSentNoActivity,
            CommandSent,
            CommandNotAcknowledge
        };

        /// <summary>
        /// Коды системных событий, которые передаются по системному каналу с номером 1
        /// </summary>
        public static string[] SystemChannelEventCodes
        {
            get
            {
                return _systemChannelEventCodes;
            }
        }


    }
}
