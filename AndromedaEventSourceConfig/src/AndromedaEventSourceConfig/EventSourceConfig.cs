using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

using AndromedaConfigDotNet;

namespace AndromedaEventSourceConfig
{
    /// <summary>
    /// КОНФИГУРАЦИЯ источника событий
    /// </summary>
    public class EventSourceConfig : IDisposable
    {
        private int _eventSourceId = -1;
        private string _name = string.Empty; // Имя источника событий в БД
        // Описание источника событий
        private string _description = string.Empty;
        // Сетевой адрес, на котором источник событий будет ждать входящие сообщения. В качестве носителя может
        // быть использован:
        //            1. Только ip-адрес.
        //            2. Имя сетевого хоста в DNS, WINS или файле HOSTS.
        //            3. Значение 0.0.0.0 характеризует любой сетевой интерфейс.
        // Диапазон номеров портов 1 – 65535.
        private string _host = "0.0.0.0";
        // Если порт не определён, то используется порт случайным образом из диапазона 1-65535
        private int _port = new Random().Next(1, 65535);
        private uint _internalNumber = 9000; // Внутренний номер объекта
        private uint _channelNum = 1; // Диапазон номеров каналов связи 1 – 255.
        private ChannelType _channelType = ChannelType.GPRS; // тип канала связи
        private uint _pingInterval = 90;
        private uint _cryptoMethod = 1;
        private const int _minPingInterval = 5;
        private const int _maxPingInterval = 1800;
        private const int _defaultPingInterval = 90;

        private bool _enabled; // признак принимать ли данные от ИС
        private uint _objectNumberShift = 0; // сдвиг внутренних номеров объектов

        /// <summary>
        /// тип ИС
        /// </summary>
        public EventSourceType EventSourceType { get; set; }

        // признак перезапуска системы при изменении конфигурации
        private bool _serviceWillRestarted;
        /// <summary>
        /// Признак того, что служба приёма событий будет перезапущена
        /// при сохранении и перезапуске этого источника событий
        /// </summary>
        public bool ServiceWillRestarted
        {
            get
            {
                return _serviceWillRestarted;
            }
            set { _serviceWillRestarted = value; }
        }

        public uint PingInterval
        {
            get { return _pingInterval; }
            set
            {
                if (_pingInterval != value)
                {
                    // Any real change marks the service for restart, even when the new value is
                    // out of range and gets replaced by the default.
                    SetServiceToRestart();
                    // Values outside 5–1800 are not rejected but fall back to 90, so a setter call
                    // never throws.
                    if (value < _minPingInterval || value > _maxPingInterval)
                    {
                        _pingInterval = _defaultPingInterval;
                    }
                    else
                    {
                        _pingInterval = value;
                    }
                }
            }
        }

        /// <summary>
        /// используемый криптометод для шифрации
        /// </summary>
        public uint CryptoMethod
        {
            get { return _cryptoMethod; }
            set { _cryptoMethod = value; }
        }

        public int EventSourceId
        {
            get { return _eventSourceId; }
            set { _eventSourceId = value; }
        }

        /// <summary>
        /// Порт, на котором источник событий будет ждать входящие сообщения.
        /// </summary>
        public int Port
        {
            get { return _port; }
            set
            {
                if (_port != value)
                {
                    SetServiceToRestart();
                    _port = value;
                }
            }
        }

        /// <summary>
        /// Номер объекта, полученный от терминалов типа KLT
        /// </summary>
        public uint InternalNumber
        {
            get { return _internalNumber; }
            set
            {
                if (_internalNumber != value)
                {
                    SetServiceToRestart();
                    _internalNumber = value;
                }
            }
        }

        /// <summary>
        /// устанавливается операторам
        /// </summary>
        public uint ChannelNum
        {
            get { return _channelNum; }
            set
            {
                if (_channelNum != value)
                {
                    SetServiceToRestart();
                    _channelNum = value;
                }
            }
        }

        /// <summary>
        /// тип канала связи
        /// </summary>
        public ChannelType ChannelType
        {
            get { return _channelType; }
            set
            {
                if (_channelType != value)
                {
                    SetServiceToRestart();
                    _channelType = value;
                }
            }
        }

        /// <summary>
        /// Сдвиг номеров объектов, полученных от терминалов типа KLT
        /// </summary>
        public uint ObjectNumberShift
        {
            get { return _objectNumberShift; }
            set
            {
                if (_objectNumberShift != value)
                {
                    SetServiceToRestart();
                    _objectNumberShift = value;
                }
            }
        }

        /// <summary>
        /// Признак того, что источник событий будет принимать сообщения
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled != value)
                {
                    SetServiceToRestart();
                    _enabled = value;
                }
            }
        }

        /// <summary>
        /// Сетевой адрес источника событий
        /// в качестве носителя может быть использован:
        /// 1. Только ip-адрес.
        /// 2. Имя сетевого хоста в DNS, WINS или файле HOSTS.
        /// ЗАДАН ДЕФОЛТ 0.0.0.0 ГДЕ 0.0.0.0 ХАРАКТЕРИЗУЕТ ЛЮБОЙ СЕТЕВОЙ ИНТЕРФЕЙС!!!
        /// </summary>
        public string Host
        {
            get { return _host; }
            set
            {
                if (_host != value)
                {
                    SetServiceToRestart();
                    _host = value;
                }
            }
        }

        /// <summary>
        /// Имя источника событий в БД
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        /// <summary>
        /// Описание источника событий
        /// </summary>
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        /// <summary>
        /// Сетевой объект – сетевой интерфейс (хост, порт), на котором источник событий будет принимать входящие сообщения
        /// </summary>
        public IPEndPoint LocalEndPoint
        {
            get
            {
                return GetEndPoint(this);
            }
        }

        public IPEndPoint GetEndPoint(EventSourceConfig config)
        {
            IPEndPoint endPoint = null;
            string host = config.Host;
            // A port of 0 is treated as 8300 here, although the stored Port keeps its value of 0.
            int port = (config.Port == 0) ? 8300 : config.Port;
            if (host == "0.0.0.0")
            {
                endPoint = new IPEndPoint(IPAddress.Any, port);
            }
            else
            {
                IPAddress[] hostAddresses = Dns.GetHostAddresses(host);
                // Only an IPv4 address is used; if the host resolves to IPv6 addresses alone, the
                // endpoint falls back to all interfaces.
                IPAddress anyIPAddress = hostAddresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (anyIPAddress == null)
                {
                    endPoint = new IPEndPoint(IPAddress.Any, port);
                }
                else
                {
                    endPoint = new IPEndPoint(anyIPAddress, port);
                }
            }
            return endPoint;
        }

        #region Методы

        /// <summary>
        /// Установка значения как признака того, что при обновлении
        /// конфигурации происходит перезапуск службы EventSource
        /// </summary>
        private void SetServiceToRestart()
        {
            _serviceWillRestarted = true;
        }

        #region Конструкторы

        public EventSourceConfig(EventSourceType type)
        {
            this.EventSourceType = type;
        }

        public EventSourceConfig(string host, int port, uint internalNumber, uint channelNum, uint objectNumberShift, bool enabled, string name, string description, uint cryptoMethod)
        {
            // These range checks apply only to this constructor and the constructors chained to
            // it; the property setters accept any value.
            if ((internalNumber < 1) || (internalNumber > 99999))
            {
                throw new ArgumentOutOfRangeException("Внутренний номер объекта",
                    "Внутренний номер объекта должен быть в диапазоне 1 – 99999");
            }
            if ((channelNum < 1) || (channelNum > 255))
            {
                throw new ArgumentOutOfRangeException("Номер канала связи",
                    "Номер канала связи должен быть в диапазоне 1 – 255");
            }
            // objectNumberShift is unsigned, so only the upper bound of 900000 can fail here, even
            // though the message text gives 100000.
            if ((objectNumberShift < 0) || (objectNumberShift > 900000))
            {
                throw new ArgumentOutOfRangeException("Сдвиг номеров объектов",
                    "Сдвиг номеров объектов должен быть в диапазоне 0 – 100000");
            }
            if ((port < 1) || (port > 65535))
            {
                throw new ArgumentOutOfRangeException("Порт",
                    "Порт должен быть в диапазоне 1 – 65535");
            }
            if (string.IsNullOrEmpty(host))
            {
                throw new ArgumentOutOfRangeException("Сетевой интерфейс",
                    "Сетевой интерфейс не должен быть пустым");
            }
            _channelNum = channelNum;
            _description = description;
            _enabled = enabled;
            _host = host;
            _internalNumber = internalNumber;
            _objectNumberShift = objectNumberShift;
            _port = port;
            _name = name;
            _cryptoMethod = cryptoMethod;
        }

        public EventSourceConfig(int eventSourceId, string host, int port, uint internalNumber, uint channelNum, uint objectNumberShift, bool enabled, string name, string description, uint cryptoMethod)
            : this(host, port, internalNumber, channelNum, objectNumberShift, enabled, name, description, cryptoMethod)
        {
            _eventSourceId = eventSourceId;
        }

        public EventSourceConfig(int eventSourceId, string host, int port, uint internalNumber, uint channelNum, uint objectNumberShift, bool enabled, string name, string description, uint cryptoMethod, uint pingInterval)
            : this(eventSourceId, host, port, internalNumber, channelNum, objectNumberShift, enabled, name, description, cryptoMethod)
        {
            // A ping interval outside 5–1800 is replaced with 90 instead of causing an exception,
            // just as in the PingInterval setter.
            if (pingInterval < _minPingInterval || pingInterval > _maxPingInterval)
            {
                pingInterval = _defaultPingInterval;
            }
            _pingInterval = pingInterval;
        }

        /// <summary>
        /// Создаёт конфигурацию для источника событий, соответствующую указанной
        /// Внутренняя структура paramsSource прокомментирована в ТЗ
        /// </summary>
        /// <param name="eventSourceId">Id источника событий из БД</param>
        /// <param name="name">Имя ИС из БД</param>
        /// <param name="description">Описание ИС</param>
        /// <param name="enabled">Состояние запущен/не запущен (флаг)</param>
        /// <param name="paramsSource">Строка параметров конфигурации из БД</param>
        /// <param name="eventSourceType">Тип источника событий</param>
        /// <returns>EventSourceConfig</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">Недопустимые данные в БД для конфигурации ИС</exception>
        /// <exception cref="System.Exception">Ошибка при создании конфигурации ИС</exception>
        public static EventSourceConfig CreateFromDB(int eventSourceId, string name, string description, bool enabled, string paramsSource, EventSourceType eventSourceType)
        {
            string host = "0.0.0.0";
            int port = new Random().Next(1, 65535);
            uint internalNumber = 9000;
            uint channelNum = 1;
            uint cryptoMethod = 0;
            uint pingInterval = _defaultPingInterval;
            uint objNumShift = 0;
            int channelType = 0;

            // A trailing ';' is added so that every entry, the last one included, ends in a
            // separator that the loop can cut on. For example, "Port=5000" becomes "Port=5000;".
            // An empty string has no entries and leaves every default.
            paramsSource = paramsSource.Length == 0 || paramsSource.EndsWith(";") ? paramsSource : string.Format("{0};", paramsSource);
            while (paramsSource.Length > 0)
            {
                // Each pass reads the text up to the first ';'. An entry without '=' makes IndexOf
                // return -1 and Substring throw, so a malformed string stops the whole load.
                string paramValue = paramsSource.Substring(0, paramsSource.IndexOf(";"));
                // Keys are matched without regard to case, but the whitespace around them is kept,
                // so " Port" would not match.
                switch (paramValue.Substring(0, paramValue.IndexOf("=")).ToUpper())
                {
                    case "INTERNALNUMBER":
                        internalNumber = uint.Parse(paramValue.Substring(paramValue.IndexOf("=") + 1));
                        break;
                    case "COMMCHANNELNUM":
                        channelNum = uint.Parse(paramValue.Substring(paramValue.IndexOf("=") + 1));
                        break;
                    case "OBJNUMSHIFT":
                        objNumShift = uint.Parse(paramValue.Substring(paramValue.IndexOf("=") + 1));
                        break;
                    case "PORT":
                        port = int.Parse(paramValue.Substring(paramValue.IndexOf("=") + 1));
                        break;
                    case "HOST":
                        host = paramValue.Substring(paramValue.IndexOf("=") + 1);
                        break;
                    case "CRYPTOMETHOD":
                        cryptoMethod = uint.Parse(paramValue.Substring(paramValue.IndexOf("=") + 1));
                        break;
                    // The old key spelling "PING_INTERVAL" is still accepted alongside
                    // "PINGINTERVAL".
                    case "PING_INTERVAL":
                    case "PINGINTERVAL":
                        pingInterval = uint.Parse(paramValue.Substring(paramValue.IndexOf("=") + 1));
                        break;
                    case "CHANNELTYPE":
                        channelType = int.Parse(paramValue.Substring(paramValue.IndexOf("=") + 1));
                        break;
                    // An unknown key rejects the whole row instead of being skipped, so ToString
                    // and this parser have to stay in step.
                    default:
                        throw new ArgumentOutOfRangeException("Параметры конфигурации, полученные из БД");
                }
                // Dropping the entry that was just read, together with its ';', moves on to the
                // next one; the loop ends once the string is empty.
                paramsSource = paramsSource.Remove(0, paramsSource.IndexOf(";") + 1);
            }

            EventSourceConfig config;
            // A stored interval of 0 takes the overload without pingInterval, which leaves the
            // field default of 90.
            if (pingInterval > 0)
            {
                config = new EventSourceConfig(eventSourceId, host, port, internalNumber, channelNum, objNumShift, enabled, name, description, cryptoMethod, pingInterval);
            }
            else
            {
                config = new EventSourceConfig(eventSourceId, host, port, internalNumber, channelNum, objNumShift, enabled, name, description, cryptoMethod);
            }
            config.EventSourceType = eventSourceType;
            config.ChannelType = ChannelType.GetByIndex(channelType);
            // ChannelType is assigned through its setter, which sets the restart flag, so the flag
            // is cleared afterwards to make a freshly loaded config count as unchanged.
            config.ServiceWillRestarted = false;

            return config;
        }

        #endregion Конструкторы

        /// <summary>
        /// Включить ИС
        /// </summary>
        public void Enable()
        {
            _enabled = true;
        }

        /// <summary>
        /// Выключить ИС
        /// </summary>
        public void Disable()
        {
            _enabled = false;
        }

        /// <summary>
        /// СТРОКОВОЕ ПРЕДСТАВЛЕНИЕ КОНФИГУРАЦИИ ИСТОЧНИКА СОБЫТИЙ
        /// </summary>
        /// <returns>String</returns>
        public override string ToString()
        {
            return string.Format("InternalNumber={0};" +
                            "CommChannelNum={1};" +
                            "ObjNumShift={2};" +
                            "Host={3};" +
                            "Port={4};" +
                            "ChannelType={5}" +
                            "{6}" +
                            "{7}",
                            _internalNumber,
                            _channelNum,
                            _objectNumberShift,
                            _host,
                            _port,
                            _channelType.Index,
                            (EventSourceType != EventSourceType.JupiterEventSourceType) ? string.Format(";CryptoMethod={0}", _cryptoMethod) : string.Empty,
                            (_pingInterval > 0) ? string.Format(";PingInterval={0}", _pingInterval) : string.Empty);
        }
        #endregion Методы

        #region Члены IDisposable

        /// <summary>
        /// Only the string fields are cleared; the object can still be used afterwards.
        /// </summary>
        public void Dispose()
        {
            _name = string.Empty;
            _description = string.Empty;
            _host = string.Empty;
        }

        #endregion Члены IDisposable

        #region Проверка конфигурации ИС

        /// <summary>
        /// Проверяет, не конфликтует ли конфигурация <paramref name="test">проверяемого источника событий</paramref> c конфигурациями
        /// заданных <paramref name="existsSourceConfigs">существующих источников событий</paramref>.
        /// Поскольку передаваемый на вход в первую очередь представляет интерес с точки зрения сетевой конфигурации,
        /// то анализ ведётся именно по ней, а не по номеру ID в БД
        /// </summary>
        /// <param name="test">Источник событий для проверки на конфликт конфигурации</param>
        /// <param name="existsSourceConfigs">Существующие источники событий, представленные своими конфигурациями</param>
        /// <param name="errorMessage">Сообщение об ошибке, если конфигурация конфликтует</param>
        /// <returns>false, если там есть другой с таким же сетевым адресом (errorMessage - содержит список конфликтных источников событий)</returns>
        public static bool TestConflictedConfigurations(EventSourceConfig test, IEnumerable<EventSourceConfig> existsSourceConfigs, out string errorMessage)
        {
            // Only other enabled sources of the same type on the same port can conflict. Matching
            // by Id excludes the source under test even when its copy in the list is a different
            // object.
            var allConfigsWithThisPort = existsSourceConfigs.Where(e => (e.EventSourceId != test.EventSourceId) && (e.Port == test.Port) && (e.EventSourceType == test.EventSourceType) && e.Enabled);

            // A wildcard host on either side takes up every interface, so it conflicts with any
            // host on that port. Otherwise only identical host strings are treated as a clash,
            // without resolving names.
            var hostConflictItems = (test.Host == "0.0.0.0")
                ? allConfigsWithThisPort.Select(e => e).ToList()
                : allConfigsWithThisPort.Where(e => (e.Host == test.Host) || (e.Host == "0.0.0.0")).Select(e => e).ToList();

            if (hostConflictItems.Any())
            {
                var conflictedIps = new StringBuilder();
                foreach (var item in hostConflictItems)
                {
                    conflictedIps.AppendFormat("{0} ({1}:{2}), ", item.Name, item.Host, item.Port);
                }

                errorMessage = string.Format("Сетевые параметры источника событий {0} ({1}:{2}) конфликтуют с: {3}!",
                    test.Name, test.Host, test.Port, conflictedIps.ToString().Trim().Substring(0, conflictedIps.ToString().Trim().Length - 1));

                return false;
            }
            else
            {
                errorMessage = null;
                return true;
            }
        }

        #endregion Проверка конфигурации ИС
    }
}
