/*
 * Keeps a list of connected devices in step with the connections a CMLServer reports, and tells
 * subscribers when a device drops off. The constructor builds the server from the config and the
 * master key, then names the logger after the listening address. ListClients must be called
 * repeatedly to add endpoints the server has newly accepted and to remove devices whose connection
 * is gone, raising ConnectedDeviceClosed for each removed one. The device list and the server are
 * linked through DeviceRemoved: removing a device by endpoint from the list closes its server
 * connection. After Dispose, ListClients returns at once because the list is null.
 */
using System;
using System.Collections.Generic;
using CMLNetwork;
using System.Net;
using NORRALIN;
using System.Net.Sockets;
using GalteVio;
using System.Threading;
using NLog;
using AndromedaEventSourceConfig;

namespace CMLWindowsService
{
    class AndromedaEventSource : IDisposable
    {
        private EventSourceConfig _config;
        private CMLServer _server;
        private Logger _logger;

        /// <summary>
        /// Raised from inside ListClients while the device list's monitor is held, so handlers run
        /// under that lock.
        /// </summary>
        public event ConnectedDeviceEventHandler ConnectedDeviceClosed;

        private CMLDevicesList _devices = new CMLDevicesList();

        public AndromedaEventSource(EventSourceConfig baseConfig)
        {
            _config = baseConfig;
            _devices = new CMLDevicesList();

            _devices.DeviceRemoved += new DeviceRemovedEventHandler(DeviceRemoved);

            // The protocol's master key is a setting of the installation, not of the program.
            _server = new CMLServer(baseConfig, AndromedaIniFile.Instance.ReadString("Network Parameters", "CML Master Key", String.Empty), 25);

            _logger = NLog.LogManager.GetLogger(String.Format("CMLServer-{0}{1}", ((baseConfig.Host == "0.0.0.0")?String.Empty:String.Format("{0}-", baseConfig.Host)), baseConfig.Port));
        }

        #region AndromedaEventSource Implementation

        public AndromedaEventSourceConfig.EventSourceConfig Config { get { return _config; } }

        public NLog.Logger Logger { get { return _logger; } }

        public CMLServer Server { get { return _server; } }

        public CMLDevicesList Devices { get { return _devices; } }

        /// <summary>
        /// Обновление устройств, списка соединений сервера
        /// обновление состояний устройств (фиксация отключившихся)
        /// </summary>

        public void ListClients(bool bUseTryEnter)
        {
            if (_server == null || _devices == null) return;
            if (bUseTryEnter)
            {
                // With bUseTryEnter set, a pass that finds another thread holding the list skips
                // this refresh instead of waiting.
                if (!Monitor.TryEnter(_devices)) return;
            }
            else
            {
                Monitor.Enter(_devices);
            }
            try
            {
                //Добавляем новые
                foreach (IPEndPoint device in _server.ConnectedDevices)
                {
                    // Contains(IPEndPoint) matches on address text and port, so an endpoint
                    // already listed is not added twice.
                    if ((device != null) && (!_devices.Contains(device)))
                    {
                        _devices.Add(new ConnectedDevice(device));
                        _logger.Warn("{0} подключился ({1})", device, _devices.Count);
                    }
                }

                //Отключившиеся закрываем
                for (int i = 0; i < _devices.Count; )
                {
                    ConnectedDevice device = _devices[i];
                    if (!_server.ContainsConnection(device.Endpoint))
                    {
                        // This removes by item, not by endpoint, so the list's DeviceRemoved event
                        // does not fire here and CloseConnection is not called for it.
                        _devices.Remove(device);

                        OnConnectedDeviceClose(device);

                        _logger.Warn("{0} отключился ({1})", device, _devices.Count);
                    }
                    else
                    {
                        i++;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown; the finally block still releases the
                // monitor.
                _logger.Error("{0} {1}:{2}", ex.TargetSite.Name, ex.GetType().Name, ex.Message);
            }
            finally
            {
                Monitor.Exit(_devices);
            }
        }

        private void OnConnectedDeviceClose(ConnectedDevice device)
        {
            ConnectedDeviceEventHandler handler = ConnectedDeviceClosed;

            if (handler != null)
            {
                ConnectedDeviceEventArgs arg = new ConnectedDeviceEventArgs() {Device=device};
                
                handler(this, arg);
            }
        }


        #endregion

        #region IDisposable Members

        /// <summary>
        /// Handler for CMLDevicesList.Remove(IPEndPoint): it closes the server connection for the
        /// removed endpoint before the list drops the device.
        /// </summary>
        void DeviceRemoved(DeviceRemoverEventArgs e)
        {
            if (_server != null)
            {
                _server.CloseConnection(e.Endpoint);
            }
        }

        /// <summary>
        /// Stops the server and empties the list. The list is set to null, so later ListClients
        /// calls return early.
        /// </summary>
        public void Dispose()
        {
            if (_config != null)
                _config = null;
            if (_server != null)
                _server.StopServer();
            _logger = null;
            _devices.Clear();
            _devices = null;
        }

        #endregion
    }
}
