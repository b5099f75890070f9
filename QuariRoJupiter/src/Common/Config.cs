/*
 * Supplies the event source's settings from the shared ini file, the event source config store and
 * the database, and caches each one in a static field when it is first read. Timeouts come from
 * the JupiterEventSource ini section, and endpoints come from the ini host and port values. Panels
 * come from the dbo.GetJupiterDevices procedure: LoadPanels merges its rows into a Panels set,
 * removing panels that are gone and updating existing ones in place. PanelKeys is derived from
 * Panels, and LocalEndPoints from EventSourceConfigs. Reset drops some of these caches so that the
 * next read rebuilds them.
 */
using AndromedaConfigDotNet;
using AndromedaEventSourceConfig;
using QuariRo.Jupiter.Common.Protocol;
using QuariRo.Jupiter.Protocol;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Linq;
using System.Net;

namespace QuariRo.Jupiter.Common
{
    public class Config
    {
        /// <summary>
        /// Each field below is filled on the first read of its property. Null, or a value of 0 or
        /// less for the timeouts, means the value is not loaded yet.
        /// </summary>
        private static Dictionary<string, uint[]> _panelKeys;
        private static Panels _panels;
        private static EventSourceConfig[] _eventSourceConfigs;
        private static IPEndPoint[] _localEndPoints;
        private static IPEndPoint _guardCenterEndPoint;
        private static IPEndPoint _notificationServerEndPoint;
        private static int _cacheValidTimeoutMins;
        private static int _sendCommandTimeoutSec;
        private static int _waitCommandAcknowledgeTimeoutSec;
        /// <summary>
        /// Fetched from AndromedaIniFile on every access rather than cached here.
        /// </summary>
        private static string ConnectionString { get { return AndromedaIniFile.Instance.GetDBConnectionString(); } }

        public static EventSourceConfig[] EventSourceConfigs
        {
            get
            {
                if (_eventSourceConfigs == null)
                {
                    try
                    {
                        var settings = JupiterEventSource.GetJupiterEventSourceConfig();
                        // Only enabled configs are kept. If the call throws, the field stays null
                        // and the error is logged and rethrown, so the next read tries again.
                        _eventSourceConfigs = settings.Where(c => c.Enabled).ToArray();
                    }
                    catch (Exception ex)
                    {
                        CommonLogger.Error("Config.EventSourceConfigs. Не удалось подключиться к SQL серверу.");
                        CommonLogger.Exception(ex);
                        throw;
                    }
                }
                return _eventSourceConfigs;
            }
        }

        public static int CacheValidTimeout
        {
            get
            {
                // A value of 0 or less counts as not loaded. So an unparsable setting leaves 0,
                // which is returned and re-read from the ini file on every access. A parsed
                // negative value is also returned and re-read each time. The fallback passed to
                // IniReadValue is "1".
                if (_cacheValidTimeoutMins <= 0)
                {
                    using (var iniFile = AndromedaIniFile.Instance.GetIniFile())
                    {
                        int parsed;
                        if (int.TryParse(iniFile.IniReadValue("JupiterEventSource", "CacheTimeout", "1"), out parsed))
                        {
                            _cacheValidTimeoutMins = parsed;
                        }
                    }
                }

                return _cacheValidTimeoutMins;
            }
        }

        public static int SendCommandTimeoutSec
        {
            get
            {
                if (_sendCommandTimeoutSec <= 0)
                {
                    using (var iniFile = AndromedaIniFile.Instance.GetIniFile())
                    {
                        int parsed;
                        if (int.TryParse(iniFile.IniReadValue("JupiterEventSource", "SendCommandTimeoutSec", "60"), out parsed))
                        {
                            // Values outside 30..120 become 30, not the ini fallback of 60. For
                            // example, 200 gives 30, 29 gives 30 and 90 stays 90.
                            if (parsed > 120 || parsed < 30) parsed = 30;

                            _sendCommandTimeoutSec = parsed;
                        }
                    }
                }

                return _sendCommandTimeoutSec;
            }
        }

        public static int WaitCommandAcknowledgeTimeoutSec
        {
            get
            {
                if (_waitCommandAcknowledgeTimeoutSec <= 0)
                {
                    using (var iniFile = AndromedaIniFile.Instance.GetIniFile())
                    {
                        int parsed;
                        if (int.TryParse(iniFile.IniReadValue("JupiterEventSource", "WaitCommandAcknowledgeTimeoutSec", "30"), out parsed))
                        {
                            // The accepted range is 15..60, and anything outside it becomes 30.
                            // For example, 10 gives 30, 75 gives 30 and 45 stays 45.
                            if (parsed > 60 || parsed < 15) parsed = 30;

                            _waitCommandAcknowledgeTimeoutSec = parsed;
                        }
                    }
                }

                return _waitCommandAcknowledgeTimeoutSec;
            }
        }

        public static Dictionary<string, uint[]> PanelKeys
        {
            get
            {
                if (_panelKeys == null)
                {
                    _panelKeys = new Dictionary<string, uint[]>();

                    // Built once from the panel set as it stands at that moment. Panels that
                    // LoadPanels later adds or removes are not reflected here until Reset clears
                    // this dictionary.
                    foreach (var pair in Panels.Enumerable)
                    {
                        _panelKeys[pair.Key] = pair.Value.Key;
                    }

                }
                return _panelKeys;
            }

        }
        
        public static Panels Panels
        {
            get
            {
                if (_panels == null)
                {
                    // The empty set is stored before loading. If LoadPanels throws, the field
                    // keeps that set, and later reads return it without loading again.
                    _panels = new Panels();
                    LoadPanels(_panels);
                }
                return _panels;
            }
        }

        public static IPEndPoint[] LocalEndPoints
        {
            get
            {
                if (_localEndPoints == null)
                {
                    try
                    {
                        var endPoints = new List<IPEndPoint>();
                        // Gives one endpoint per enabled event source config, in the same order as
                        // EventSourceConfigs.
                        foreach (var cfg in EventSourceConfigs)
                        {
                            endPoints.Add(cfg.LocalEndPoint);
                        }
                        _localEndPoints = endPoints.ToArray();
                    }
                    catch (Exception ex)
                    {
                        CommonLogger.Exception(ex);
                        throw;
                    }
                }
                return _localEndPoints;
            }
        }

        public static IPEndPoint GuardCenterEndPoint
        {
            get
            {
                if (_guardCenterEndPoint == null)
                {
                    try
                    {
                        var guardCenterHost = AndromedaIniFile.Instance.GetEvManHost();
                        var guardCenterPort = AndromedaIniFile.Instance.GetEvManPort();
                        // IPAddress.Parse accepts only a literal IP address, so a host name in the
                        // ini file throws FormatException. The exception is logged and rethrown,
                        // and the field stays null.
                        var guardCenterAddress = IPAddress.Parse(guardCenterHost);
                        _guardCenterEndPoint = new IPEndPoint(guardCenterAddress, guardCenterPort);
                    }
                    catch (Exception ex)
                    {
                        CommonLogger.Exception(ex);
                        throw;
                    }
                }
                return _guardCenterEndPoint;
            }
        }

        public static IPEndPoint NotificationServerEndPoint
        {
            get
            {
                if (_notificationServerEndPoint == null)
                {
                    try
                    {
                        // Same pattern as the guard center endpoint, using the notification server
                        // host and port.
                        var host = AndromedaIniFile.Instance.GetNotificationServerHost();
                        var port = AndromedaIniFile.Instance.GetNotificationServerPort();
                        var address = IPAddress.Parse(host);
                        _notificationServerEndPoint = new IPEndPoint(address, port);
                    }
                    catch (Exception ex)
                    {
                        CommonLogger.Exception(ex);
                        throw;
                    }
                }
                return _notificationServerEndPoint;
            }
        }

        public static void Reset()
        {
            // Only the panel keys, panels, local endpoints and guard center endpoint are cleared.
            // Event source configs, the notification server endpoint and the three timeouts keep
            // their cached values.
            _panelKeys = null;
            _panels = null;
            _localEndPoints = null;
            _guardCenterEndPoint = null;
        }

        /// <summary>
        /// Разоюор пар вида параметр1=значение1;параметр2=значение2 и возвращение словаря.
        /// </summary>
        /// <param name="pairParams"></param>
        /// <returns></returns>
        private static Dictionary<string, string> ParseParams(string pairParams)
        {
            // Splits on ';' and then on '=', keeping only pieces with exactly one '='. For
            // example, "a;b=c;d=e=f" yields just b→c. A repeated key makes ToDictionary throw
            // ArgumentException.
            var cfg = pairParams.Split(new[] { ';' });
            return cfg
                .Select(pair => pair.Split(new[] { '=' }))
                .Where(splitted => splitted.Length == 2)
                .ToDictionary(splitted => splitted[0], splitted => splitted[1]);
        }


        /// <summary>
        /// Обновление списка объектов из базы
        /// </summary>
        /// <param name="id"></param>
        public static void LoadPanels(string id)
        {
            // Works on the _panels field directly, not through the Panels property, so it
            // refreshes whatever set is cached there.
            LoadPanels(_panels, id);
        }

        /// <summary>
        /// Обновление списка объектов из базы
        /// </summary>
        /// <param name="panels"></param>
        public static void LoadPanels(Panels panels)
        {
            // A null id requests every device. This lets the removal step drop any cached panel
            // that is missing from the result.
            LoadPanels(panels, null);
        }

        /// <summary>
        /// Обновление списка объектов из базы
        /// </summary>
        /// <param name="panels"></param>
        /// <param name="id"></param>
        public static void LoadPanels(Panels panels, string id)
        {
            var connection = new OleDbConnection(ConnectionString);
            var cmd = new OleDbCommand("dbo.GetJupiterDevices", connection);
            var adapter = new OleDbDataAdapter(cmd);
            if (!string.IsNullOrEmpty(id))
            {
                // With an id, only that device is requested. The id is passed as given, while the
                // comparisons below use it with each '-' turned into a space.
                cmd.Parameters.AddWithValue("DeviceId", id);
            }

            try
            {
                connection.Open();
                var dataSet = new DSJupiterDevice();
                // The typed DSJupiterDevice dataset has a JupiterDevice table. Mapping the default
                // result name "Table" onto it makes Fill put the rows there instead of into a new
                // table.
                var tableMapping = new System.Data.Common.DataTableMapping("Table", "JupiterDevice");
                adapter.TableMappings.Add(tableMapping);
                adapter.Fill(dataSet);

                foreach (var row in dataSet.JupiterDevice)
                {
                    if (!row.IsJupiterDeviceIdNull())
                    {
                        // Device ids are normalised by turning each '-' into a space, so "AB-12"
                        // becomes "AB 12". This lets them compare with the existing panel keys and
                        // with the id filter below, which gets the same replacement.
                        row.JupiterDeviceId = row.JupiterDeviceId.Replace('-', ' ');
                    }
                }

                // Определение каких объектов из быстрого перечня более нет в базе и удаление их;
                // a load by id can only tell that of the panel with that id.
                var removedPanelIds = panels.Keys
                    .Where(panelId => string.IsNullOrEmpty(id) || panelId == id.Replace('-', ' '))
                    .Except(dataSet.JupiterDevice.Select(deviceRow => deviceRow.JupiterDeviceId))
                    .ToArray();
                // Ids are gathered into an array first so that the panel set is not modified while
                // its keys are being enumerated.
                foreach (var removedPanelId in removedPanelIds)
                {
                    panels.Remove(removedPanelId);
                }

                // Загрузка объектов из быстрого перечня
                foreach (var row in dataSet.JupiterDevice)
                {
                    var objectNumber = row.ObjectId;
                    var panelId = row.JupiterDeviceId;
                    var panelKey = row.DeviceKey;
                    var number = row.Number;
                    var source = Panel.Parse(panelId, panelKey, number, objectNumber);
                    // A known panel id keeps its existing Panel instance and takes the new values
                    // through Assign, so references held elsewhere see the update. A new id stores
                    // the parsed instance.
                    if (panels.ContainsKey(source.PanelId))
                    {
                        var panel = panels[source.PanelId];
                        panel.Assign(source);
                    }
                    else
                    {
                        panels[source.PanelId] = source;
                    }
                }
            }
            catch (Exception ex)
            {
                CommonLogger.Error("Config.LoadPanels. Не удалось подключиться к SQL серверу.");
                CommonLogger.Exception(ex);
                // The original exception is only logged. Callers receive an
                // InvalidOperationException that does not carry it as the inner exception.
                throw new InvalidOperationException();
            }
            finally
            {
                // Runs on success and on failure, disposing the adapter and the command before the
                // connection they use.
                adapter.Dispose();
                cmd.Dispose();
                connection.Dispose();
            }
        }
    }
}
