using System;
using System.Collections.Generic;

namespace AndromedaEventSourceConfig
{
    /// <summary>
    /// Класс, который в полной мере описывает тип источника событий, поскольку
    /// может быть использован для хранения состояния типа не только как
    /// ID, но и как объекта, позволяет расширять количество типов и
    /// поддерживает сравнения для системы прав
    /// </summary>
    public class EventSourceType
    {
        /// <summary>
        /// Types are singletons identified by a fixed Guid. Code elsewhere compares them by
        /// reference, as in ToString and the conflict check, so no other instances should be
        /// created.
        /// </summary>
        private static EventSourceType _jupiterEventSourceType = new EventSourceType()
        {
            _id = new Guid("650D092E-23A1-4D27-A3EC-E8835BD0943A"),
            _name = "Источник событий от Юпитера",
            _description = "Источник событий обрабатывает сообщения от приборов системы \"Юпитер\", использующих для передачи протокол ПК-04"
        };

        /// <summary>
        /// Only the CML type declares a crypto method type; for Jupiter it stays null.
        /// </summary>
        private static EventSourceType _cmlEventSourceType = new EventSourceType()
        {
            _id = new Guid("C814715A-A83B-4AB4-B181-8E517DA02F7C"),
            _name = "Источник событий от ТР-100 GSM III",
            _description = "Источник событий обрабатывает сообщения от коммуникаторов ТР-100 GSM III, использующих для передачи протокол CML",
            _cryptoMethodType = 1
        };

        /// <summary>
        /// This is filled on first access without locking, so concurrent first calls may each build
        /// their own dictionary.
        /// </summary>
        private static Dictionary<Guid, EventSourceType> _existsEventSourceTypes = null;

        private string _name;
        private string _description;
        private Guid _id;
        private int? _cryptoMethodType = null;

        /// <summary>
        /// Создаёт новый тип источника событий
        /// </summary>
        protected EventSourceType()
        { }

        #region Свойства

        /// <summary>
        /// Название типа источника событий
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Описание типа источника событий
        /// </summary>
        public string Description
        {
            get { return _description; }
        }

        /// <summary>
        /// Идентификатор типа источника событий
        /// </summary>
        public Guid Id
        {
            get { return _id; }
        }

        /// <summary>
        /// Идентификатор криптометода, который используется в данном типе ИС
        /// </summary>
        public int? CryptoMethodType
        {
            get { return _cryptoMethodType; }
        }

        #endregion Свойства

        /// <summary>
        /// Возвращает строковое представление объекта - имя типа ИС
        /// </summary>
        /// <returns>String</returns>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Тип источника событий Юпитер
        /// </summary>
        public static EventSourceType JupiterEventSourceType
        {
            get { return _jupiterEventSourceType; }
        }

        /// <summary>
        /// Тип источника событий CML (TR-100)
        /// </summary>
        public static EventSourceType CmlEventSourceType
        {
            get { return _cmlEventSourceType; }
        }

        /// <summary>
        /// Содержит все существующие типы источников событий
        /// </summary>
        public static Dictionary<Guid, EventSourceType> ExistsEventSourceTypes
        {
            get
            {
                // A new type has to be added here as well, or it will not appear in the lookup by
                // Id.
                // It is filled before it is published, so no thread sees it half filled.
                if (_existsEventSourceTypes == null)
                {
                    var types = new Dictionary<Guid, EventSourceType>();
                    types[CmlEventSourceType.Id] = CmlEventSourceType;
                    types[JupiterEventSourceType.Id] = JupiterEventSourceType;
                    _existsEventSourceTypes = types;
                }
                return _existsEventSourceTypes;
            }
        }
    }
}
