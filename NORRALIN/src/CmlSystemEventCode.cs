namespace NORRALIN
{
    /// <summary>
    /// Класс определяет коды системных событий.
    /// Он используется из кода сервера.
    /// Системыне события всегда начинаются со строки "ZZW".
    /// </summary>
    public class CmlSystemEventCode
    {
        /// <summary>
        /// Событие обозначает что сервер установил соединение с CML сервисом. 
        /// </summary>
        public const string ConnectionEstablish = "ZZWE";

        /// <summary>
        /// Событие обозначает что сервер уничтожил соединение с CML Сервисом.
        /// </summary>
        public const string ConnectionBrocken = "ZZWF";

        /// <summary>
        /// Событие говорит о том, что не удалось найти объект Customer в БД системы.
        /// </summary>
        public const string ObjectNotFound = "ZZWG";

        /// <summary>
        /// Событие говорит о том, что в результате ассоциации полей дата и время и дата и время предыдущего события 
        /// оказалось, что номер объекта, для которого сгенерировано событие, отличается от номера объекта, зафиксированного для события в событиях.
        /// </summary>
        public const string SenderIdInconsist = "ZZWH";

        /// <summary>
        /// Событие уведомляет о несовпадении номера объекта в CML событии и объекте в БД.
        /// </summary>
        public const string ObjectIdInconsist = "ZZWI";


    }
}
