/*
 * Runs a Windows service that accepts CML device connections on configured listeners, checks each
 * device against the database, turns its panel events into text lines marked Contact-Id and
 * forwards them to an event manager one line at a time. Startup reads the source configs, starts
 * an AndromedaEventSource per usable host and port, then creates the event-manager watchdog timer
 * and messenger; if the configs cannot be read it retries on a timer. Received bytes flow from
 * ServerNetworkEvent through ProcessCMLServerData and ProcessCMLResult into ProcessAccount,
 * ProcessPanelEvent or ProcessPing. Every outgoing line joins the queue m_eventsForEvMan, whose
 * head goes out only while m_allowSendToEvMan is set and is removed only when a receipt arrives.
 * Further timers poll sockets, close inactive devices, flush the connect and disconnect filters
 * that delay per-object system events, and push queued database commands to one hardware family.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.ServiceProcess;
using System.Diagnostics;
using Amib.Threading;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using AndromedaEventSourceConfig;
using CMLNetwork;
using NORRALIN;
using InterthreadMessaging;

namespace CMLWindowsService
{
    /// <summary>
    /// All state lives in fields set up by OnStart; the timer and network handlers read those
    /// fields on thread-pool threads, so OnStart has to run before any of them fire.
    /// </summary>
    public class CMLService : ServiceBase
    {
        /// <summary>
        /// IsNordGSM checks a device's HWVERSION against these three values. Matching devices get
        /// the part-based object lookup in ProcessPanelEvent and the queued database commands.
        /// </summary>
        private const int NordGSM51_HWVersion = 65541;
        private const int NordGSM52_HWVersion = 131077;
        private const int NordRFLAN_HWVersion = 9;

        /// <summary>
        /// Service-wide logger; messages tied to one listener go to that source's own Logger
        /// instead.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetLogger("CMLWindowsService");
        /// <summary>
        /// Fires every 500 ms and drives CheckSockets.
        /// </summary>
        private System.Timers.Timer m_checkSocketsTimer;
        /// <summary>
        /// Event-manager watchdog. Its interval switches between 5000 ms, while the service waits
        /// for an answer or a reconnect, and 10000 ms, after a disconnect or a forced teardown.
        /// </summary>
        private System.Timers.Timer m_evManTimeoutTimer;
        /// <summary>
        /// One-shot retry timer, set only while Wait5MinutesAndRestart is waiting to reload the
        /// configs.
        /// </summary>
        private System.Timers.Timer m_tmrWait5Minutes;
        private System.Timers.Timer m_checkConnectedDevicesTimer;
        /// <summary>
        /// Stopped while its own handler runs and restarted afterwards, so command pushes never
        /// overlap.
        /// </summary>
        private System.Timers.Timer m_SendCMLCommandTimer;
        /// <summary>
        /// Seconds a disconnect is held back before it is reported. With 120, a device that drops
        /// at 10:00:00 produces no disconnect event if it reconnects before 10:02:00.
        /// </summary>
        private int m_DisconnectFilterInterval = 120;
        /// <summary>
        /// Queue of encoded lines for the event manager. Index 0 is the line currently in flight;
        /// it is removed only in EvManConfirmReceive.
        /// </summary>
        private PendingEvManEvents m_eventsForEvMan;
        /// <summary>
        /// Seconds an object stays in the reconnect filter before CheckReconnectedDevice drops it.
        /// </summary>
        private int m_ReconnectFilterInterval = 5;

        /// <summary>
        /// The position of a source in this list is the serverIndex passed through the Process*
        /// methods; ServerNetworkEvent gets it with IndexOf.
        /// </summary>
        private SynchronizedCollection<AndromedaEventSource> _servers;
        private SmartThreadPool m_cmlProcessor;
        private EvManMessenger m_evManMessenger;
        /// <summary>
        /// Send gate. It opens on connect, receipt or resend, and closes after a send, a
        /// disconnect, a failed connect or DestroyEvMan, so at most one line is unacknowledged.
        /// </summary>
        private bool m_allowSendToEvMan;
        // Taken by SendToEvMan and EvManConfirmReceive, so a line goes out and closes the gate
        // before another thread can send the head again or a receipt can open the gate.
        private readonly object m_evManSendLock = new object();
        /// <summary>
        /// Object number mapped to the time it disconnected, held until it reconnects or the filter
        /// interval runs out.
        /// </summary>
        private Dictionary<uint, DateTime> m_DisconnectedDevices;
        /// <summary>
        /// Object number mapped to the time its old connection was replaced by a duplicate, so that
        /// the close of that old connection is not treated as a real disconnect.
        /// </summary>
        private Dictionary<uint, DateTime> m_ReconnectedDevices;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Only names the service; all real startup happens in OnStart.
        /// </summary>
        public CMLService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Releases only the designer container. Timers, the messenger and the servers are released
        /// in OnStop.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceBase reports this ServiceName to the service control manager.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "CMLWindowsService";
        }

        #region Onstart Onstop
        /// <summary>
        /// Builds the collections first, then the timers, then the servers. Any exception is only
        /// logged, so OnStart returns normally and the service still counts as started.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                m_cmlProcessor = new SmartThreadPool(60, 4);

                m_eventsForEvMan = new PendingEvManEvents();
                _servers = new SynchronizedCollection<AndromedaEventSource>();
                
                // Both filter dictionaries must exist before the 5-second timer starts calling
                // CheckDisconnectedDevice and CheckReconnectedDevice.
                m_DisconnectedDevices = new Dictionary<uint, DateTime>();
                m_ReconnectedDevices = new Dictionary<uint, DateTime>();
                
                // Таймер для проверки сокетов
                m_checkSocketsTimer = new System.Timers.Timer(500.0);
                // System.Timers.Timer raises Elapsed on thread-pool threads, so CheckSockets can
                // run at the same time as network events and the other timers.
                m_checkSocketsTimer.Elapsed += 
                    new System.Timers.ElapsedEventHandler(this.CheckSockets);
                m_checkSocketsTimer.Start();

                // Таймер для проверки подключенных устройств
                m_checkConnectedDevicesTimer = new System.Timers.Timer();
                // Each 5-second tick flushes both device filters and closes inactive devices.
                m_checkConnectedDevicesTimer.Interval = 5000.0;
                m_checkConnectedDevicesTimer.Elapsed +=
                    new System.Timers.ElapsedEventHandler(this.OnCheckConnectedDevicesTimerElapsed);
                m_checkConnectedDevicesTimer.Start();

                //Таймер для посылки команд и настроек
                m_SendCMLCommandTimer = new System.Timers.Timer();
                // The handler stops this timer while it works, so the real period is one second
                // plus the time the work takes.
                m_SendCMLCommandTimer.Interval = 1000.0; 
                m_SendCMLCommandTimer.Elapsed += 
                    new System.Timers.ElapsedEventHandler(this.OnSendCMLCommandTimerElapsed);
                m_SendCMLCommandTimer.Start();
                
                // Servers are created after the timers are running; until then the handlers just
                // find _servers empty.
                CreateCMLServers();
            }
            catch (Exception ex)
            {
                logger.Error("OnStart. {0} {1}: {2}", ex.TargetSite.Name, ex.GetType().ToString(), ex.Message);
            }
        }

        private void CreateCMLServers()
        {
            try
            {
                // A null result means no configs could be fetched, which is handled by the retry
                // branch at the end.
                List<EventSourceConfig> configs = AndromedaEventSourceConfigFetcher.GetConfigFromDB();
                if (configs != null)
                {
                    List<string> iplist = new List<string>();
                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if ((ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                             ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                        {
                            foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                            {
                                if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    iplist.Add(ip.Address.ToString());
                                }
                            }
                        }
                    }

                    foreach (EventSourceConfig config in configs)
                    {
                        // anotherListenerExist ends up true when no conflicting config is found,
                        // and a source is started only when it is true.
                        bool badHost = false, anotherListenerExist = false;
                        // Disabled configs are skipped entirely: no listener, no log line.
                        if (config.Enabled)
                        {
                            if (!iplist.Contains(config.Host) && config.Host != "0.0.0.0")
                            {
                                logger.Error("Интерфейс {0} больше не доступен", config.Host);
                                badHost = true;
                                // It is started on 0.0.0.0 instead, so no other source may hold
                                // that port there.
                                anotherListenerExist = configs.Count(w => ((w.Host == config.Host || w.Host == "0.0.0.0") && w.Port == config.Port && w.EventSourceId != config.EventSourceId)) == 0;
                            }
                            else
                            {
                                anotherListenerExist = configs.Count(w => (w.Host == config.Host && w.Port == config.Port && w.EventSourceId != config.EventSourceId)) == 0;
                            }

                            if (badHost)
                            {
                                logger.Warn("Запуск сервера на 0.0.0.0:{1} вместо {0}:{1}", config.Host, config.Port);
                            }

                            if (anotherListenerExist)
                            {
                                if (badHost)
                                {
                                    _servers.Add(new AndromedaEventSource(new EventSourceConfig("0.0.0.0", config.Port, config.InternalNumber, config.ChannelNum, config.ObjectNumberShift, config.Enabled, config.Name, config.Description, config.CryptoMethod)));
                                }
                                else
                                {
                                    _servers.Add(new AndromedaEventSource(config));
                                }
                                // The source just added sits at the last index. Its handlers are
                                // attached before StartServer, so events raised once it starts
                                // reach ServerNetworkEvent and ServerLogMessage.
                                _servers[_servers.Count - 1].Server.NetworkEvent +=
                                    new CMLNetworkEventEventHandler(ServerNetworkEvent);
                                _servers[_servers.Count - 1].Server.LogMessage +=
                                    new MessageEventHandler(ServerLogMessage);
                                _servers[_servers.Count - 1].Server.StartServer();
                            }
                            else
                            {
                                logger.Error("Ошибка запуска на 0.0.0.0:{1} и {0}:{1}", config.Host, config.Port);
                            }
                        }
                    }

                    // Close notifications are subscribed only after all sources exist; they feed
                    // OnConnectedDeviceClosed and through it the disconnect filter.
                    foreach (var _server in _servers)
                    {
                        _server.ConnectedDeviceClosed += this.OnConnectedDeviceClosed;
                    }

                    // The watchdog timer exists before the messenger, whose handlers stop it.
                    CreateEvManTimeoutTimer();
                    // Builds the messenger and connects straight away; lines wait in the queue
                    // until OnEvManNetworkConnected opens the gate.
                    CreateEvManMessenger();
                    logger.Info("Служба запущена");
                }
                else
                {
                    // No configs: logs and schedules another attempt.
                    Wait5MinutesAndRestart();
                }
            }
            catch
            {
                // Any exception during setup also schedules another full attempt.
                Wait5MinutesAndRestart();
            }
        }

        /// <summary>
        /// Logs the ini file path, then arms a 30000 ms timer whose handler calls CreateCMLServers
        /// again. That call can schedule yet another attempt, so the retries go on until the
        /// configs load or OnStop cancels the pending timer.
        /// </summary>
        private void Wait5MinutesAndRestart()
        {
            logger.Info(AndromedaIniFile.Instance.GetIniFile().Path);
            logger.Warn("Нет источников событий.");
            m_tmrWait5Minutes = new System.Timers.Timer(30000);
            m_tmrWait5Minutes.Elapsed += (sender, e) =>
            {
                // Elapsed repeats by default, so the timer is stopped first to make each retry a
                // single shot.
                m_tmrWait5Minutes.Stop();
                // Cleared before CreateCMLServers runs, because that call may assign a new retry
                // timer to this field and it must not be overwritten afterwards.
                m_tmrWait5Minutes = null;
                CreateCMLServers();
            };

            m_tmrWait5Minutes.Start();    
        }

        /// <summary>
        /// Stops the timers, disconnects the messenger, stops the watchdog and disposes every
        /// source. Exceptions are logged so that stopping still completes.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                if (m_tmrWait5Minutes != null)
                {
                    m_tmrWait5Minutes.Stop();
                    m_tmrWait5Minutes.Dispose();
                    m_tmrWait5Minutes = null;
                }
                if (m_checkSocketsTimer != null)
                {
                    m_checkSocketsTimer.Stop();
                    m_checkSocketsTimer.Dispose();
                    m_checkSocketsTimer = null;
                }
                // OnStart creates these anew.
                m_checkConnectedDevicesTimer?.Stop();
                m_SendCMLCommandTimer?.Stop();

                // A failing Disconnect is swallowed so that the watchdog and the servers are still
                // shut down.
                try
                {
                    if (m_evManMessenger != null && m_evManMessenger.Connected)
                    {
                        m_evManMessenger.Disconnect();
                    }
                }
                catch
                { 

                }
                // Stopped after Disconnect, so a restart of the watchdog by any disconnect handler
                // before this point is undone.
                m_evManTimeoutTimer?.Stop();

                if (_servers != null)
                {
                    // Each RemoveAt(0) shifts the remaining sources down, so index 0 is always the
                    // next one to dispose until the list is empty.
                    while (_servers.Count > 0)
                    {
                        _servers[0].Dispose();
                        _servers.RemoveAt(0);
                    }
                }

                logger.Info("Служба остановлена");
            }
            catch (Exception ex)
            {
                logger.Error("OnStop. {0} {1}: {2}", ex.TargetSite.Name, ex.GetType().ToString(), ex.Message);
            }
        }

        #endregion

        #region Evman Messenger

        /// <summary>
        /// Replaces any existing messenger with a new one. DestroyEvMan disconnects the old one,
        /// unhooks its handlers and clears the field; then a new one is built from the ini host and
        /// port, its eight handlers are attached and it connects. Startup, the watchdog, network
        /// exceptions and senders that find no messenger all call this. Queued lines are kept.
        /// </summary>
        private void CreateEvManMessenger()
        {
            try
            {
                if (m_evManMessenger != null)
                {
                    // DestroyEvMan also stops m_evManTimeoutTimer, which is why the watchdog timer
                    // must exist before the first messenger is created.
                    DestroyEvMan();
                }
                m_evManMessenger = new EvManMessenger(AndromedaIniFile.Instance.GetEvManHost(), AndromedaIniFile.Instance.GetEvManPort());
                m_evManMessenger.OnEvManConfirmReceive += EvManConfirmReceive;
                m_evManMessenger.OnEvManNetworkConnected += OnEvManNetworkConnected;
                m_evManMessenger.OnEvManNetworkConnectionFail += OnEvManNetworkConnectionFail;
                m_evManMessenger.OnEvManNetworkDisconnected += OnEvManNetworkDisconnected;
                m_evManMessenger.OnEvManNetworkException += OnEvManNetworkException;

                m_evManMessenger.OnEvManResend += OnEvManResend;
                m_evManMessenger.OnEvManDataSent += OnEvManDataSent;
                m_evManMessenger.OnEvManSendFail += OnEvManSendFail;

                // Connect comes last so the connected and connection-fail events find their
                // handlers attached.
                m_evManMessenger.Connect();
            }
            catch (Exception ex)
            {
                logger.Error("Ошибка в CreateEvManMessenger(): {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Creates the watchdog on first use, then restarts it at 5000 ms. Each call starts a fresh
        /// countdown: a send at t=0 makes it fire at t=5 s unless a receipt or another restart
        /// comes first.
        /// </summary>
        private void CreateEvManTimeoutTimer()
        {
            if (m_evManTimeoutTimer == null)
            {
                m_evManTimeoutTimer = new System.Timers.Timer();
                m_evManTimeoutTimer.Interval = 5000;
                m_evManTimeoutTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.TimeoutTimer_Elapsed);
            }

            m_evManTimeoutTimer.Stop();
            m_evManTimeoutTimer.Interval = 5000;
            m_evManTimeoutTimer.Start();
        }

        /// <summary>
        /// Runs when the watchdog expires. If there is no messenger or it is not connected, a new
        /// one is created. If it is still connected, the awaited answer never came, so the link is
        /// torn down and checked again in 10 s. Trace: a line sent at t=0 with no receipt leads to
        /// a teardown at t=5 s and a reconnect at t=15 s; the unacknowledged line is still at the
        /// head and is sent again once connected.
        /// </summary>
        private void TimeoutTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopped first because Elapsed would otherwise repeat while this handler decides what
            // to do.
            m_evManTimeoutTimer.Stop();
            if (m_evManMessenger == null || !m_evManMessenger.Connected)
            {
                CreateEvManMessenger();
            }
            else
            {
                //Останавливаем попытки отправить что-либо.
                DestroyEvMan();
                // After DestroyEvMan the messenger is null, so the next tick takes the reconnect
                // branch.
                m_evManTimeoutTimer.Interval = 10000;
                m_evManTimeoutTimer.Start();
            }
        }
        
        /// <summary>
        /// Raised by the messenger after a line went out; this closes the gate so nothing more is
        /// sent until a receipt, a resend request or a reconnect.
        /// </summary>
        void OnEvManDataSent(EventArgs e)
        {
            //Данные отправлены, до получения квитанции запрещаем отправлять события, создаем таймер ожидания квитанции.
            m_allowSendToEvMan = false;
            
            // Restarts the 5-second wait for the receipt; EvManConfirmReceive stops it.
            CreateEvManTimeoutTimer();
        }
        /// <summary>
        /// Acts only while the gate is open; it then logs and starts the 5-second watchdog, whose
        /// expiry reconnects or tears down the link.
        /// </summary>
        void OnEvManSendFail(EventArgs e)
        {
            //Начались проблемы с отправкой, создаем таймер для проверки живо ли соединение.
            if (m_allowSendToEvMan)
            {
                logger.Warn("Ошибка отправки события.");
                CreateEvManTimeoutTimer();
            }
        }
        /// <summary>
        /// The head of the queue is still the line that was sent, because only a receipt removes
        /// it, so SendToEvMan repeats that same line.
        /// </summary>
        void OnEvManResend(EventArgs e)
        {
            //Сбросили таймер и отправляем сообщение
            m_evManTimeoutTimer.Stop();
            // The NAK answers the line that was sent, so sending is allowed again.
            m_allowSendToEvMan = true;
            // Must follow the gate being opened above, or SendToEvMan would send nothing.
            SendToEvMan();
            //Заводим его дальше
            CreateEvManTimeoutTimer();
        }

        /// <summary>
        /// Any network exception rebuilds the messenger from scratch; pending lines stay queued.
        /// </summary>
        void OnEvManNetworkException(EvManNetworkErrorEventArgs e)
        {
            logger.Error("Ошибка связи с Менеджером событий: {0}", e.ReceivedException.ToString());

            CreateEvManMessenger();
        }

        /// <summary>
        /// Closes the gate and stops the watchdog before disconnecting, then unhooks all eight
        /// handlers and clears the field. Callers reach it only with a messenger and a watchdog
        /// present, since both are dereferenced here.
        /// </summary>
        private void DestroyEvMan()
        {
            m_allowSendToEvMan = false;
            m_evManTimeoutTimer.Stop();

            m_evManMessenger.Disconnect();
            m_evManMessenger.OnEvManConfirmReceive -= EvManConfirmReceive;
            m_evManMessenger.OnEvManNetworkConnected -= OnEvManNetworkConnected;
            m_evManMessenger.OnEvManNetworkConnectionFail -= OnEvManNetworkConnectionFail;
            m_evManMessenger.OnEvManNetworkDisconnected -= OnEvManNetworkDisconnected;
            m_evManMessenger.OnEvManNetworkException -= OnEvManNetworkException;
            m_evManMessenger.OnEvManResend -= OnEvManResend;
            m_evManMessenger.OnEvManDataSent -= OnEvManDataSent;
            m_evManMessenger.OnEvManSendFail -= OnEvManSendFail;
            // A null messenger makes the next watchdog tick and the next queued line call
            // CreateEvManMessenger.
            m_evManMessenger = null;

            logger.Warn("Принудительно отключен от {0}:{1}.",
                                            AndromedaIniFile.Instance.GetEvManHost(),
                                            AndromedaIniFile.Instance.GetEvManPort());
        }

        /// <summary>
        /// Closes the gate and schedules a reconnect check in 10 s; that tick sees the link is down
        /// and calls CreateEvManMessenger.
        /// </summary>
        void OnEvManNetworkDisconnected(EventArgs e)
        {
            //Менеджер событий отключился, запрещаем отправлять события.
            m_allowSendToEvMan = false;

            m_evManTimeoutTimer.Stop();
            m_evManTimeoutTimer.Interval = 10000;
            m_evManTimeoutTimer.Start();

            logger.Warn("Отключен от {0}:{1}.", 
                                            AndromedaIniFile.Instance.GetEvManHost(),
                                            AndromedaIniFile.Instance.GetEvManPort());
        }

        /// <summary>
        /// A failed connect closes the gate and retries sooner, after 5 s, through the same
        /// watchdog path.
        /// </summary>
        void OnEvManNetworkConnectionFail(EventArgs e)
        {
            m_allowSendToEvMan = false;

            logger.Warn("Ошибка подключения к {0}:{1}.",
                                            AndromedaIniFile.Instance.GetEvManHost(),
                                            AndromedaIniFile.Instance.GetEvManPort());

            m_evManTimeoutTimer.Stop();
            m_evManTimeoutTimer.Interval = 5000;
            m_evManTimeoutTimer.Start();
        }

        /// <summary>
        /// On connect the gate opens and the head of the queue goes out. Lines queued while offline
        /// then leave one per receipt.
        /// </summary>
        void OnEvManNetworkConnected(EventArgs e)
        {
            m_evManTimeoutTimer.Stop();
            m_allowSendToEvMan = true;

            logger.Info("Подключен к {0}:{1}.", 
                                            AndromedaIniFile.Instance.GetEvManHost(),
                                            AndromedaIniFile.Instance.GetEvManPort());

            SendToEvMan();
        }

        /// <summary>
        /// Completes the exchange for the head line. With the queue [A, B, C] and A in flight, a
        /// receipt leaves [B, C] and sends B; sending B closes the gate again through
        /// OnEvManDataSent.
        /// </summary>
        void EvManConfirmReceive(EventArgs e)
        {
            //Получили квитанцию
            logger.Trace("Получена квитанция");
            
            lock (m_evManSendLock)
            {
                m_evManTimeoutTimer.Stop();
                //так как пришло подтверждение - значит проблем не выявилось, разрешаем отправлять дальше.
                m_allowSendToEvMan = true;

                // With an empty queue a receipt only reopens the gate, and the next queued line is
                // sent directly by its producer.
                if (m_eventsForEvMan != null && m_eventsForEvMan.Count > 0)
                {
                    m_eventsForEvMan.RemoveAt(0);
                    SendToEvMan();
                }
            }
        }

        /// <summary>
        /// Sends the head of the queue without removing it, and only when the queue is non-empty,
        /// the messenger is connected and the gate is open. In any other case the line waits for a
        /// connect, a resend or a receipt.
        /// </summary>
        private void SendToEvMan()
        {
            lock (m_evManSendLock)
            {
                if (m_eventsForEvMan != null && m_evManMessenger.Connected && m_eventsForEvMan.Count > 0 && m_allowSendToEvMan)
                {
                    m_evManMessenger.SendToServer(m_eventsForEvMan[0]);
                }
            }
        }
        #endregion

        #region Timers
        /// <summary>
        /// Every 500 ms asks each source's server to check its sockets and each source to list its
        /// clients. The try sits inside the loop, so one failing source does not stop the others.
        /// </summary>
        private void CheckSockets(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_servers == null)
                return;
            foreach (AndromedaEventSource server in _servers)
            {
                try
                {
                    server.Server.CheckSockets();
                    server.ListClients(true);
                }
                catch (Exception ex)
                {
                    logger.Error("CheckSockets. {0} {1}: {2}", ex.TargetSite.Name, ex.GetType().ToString(), ex.Message);
                }
            }
        }

        /// <summary>
        /// Flushes the disconnect filter and the reconnect filter first, even when no servers exist
        /// yet. It then looks for a device whose IsInactive is set and closes it. The return after
        /// the first close means at most one device is dropped per 5-second tick across all
        /// sources, so three inactive devices take about 15 s to be closed.
        /// </summary>
        private void OnCheckConnectedDevicesTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            CheckDisconnectedDevice();
            CheckReconnectedDevice();
            if (_servers == null)
                return;
            foreach (AndromedaEventSource server in _servers.Where(server => server != null))
            {
                try
                {
                    foreach (ConnectedDevice device in server.Devices.Where(device => device != null && device.IsInactive))
                    {
                        // PingPeriodInSec is the timeout set in ProcessAccount from the source's
                        // ping interval.
                        logger.Warn("Устройство {0} отключено по тайм-ауту ({1} сек.).", device, device.PingPeriodInSec);
                        server.Server.CloseConnection(device.Endpoint);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("OnCheckConnectedDevicesTimerElapsed. {0} {1}: {2}",
                                                                                    ex.TargetSite.Name,
                                                                                    ex.GetType().ToString(),
                                                                                    ex.Message);
                }
            }
        }
        #endregion

        #region Network Devices events

        /// <summary>
        /// MethodImplOptions.Synchronized on an instance method locks the instance. All five filter
        /// methods share that lock, so the two dictionaries are never changed by two threads at
        /// once. Remove followed by Add refreshes the timestamp, because Add throws on a key that
        /// already exists.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void DeviceReconnected(uint objectNumber)
        {
            if (m_ReconnectedDevices.ContainsKey(objectNumber))
            {
                m_ReconnectedDevices.Remove(objectNumber);
                logger.Info("DeviceReconnected: Объект {0} удален из фильтра повторных подключений", objectNumber);
            }

            m_ReconnectedDevices.Add(objectNumber, DateTime.Now);
            logger.Info("DeviceReconnected: Объект {0} добавлен в фильтр повторных подключений", objectNumber);
        }

        /// <summary>
        /// Resolves a pending disconnect when the object comes back, with
        /// m_DisconnectFilterInterval at 120. Not in the filter: "ZZWE" is sent, stamped now.
        /// Dropped at 10:00:00 and back at 10:01:00 (60 s): no event at all, and the entry is
        /// removed. Back at 10:03:00 (180 s): "ZZWF" stamped 10:00:00 is sent, then "ZZWE" stamped
        /// now.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void DeviceConnected(uint objectNumber)
        {
            DateTime dateToRemoveDeviceFromList;
            if (!m_DisconnectedDevices.TryGetValue(objectNumber, out dateToRemoveDeviceFromList))
            {
                SendObjectSysEventToEventManager("ZZWE", objectNumber, DateTime.Now);
            }
            else
            {
                double timeAfterDisconnection = (DateTime.Now - dateToRemoveDeviceFromList).TotalSeconds;
                //Если прошло больше нужного времени. - шлем и сразу отписываем.
                if (timeAfterDisconnection > m_DisconnectFilterInterval)
                {
                    SendObjectSysEventToEventManager("ZZWF", objectNumber, dateToRemoveDeviceFromList);
                    SendObjectSysEventToEventManager("ZZWE", objectNumber, DateTime.Now);
                }
                // The entry is removed in both timing cases, so the next disconnect starts a new
                // window.
                m_DisconnectedDevices.Remove(objectNumber);

                logger.Info("DeviceConnected: Объект {0} удален из фильтра переподключений", objectNumber);
            }
        }

        /// <summary>
        /// An object in the reconnect filter is a duplicate connection being closed; its entry is
        /// used up and nothing is recorded, so replacing a duplicate creates no disconnect event.
        /// Otherwise a first disconnect is stored with the current time. A repeated disconnect
        /// inside the window keeps the original time, so the window is not extended. A repeated
        /// disconnect after the window sends "ZZWF" with the original time and clears the entry.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void DeviceDisconnected(uint objectNumber)
        {
            if (m_ReconnectedDevices.ContainsKey(objectNumber))
            {
                m_ReconnectedDevices.Remove(objectNumber);
                logger.Info("DeviceDisconnected: Объект {0} удален из фильтра повторных подключений", objectNumber);
            }
            else
            {
                DateTime dateForRemove;
                if (m_DisconnectedDevices.TryGetValue(objectNumber, out dateForRemove))
                {
                    double timeAfterDisconnection = (DateTime.Now - dateForRemove).TotalSeconds;
                    //Если прошло больше нужного времени. - шлем и сразу отписываем.
                    if (timeAfterDisconnection > m_DisconnectFilterInterval)
                    {
                        SendObjectSysEventToEventManager("ZZWF", objectNumber, dateForRemove);
                        m_DisconnectedDevices.Remove(objectNumber);
                        logger.Info("DeviceDisconnected: Объект {0} удален из фильтра переподключений", objectNumber);
                    }
                }
                else
                {
                    m_DisconnectedDevices.Add(objectNumber, DateTime.Now);
                    logger.Info("DeviceDisconnected: Объект {0} добавлен в фильтр переподключений", objectNumber);
                }
            }
        }

        /// <summary>
        /// Reports at most one overdue disconnect per 5-second tick. With three overdue entries,
        /// the last one is reported about 10 s after the first. The event still carries pair.Value,
        /// the time of the disconnect, so this delay does not shift it.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CheckDisconnectedDevice()
        {
            try
            {
                foreach (KeyValuePair<uint, DateTime> pair in m_DisconnectedDevices)
                {
                    double timeAfterDisconnection = (DateTime.Now - pair.Value).TotalSeconds;
                    //Если прошло больше нужного времени. - шлем и сразу отписываем.
                    if (timeAfterDisconnection > m_DisconnectFilterInterval)
                    {
                        SendObjectSysEventToEventManager("ZZWF", pair.Key, pair.Value);
                        m_DisconnectedDevices.Remove(pair.Key);
                        logger.Info("CheckDisconnectedDevice: Объект {0} удален из фильтра переподключений", pair.Key);
                        break; //Если удалили одного - нужно воспользоваться новым списком. 
                    }
                }
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Drops at most one reconnect-filter entry older than m_ReconnectFilterInterval per tick,
        /// sending nothing. A duplicate's close that arrives after its entry is dropped is handled
        /// by DeviceDisconnected as an ordinary disconnect.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CheckReconnectedDevice()
        {
            try
            {
                if (m_ReconnectedDevices != null)
                {
                    foreach (KeyValuePair<uint, DateTime> pair in m_ReconnectedDevices)
                    {
                        double timeAfterDisconnection = (DateTime.Now - pair.Value).TotalSeconds;
                        //Если прошло больше нужного времени. - сразу отписываем.
                        if (timeAfterDisconnection > m_ReconnectFilterInterval)
                        {
                            m_ReconnectedDevices.Remove(pair.Key);
                            logger.Info("CheckReconnectedDevice: Объект {0} удален из фильтра повторных подключений", pair.Key);
                            break; //Если удалили одного - нужно воспользоваться новым списком. 
                        }
                    }
                }
            }
            catch
            {

            }
        }

        #region Cml device messages

        /// <summary>
        /// Finds another device with the same non-empty IDC, looking through the sources in list
        /// order and taking the first match, and closes it. Trace for object n:
        /// DeviceDisconnected(n) opens or keeps a disconnect-filter entry, DeviceReconnected(n)
        /// adds a reconnect-filter entry, then the old connection is closed. If that close reaches
        /// OnConnectedDeviceClosed, DeviceDisconnected finds the reconnect entry and only removes
        /// it. The DeviceConnected call in ProcessAccount then finds a disconnect entry under 120 s
        /// old and removes it, so the swap produces no events.
        /// </summary>
        private void CloseExistingDeviceConnection(ConnectedDevice newDevice, string sID)
        {
            ConnectedDevice existingDevice = null;
            AndromedaEventSource targetEventSource = null;
            //Ищем устройства с такими же идентификаторами в списках серверов
            for (int i = 0; i < _servers.Count; i++)
            {
                AndromedaEventSource eventSource = _servers[i];
                var devices = eventSource.Devices;
                // The comparison with newDevice excludes the connection that is authenticating
                // right now.
                if (devices.Where(x => !string.IsNullOrEmpty(x.IDC) && x.IDC == sID && x != newDevice).Count() > 0)
                {
                    targetEventSource = eventSource;
                    var devices1 = eventSource.Devices;
                    existingDevice = devices1.Where(x => !string.IsNullOrEmpty(x.IDC) && x.IDC == sID && x != newDevice).First();
                    break;
                }
            }

            //Если нашли, то закрываем существующее подключение
            if (existingDevice != null)
            {
                logger.Warn("Повторное подключение.\n Существующее подключение: {0}\n Новое подключение: {1}\n Существующее подключение будет закрыто.", existingDevice, newDevice);
                // The object number uses the shift of the source holding the old device, which may
                // differ from the new device's source. ACCNUM 15 with shift 1000 gives 1015.
                uint dispowei = existingDevice.ACCNUM + targetEventSource.Config.ObjectNumberShift;
                
                //Закрытие подключения
                DeviceDisconnected(dispowei);
                DeviceReconnected(dispowei);

                targetEventSource.Server.CloseConnection(existingDevice.Endpoint);
            }
        }

        /// <summary>
        /// Ловим закрытие
        /// </summary>
        void OnConnectedDeviceClosed(object sender, ConnectedDeviceEventArgs e)
        {
            // Only closes raised by an AndromedaEventSource are tracked; devices whose ACCNUM is 0
            // never enter the filters.
            AndromedaEventSource eventsource = sender as AndromedaEventSource;
            if (eventsource != null)
            {
                if (e.Device.ACCNUM != 0)
                {
                    DeviceDisconnected(e.Device.ACCNUM + eventsource.Config.ObjectNumberShift);
                }
            }
        }

        /// <summary>
        /// Модифицировать время события.
        /// </summary>
        /// <param name="EventCode">Код события</param>
        /// <param name="datetime">Время события.</param>
        /// <returns></returns>
        private DateTime ChangeTimeByEventCode(string EventCode, DateTime datetime)
        {
            //Если код разрыв - сдвигаем на секунду назад
            if (EventCode == "E470")
            {
                // Example: an "E470" event at 12:00:05 is stamped 12:00:04.
                return datetime.AddSeconds(-1);
            }
            return datetime;
        }

        #region Send data to Evman
        /// <summary>
        /// Builds one event line and queues it. With ChannelNum 3, ChannelType.Index 2, object
        /// 1015, code "1130", part 1, zone 26 and a time of 14:07:09 on 3 March, the text is "5032
        /// 18001015113000101A14:07:09-03/03" followed by the character 0x14. Part and zone are
        /// written as three hex digits each. The object is written as six decimal digits, and
        /// values over 999999 take more digits. No year is included.
        /// </summary>
        private void SendToEventManager(uint objectNumber, string eventCode, uint partNumber, uint zoneUser, DateTime dateTime, EventSourceConfig config)
        {
            dateTime = ChangeTimeByEventCode(eventCode, dateTime);
            
            StringBuilder str = new StringBuilder();
            str.Append("5");
            str.AppendFormat("{0:00}", config.ChannelNum);
            str.AppendFormat("{0}", config.ChannelType.Index);
            str.Append(" 18"); //Всегда Contact-Id
            str.AppendFormat("{0:000000}", objectNumber);
            str.Append(eventCode);
            str.Append(partNumber.ToString("X3"));
            str.Append(zoneUser.ToString("X3"));
            str.AppendFormat("{0:00}:{1:00}:{2:00}-{3:00}/{4:00}", dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Day, dateTime.Month);
            str.Append('\x014');

            try
            {
                // Every character here is ASCII, so UTF-8 gives one byte per character. The line
                // is queued even without a messenger and waits there until a connection delivers
                // it.
                byte[] buffer = Encoding.UTF8.GetBytes(str.ToString());
                m_eventsForEvMan.Add(buffer);
                if (m_evManMessenger != null)
                {
                    logger.Info("Готово к передаче: {0}", str.ToString());
                    // The new line goes out now only if it is the head of the queue and the gate
                    // is open; otherwise it leaves in turn as receipts arrive.
                    SendToEvMan();
                }
                else
                {
                    logger.Error("SendToEventManager: Нет подключения к Менеджеру событий");
                    // No messenger exists, so one is created; it sends the queue head once
                    // OnEvManNetworkConnected fires.
                    CreateEvManMessenger();
                }
                buffer = null;
            }
            finally
            {
                str = null;
            }
        }

        private void SendToEventManager(uint objectNumber, uint eventCode, uint partNumber, uint zoneUser, DateTime dateTime, EventSourceConfig config)
        {
            // The numeric code becomes four upper-case hex digits, so 4400 becomes "1130".
            SendToEventManager(objectNumber, string.Format("{0:X4}", eventCode), partNumber, zoneUser, dateTime, config);
        }
        
        /// <summary>
        /// Отправляет системные события для разделения интервалов подключений и отключений одного оборудования.
        /// </summary>
        /// <param name="eventCode"></param>
        /// <param name="objectNumber"></param>
        private void SendObjectSysEventToEventManager(string eventCode, uint objectNumber, DateTime dateTime)
        {
            // Same layout as SendToEventManager, but with channel "00" and type "1" fixed, six
            // zeros in place of part and zone, and no time adjustment. Object 1015 with "ZZWE" at
            // 09:00:00 on 5 April gives "5001 18001015ZZWE00000009:00:00-05/04" plus 0x14.
            StringBuilder str = new StringBuilder();
            str.Append("5");
            str.AppendFormat("{0:00}", 0);
            str.AppendFormat("{0}", 1);
            str.Append(" 18"); //Всегда Contact-Id
            str.AppendFormat("{0:000000}", objectNumber);
            str.Append(eventCode);
            str.AppendFormat("{0:000000}", 0);
            str.AppendFormat("{0:00}:{1:00}:{2:00}-{3:00}/{4:00}", dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Day, dateTime.Month);
            str.Append('\x014');

            try
            {
                byte[] buffer = Encoding.UTF8.GetBytes(str.ToString());
                m_eventsForEvMan.Add(buffer);
                if (m_evManMessenger != null)
                {
                    logger.Info("Готово к передаче: {0}", str.ToString());
                    SendToEvMan();
                }
                else
                {
                    logger.Error("SendObjectSysEventToEventManager: Нет подключения к Менеджеру событий");
                    CreateEvManMessenger();
                }
                buffer = null;
            }
            finally
            {
                str = null;
            }
        }

        /// <summary>
        /// Отправляет системные события (Отсутствие связи) для источников событий
        /// </summary>
        /// <param name="config"></param>
        /// <param name="eventCode"></param>
        /// <param name="objectNumber"></param>
        /// <param name="dateTime"></param>
        private void SendEventSourceSysEventToEventManager(EventSourceConfig config, string eventCode, uint objectNumber, DateTime dateTime)
        {
            // Here the object field carries the source's InternalNumber, and the device's object
            // number fills the six-character part-and-zone slot in decimal. InternalNumber 7,
            // object 1015 and "ZZWG" at 12:00:00 on 1 February give "5001
            // 18000007ZZWG00101512:00:00-01/02" plus 0x14.
            StringBuilder str = new StringBuilder();
            str.Append("5");
            str.AppendFormat("{0:00}", 0);
            str.AppendFormat("{0}", 1);
            str.Append(" 18"); //Всегда Contact-Id
            str.AppendFormat("{0:000000}", config.InternalNumber);
            str.Append(eventCode);
            str.AppendFormat("{0:000000}", objectNumber);
            str.AppendFormat("{0:00}:{1:00}:{2:00}-{3:00}/{4:00}", dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Day, dateTime.Month);
            str.Append('\x014');
            
            try
            {
                byte[] buffer = Encoding.UTF8.GetBytes(str.ToString());
                m_eventsForEvMan.Add(buffer);
                if (m_evManMessenger != null)
                {
                    logger.Info("Готово к передаче: {0}", str.ToString());
                    SendToEvMan();
                }
                else
                {
                    logger.Error("SendEventSourceSysEventToEventManager: Нет подключения к Менеджеру событий");
                    CreateEvManMessenger();
                }
                buffer = null;
            }
            finally
            {
                str = null;
            }
        }
        #endregion

        /// <summary>
        /// Maps the database check result to accept or reject and an optional system event code.
        /// int.MinValue is logged and rejected with no code. -3 rejects with "ZZWH". -2 rejects
        /// with "ZZWI". -1 accepts but reports "ZZWG". 0 and 1 register the transmitter data and
        /// accept. Any other value, and any exception including one from the registration, rejects
        /// with no code.
        /// </summary>
        private bool CheckDeviceTransmitter(uint objectNumber, string transmitterID, uint DeviceCSN, uint DeviceHWVersion, uint DeviceSWVersion, out string systemEventCode)
        {
            systemEventCode = string.Empty;

            try
            {
                int iCheck = DBWorker.CheckDeviceTransmitter(objectNumber, transmitterID);
                switch (iCheck)
                {
                    case int.MinValue:
                        logger.Error("Ошибка при проверке передатчика. ACCOUNT: {0}", objectNumber);
                        break;
                    case -3:
                        logger.Warn("Передатчик {0} есть в базе, но за ним закреплен другой идентификатор", objectNumber);
                        systemEventCode = "ZZWH";
                        return false;
                    case -2:
                        logger.Warn("Передатчик {0}:{1} есть в базе, но он закреплен за другим объектом", objectNumber, transmitterID);
                        systemEventCode = "ZZWI";
                        return false;
                    case -1:
                        logger.Warn("Передатчика {0} нет в базе или у него другой тип оборудования", objectNumber);
                        systemEventCode = "ZZWG";
                        return true;
                    case 0:
                        DBWorker.RegisterTransmitterID(objectNumber, transmitterID, DeviceCSN, DeviceHWVersion, DeviceSWVersion);
                        return true;
                    case 1:
                        DBWorker.RegisterTransmitterID(objectNumber, transmitterID, DeviceCSN, DeviceHWVersion, DeviceSWVersion);
                        return true;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                logger.Error("CheckDeviceTransmitter. {0} {1}: {2}", e.TargetSite.Name, e.GetType().ToString(), e.Message);
            }
            return false;
        }

        /// <summary>
        /// Sets the device's inactivity timeout, requires an IDC, closes any older connection with
        /// the same IDC, checks the transmitter and then either authenticates the device or closes
        /// it. A false return makes ProcessCMLResult skip the receipt and the follow-up commands.
        /// </summary>
        private bool ProcessAccount(NORRALIN.ACCOUNT account, int serverIndex, IPEndPoint endpoint)
        {
            //Индекс указывает на источник событий (их может быть сразу несколько). Достаём источник.
            AndromedaEventSource eventsource = _servers[serverIndex];
            //Находим девайс
            ConnectedDevice connectedDevice = eventsource.Devices[endpoint];
            //Выставляем период пинга для определения активности устройства.
            if (eventsource.Config.PingInterval >= 5)
            {
                // The ping interval times 2.2, truncated: 30 gives 66 seconds. Intervals below 5,
                // including 0, get a fixed 5 seconds.
                connectedDevice.PingPeriodInSec = (int)(eventsource.Config.PingInterval * 2.2);
            }
            else
            {
                connectedDevice.PingPeriodInSec = 5;
            }
            
            if (account.HasIDC)
            {
                //закроем существующее подключение, если такое имеется
                CloseExistingDeviceConnection(connectedDevice, account.IDCAsString);
                // The object number is the account number plus the source's shift, for example 15
                // + 1000 = 1015.
                uint dispowei = account.ACCNUM + eventsource.Config.ObjectNumberShift;
                
                //Авторизуем
                string sSysEventCode;
                if (CheckDeviceTransmitter(dispowei, account.IDCAsString, account.CSN, account.HWVERSION, account.SWVERSION, out sSysEventCode))
                {
                    if (!string.IsNullOrEmpty(sSysEventCode))
                    {
                        SendEventSourceSysEventToEventManager(eventsource.Server.Config, sSysEventCode, dispowei, DateTime.Now);
                    }
                    // Stores the account data on the device; later panel events fall back to this
                    // ACCNUM and use the stored HWVERSION and IDC.
                    eventsource.Devices.Authenticate(endpoint, 
                                    account.ACCNUM,
                                    account.TYPE,
                                    account.HWVERSION,
                                    account.SWVERSION,
                                    account.BUFSIZE,
                                    account.HasIMEI ? account.IMEI : string.Empty,
                                    account.IDCAsString);

                    // Called only after authentication, so a reconnect resolves the disconnect
                    // filter only for devices that passed the check.
                    DeviceConnected(dispowei);
                }
                else
                {
                    if (!string.IsNullOrEmpty(sSysEventCode))
                    {
                        SendEventSourceSysEventToEventManager(eventsource.Server.Config, sSysEventCode, dispowei, DateTime.Now);
                    }
                    // A rejected device still gets its system event line, sent above, before its
                    // connection is closed.
                    eventsource.Server.CloseConnection(endpoint);
                    return false;
                }
            }
            else
            {
                eventsource.Logger.Error("PrcessAccount. Ошибка авторизации {0}, нет идентификатора ({1})", endpoint, account.ToShortString());
                eventsource.Server.CloseConnection(endpoint);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Works like CheckDeviceTransmitter with per-event rules. There is no -2 case, so -2 falls
        /// to the default and rejects with no code. 0 accepts without registering. 1 registers the
        /// IDC with zero CSN and versions. Exceptions reject.
        /// </summary>
        private bool CheckObjectTransmitter(uint objectNumber, string transmitterID, out string systemEventCode)
        {
            systemEventCode = string.Empty;

            try
            {
                int iCheck = DBWorker.CheckObjectTransmitter(objectNumber, transmitterID);
                switch (iCheck)
                {
                    case int.MinValue:
                        logger.Error("Ошибка при проверке объекта. OBJECTNUM: {0}", objectNumber);
                        break;
                    case -3:
                        logger.Warn("Объект {0} есть в базе, но за ним закреплен другой идентификатор передатчика", objectNumber);
                        systemEventCode = "ZZWH";
                        return false;
                    case -1:
                        logger.Warn("Объекта {0} нет в базе или у него другой тип оборудования", objectNumber);
                        systemEventCode = "ZZWG";
                        return true;
                    case 0:
                        return true;
                    case 1:
                        DBWorker.RegisterTransmitterID(objectNumber, transmitterID, 0, 0, 0);
                        return true;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                logger.Error("CheckObjectTransmitter. {0} {1}: {2}", e.TargetSite.Name, e.GetType().ToString(), e.Message);
            }
            return false;
        }

        /// <summary>
        /// Requires an authenticated device, works out the object number and event time, then
        /// either routes the event through the part lookup or checks the object against the
        /// transmitter and queues it. Rejection sends any system event and closes the connection.
        /// </summary>
        private bool ProcessPanelEvent(NORRALIN.PANEL_EVENT pe, int serverIndex, IPEndPoint endpoint)
        {
            //Индекс указывает на источник событий (их может быть сразу несколько). Достаём источник.
            AndromedaEventSource eventsource = _servers[serverIndex];
            //Находим девайс
            ConnectedDevice connectedDevice = eventsource.Devices[endpoint];

            //Если не было авторизации - закрываем соединение.
            if (!connectedDevice.Authenticated)
            {
                logger.Warn("Передача событий без авторизации. \n Подключение: {0}\n Подключение будет закрыто.", 
                                                                                                                connectedDevice);
                eventsource.Server.CloseConnection(connectedDevice.Endpoint);
                return false;
            }
            
            string sSysEventCode;

            uint dispowei;
            // A non-zero OBJECTNUM from the event wins; otherwise the device's account is used.
            // OBJECTNUM 0 with ACCNUM 15 and shift 1000 gives 1015.
            if (pe.OBJECTNUM != 0)
            {
                dispowei = pe.OBJECTNUM + eventsource.Config.ObjectNumberShift;
            }
            else
            {
                dispowei = connectedDevice.ACCNUM + eventsource.Config.ObjectNumberShift;
            }
            //Выставляем время события
            DateTime timeToSend = pe.EventTime.ToDateTime();
            // An event time in year 2000 is replaced by the device's ValidEventDateTime.
            if (timeToSend.Year == 2000)
            {
                timeToSend = connectedDevice.ValidEventDateTime;
            }
            // Keeps event times rising per device. If the last time was 10:00:00 and this event
            // says 09:59:58, it is sent as 10:00:01. No bump is applied when the last time lies 5
            // or more seconds ahead of now.
            if (timeToSend <= connectedDevice.LastEventDateTime)
            {
                if (connectedDevice.LastEventDateTime < DateTime.Now.AddSeconds(5))
                {
                    timeToSend = connectedDevice.LastEventDateTime.AddSeconds(1);
                }
            }
            // Stored whether or not a bump happened, so the next event is compared with the time
            // actually sent.
            connectedDevice.LastEventDateTime = timeToSend;
            
            int iObjectNumberByPart;
            int iIntPart;

            // The part lookup runs only for the IsNordGSM family, non-zero parts and codes other
            // than these two values.
            if (IsNordGSM(connectedDevice.HWVERSION) && pe.PART != 0 && pe.CODE != 13136 && pe.CODE != 4944)
            {
                // The part's two hex digits are read back as decimal: PART 0x12 becomes 12. A part
                // whose hex form contains a letter, such as 0x1A, makes Convert.ToInt32 throw
                // FormatException out of this method.
                iIntPart = Convert.ToInt32(pe.PART.ToString("X2"));
                //Да. Это точно int, нужно только для вызова.
                int iObjNum = Convert.ToInt32(dispowei.ToString(), 16);
                // The object number's decimal digits are read as hex, so 1015 becomes 0x1015,
                // which is 4117.
                DBWorker.GetObjectNumberAsPart(out iObjectNumberByPart, connectedDevice.IDC, iObjNum, iIntPart);

                if (iObjectNumberByPart > 0)
                {
                    // Reverses the conversion: 4117 is written as hex "1015" and read as decimal
                    // 1015. The event is then queued with part 0.
                    iObjectNumberByPart = Convert.ToInt32(iObjectNumberByPart.ToString("X"));
                    SendToEventManager((uint)iObjectNumberByPart, pe.CODE, 0, pe.ZONEUSER, timeToSend, eventsource.Server.Config);
                    // This path returns before CheckObjectTransmitter, so events mapped through a
                    // part skip the object check and its system events.
                    return true;
                }
            }

            if (CheckObjectTransmitter(dispowei, connectedDevice.IDC, out sSysEventCode))
            {
                if (!string.IsNullOrEmpty(sSysEventCode))
                {
                    SendEventSourceSysEventToEventManager(eventsource.Server.Config, sSysEventCode, dispowei, DateTime.Now);
                }
                // The numeric code overload turns pe.CODE into four hex digits.
                SendToEventManager(dispowei, pe.CODE, pe.PART, pe.ZONEUSER, timeToSend, eventsource.Server.Config);
            }
            else
            {
                if (!string.IsNullOrEmpty(sSysEventCode))
                {
                    SendEventSourceSysEventToEventManager(eventsource.Server.Config, sSysEventCode, dispowei, DateTime.Now);
                }
                eventsource.Server.CloseConnection(connectedDevice.Endpoint);
                return false;
            }

            return true;
        }

        /// <summary>
        /// A ping from a device that has not authenticated closes its connection, and no receipt is
        /// sent.
        /// </summary>
        private bool ProcessPing(AndromedaEventSource eventSource, ConnectedDevice device)
        {
            if (!device.Authenticated)
            {
                logger.Warn("Передача пингов без авторизации. \n Подключение: {0}\n Подключение будет закрыто.",
                                                                                                                device);
                eventSource.Server.CloseConnection(device.Endpoint);
                return false;
            }
            return true;
        }

        private void ProcessCMLServerData(int serverIndex, IPEndPoint endpoint, byte[] input)
        {
            // While the event manager is not connected, received data is not processed at all, so
            // no receipt goes back to the device.
            if (m_evManMessenger == null || !m_evManMessenger.Connected)
                return;
            //Индекс указывает на источник событий (их может быть сразу несколько). Достаём источник.
            AndromedaEventSource eventsource = _servers[serverIndex];
            //Находим девайс и сразу проверяем.
            ConnectedDevice connectedDevice = eventsource.Devices[endpoint];

            // Data from an endpoint missing from the source's device list closes that connection.
            if (connectedDevice == null)
            {
                logger.Warn("Подключение {0} не найдено в списке устройств.", endpoint.ToString());
                eventsource.Server.CloseConnection(endpoint);
                return;
            }

            //Обработка данных посылки устройства.
            List<CMLProcessResult> results = connectedDevice.ProcessCMLData(input);

            //Вывод количества полученных сообщений
            eventsource.Logger.Info("{0} количество полученных сообщений: {1}", endpoint, results.Count);

            // Results are handled in the order ProcessCMLData returned them, each on its own.
            foreach (CMLProcessResult result in results)
            {
                ProcessCMLResult(result, serverIndex, endpoint);
            }
        }

        /// <summary>
        /// On success, LastActivity is refreshed and the event details are dispatched by type. A
        /// false return from a handler ends processing before the receipt. A failed result is
        /// logged but still gets its ResultBytes sent. After an account result, the time and ping
        /// commands follow the receipt.
        /// </summary>
        private void ProcessCMLResult(CMLProcessResult cmlResult, int serverIndex, IPEndPoint endpoint)
        {
            //Индекс указывает на источник событий (их может быть сразу несколько). Достаём источник.
            AndromedaEventSource eventsource = _servers[serverIndex];
            //Находим девайс
            ConnectedDevice device = eventsource.Devices[endpoint];
            if (cmlResult.Success) 
            {
                //Обновление активности
                device.LastActivity = DateTime.Now;

                eventsource.Logger.Info("{0} {1}", device.Endpoint, cmlResult.Message);

                //Если детали событий не пусты - нужно обработать.
                if (cmlResult.EventDetails != null)
                {
                    if (cmlResult.EventDetails is NORRALIN.ACCOUNT)
                    {
                        if (!ProcessAccount((NORRALIN.ACCOUNT)cmlResult.EventDetails, serverIndex, endpoint))
                            return;
                    }

                    if (cmlResult.EventDetails is NORRALIN.PANEL_EVENT)
                    {
                        if (!ProcessPanelEvent((NORRALIN.PANEL_EVENT)cmlResult.EventDetails, serverIndex, endpoint))
                            return;
                    }

                    if (cmlResult.EventDetails is NORRALIN.PING)
                    {
                        if (!ProcessPing(eventsource, device))
                            return;
                    }

                }
            }
            else
            {
                eventsource.Logger.Error(string.Format("Ошибка! {0}: {1}", endpoint, cmlResult.Message));
            }

            //Отправка квитанции
            if (cmlResult.ResultBytes.Length > 0)
            {
                eventsource.Server.SendToClient(endpoint, cmlResult.ResultBytes);
            }

            //Отправка комманд
            if (cmlResult.EventDetails is NORRALIN.ACCOUNT)
            {
                SendCommandsAfterAccount(eventsource, endpoint);
            }
        }

        /// <summary>
        /// Sends two commands after an account: a time sync numbered 1 with the current time, and,
        /// when PingInterval is above 0, a ping setting numbered 2. Each send has its own try, so a
        /// failed time sync does not block the ping setting.
        /// </summary>
        private void SendCommandsAfterAccount(AndromedaEventSource eventSource, IPEndPoint endpoint)
        {
            //Синхронизация времени
            try
            {
                NORRALIN.COMMAND command = new NORRALIN.COMMAND(1, NORRALIN.cml_time.FromDateTime(DateTime.Now), new NORRALIN.CMLCmdTIME(NORRALIN.CMLCommandType.CMD_ANY, NORRALIN.cml_time.FromDateTime(DateTime.Now)));
                byte[] bout = command.ToByteArray();
                //Сразу ложим на отправку
                eventSource.Server.SendToClient(endpoint, bout);
                logger.Info("С {0} синхронизировано время", endpoint);
            }
            catch (Exception e)
            {
                logger.Error("Ошибка синхронизации времени с {0}: {1}", endpoint, e);
            }

            //Запрос регулярного тест-контоля.
            if (eventSource.Config.PingInterval > 0)
            {
                try
                {
                    NORRALIN.COMMAND command = new NORRALIN.COMMAND(2, NORRALIN.cml_time.FromDateTime(DateTime.Now), new NORRALIN.CMLCmdPING(NORRALIN.CMLCommandType.CMD_ANY, eventSource.Config.PingInterval));
                    byte[] bout = command.ToByteArray();
                    //Сразу ложим на отправку
                    eventSource.Server.SendToClient(endpoint, bout);
                    logger.Info("Для {0} установлен PING {1} сек.", endpoint, eventSource.Config.PingInterval);
                }
                catch (Exception e)
                {
                    logger.Error("Ошибка установки PING для {0}: {1}", endpoint, e);
                }
            }
        }

        #endregion

        #endregion

        #region Network Server events

        /// <summary>
        /// Finds the source owning the sending server; if several match, the last one wins. Error
        /// messages include the exception's method, type and text, and other messages only their
        /// text; both are written at Error level.
        /// </summary>
        private void ServerLogMessage(object sender, MessageEventArgs e)
        {
            CMLServer server = (CMLServer)sender;
            AndromedaEventSource eventSource = null;

            for (int i = 0; i < _servers.Count; i++)
            {
                AndromedaEventSource es = _servers[i];
                if (es.Server.Equals(server))
                {
                    eventSource = es;
                }    
            }
            
            if (e.Type == MessageType.Error)
            {
                // For MessageType.Error this reads e.Exception and its TargetSite.
                eventSource.Logger.Error("ServerLogMessage. {0} {1}: {2} {3}", e.Exception.TargetSite.Name, e.Exception.GetType().ToString(), e.Exception.Message, e.Message);
            }
            else
            {
                eventSource.Logger.Error("ServerLogMessage. {0}", e.Message);
            }
        }

        /// <summary>
        /// Finds the single source whose Server is the sender; zero or several matches throw inside
        /// Single, which is logged and the event dropped. With no sources eventSource stays null
        /// and the event is ignored. ClosedConnection needs nothing here, since closes reach
        /// OnConnectedDeviceClosed.
        /// </summary>
        private void ServerNetworkEvent(object sender, CMLNetworkEventEventArgs e)
        {
            AndromedaEventSource eventSource = null; ;
            CMLServer server = null;
            try
            {
                server = (CMLServer)sender;
                if (_servers.Count > 0)
                 {
                    eventSource = _servers.Single(x=>x.Server == server); 
                 }
            }
            catch (Exception ex)
            {
                logger.Error("CMLService::ServerNetworkEvent, исключение {0}", ex);
                return;
            }
            if (eventSource != null)
            {
                switch (e.EventType)
                {
                    case CMLNetworkEvent.ClosedConnection:
                        break;
                    case CMLNetworkEvent.ServerStarted:
                    case CMLNetworkEvent.ServerStopped:
                    case CMLNetworkEvent.EstablishedConnection:
                    case CMLNetworkEvent.BrokenConnection:
                        eventSource.ListClients(false);
                        // Lists clients for all four event types, then logs start and stop at Info
                        // level and broken connections at Error level, with the endpoint when
                        // present and the message otherwise. EstablishedConnection only lists
                        // clients.
                        if (e.EventType == CMLNetworkEvent.ServerStarted)
                            eventSource.Logger.Info("Сервер {0}:{1} запущен", server.ServerIP, server.Port);
                        else
                            if (e.EventType == CMLNetworkEvent.ServerStopped)
                            eventSource.Logger.Info("Сервер {0}:{1} остановлен", server.ServerIP, server.Port);
                        else
                            if (e.EventType == CMLNetworkEvent.BrokenConnection)
                            if (e.EndPoint != null)
                            {
                                eventSource.Logger.Error("ServerNetworkEvent. {0} {1}:{2}", e.EventType.ToString(),
                                    (e.EndPoint as IPEndPoint).Address, (e.EndPoint as IPEndPoint).Port);
                            }
                            else
                            {
                                eventSource.Logger.Error("ServerNetworkEvent. {0} {1}", e.EventType.ToString(),
                                   e.Message);
                            }
                        break;
                    case CMLNetworkEvent.DataReceived:
                        if (e.HasByteData && e.EndPoint != null)
                        {
                            // IndexOf gives the position used as serverIndex by the Process*
                            // methods.
                            ProcessCMLServerData(_servers.IndexOf(eventSource), (e.EndPoint as IPEndPoint), e.ByteData);
                        }
                        break;
                    default:
                        // Any other event type lists the clients and is logged as an error.
                        eventSource.ListClients(false);
                        if (e.EndPoint != null)
                        {
                            eventSource.Logger.Error("ServerNetworkEvent. {0} {1}:{2}", e.EventType.ToString(), (e.EndPoint as IPEndPoint).Address, (e.EndPoint as IPEndPoint).Port);
                        }
                        else
                        {
                            eventSource.Logger.Error("ServerNetworkEvent. {0} {1}", e.EventType.ToString(), e.Message);
                        }
                        break;
                }
            }
        }

        #endregion

        /// <summary>
        /// True only for the three hardware versions declared at the top of the class.
        /// </summary>
        private bool IsNordGSM(uint deviceHWVersion)
        {
            switch (deviceHWVersion)
            {
                case NordGSM51_HWVersion:
                    return true;
                case NordGSM52_HWVersion:
                    return true;
                case NordRFLAN_HWVersion:
                    return true;
            }
            return false;
        }

        private void SendSettingArmAllowed(CMLNetwork.CMLServer Server, ConnectedDevice device, int CMLCommandArg, NLog.Logger logger)
        {
            try
            {
                // The argument from the database queue is cast to byte before it is packed into
                // the setting.
                NORRALIN.CMLSettingArmAllowed command = new NORRALIN.CMLSettingArmAllowed(1, (byte)CMLCommandArg);
                byte[] bout = command.ToByteArray();
                Server.SendToClient(device.Endpoint, bout);
                logger.Info("На {0} отправлена настройка задолженности ({1})", device, CMLCommandArg);
            }
            catch (Exception e)
            {
                logger.Error("Ошибка отправки настройки задолженности на {0}: {1}", device, e);
            }
        }

        private void SendCommandArmDisarm(CMLNetwork.CMLServer Server, ConnectedDevice device, int CMLCommandType, int CMLCommandArg, NLog.Logger logger)
        {
            try
            {
                // Queue command 2 becomes command type 1. Any other value, in practice 3 from
                // SendCommandOrSetting, becomes 0. The database argument is passed through
                // unchanged.
                if (CMLCommandType == 2)
                {
                    CMLCommandType = 1;
                }
                else
                {
                    CMLCommandType = 0;
                }
                NORRALIN.CMLCmdSC_ARM_DISARM command = new NORRALIN.CMLCmdSC_ARM_DISARM((uint)CMLCommandType, (uint)CMLCommandArg);
                byte[] bout = command.ToByteArray();
                Server.SendToClient(device.Endpoint, bout);
                logger.Info("На {0} отправлено взятие / снятие ({1})", device, CMLCommandArg);
            }
            catch (Exception e)
            {
                logger.Error("Ошибка отправки взятия / снятия на {0}: {1}", device, e);
            }
        }

        /// <summary>
        /// Reads the next queued command for the device's IDC. 0 means nothing is queued, 1 sends
        /// the arm-allowed setting, 2 and 3 send arm or disarm, and other values are ignored.
        /// Devices outside the IsNordGSM family return early.
        /// </summary>
        private void SendCommandOrSetting(CMLNetwork.CMLServer Server, ConnectedDevice device, NLog.Logger logger)
        {
            try
            {
                if (!IsNordGSM(device.HWVERSION))
                {
                    return;
                }
                int iCMLCommand;
                int iCMLCommandArg;
                DBWorker.CMLCommandGetQueue(device.IDC, out iCMLCommand, out iCMLCommandArg);
                if (iCMLCommand == 0)
                {
                    return;
                }
                if (iCMLCommand == 1)
                {
                    SendSettingArmAllowed(Server, device, iCMLCommandArg, logger);
                }
                if ((iCMLCommand == 2) || (iCMLCommand == 3))
                {
                    SendCommandArmDisarm(Server, device, iCMLCommand, iCMLCommandArg, logger);
                }
            }
            catch (Exception e)
            {
                logger.Error("Ошибка отправки команды на {0}: {1}", device, e);
            }
        }

        /// <summary>
        /// Pushes queued commands to every matching device on every source. The timer is stopped
        /// while this runs and restarted in finally, so ticks never overlap. When _servers is null
        /// the handler returns before stopping, and the timer keeps ticking.
        /// </summary>
        private void OnSendCMLCommandTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_servers == null)
                return;
            m_SendCMLCommandTimer.Stop();
            try
            {
                foreach (AndromedaEventSource server in _servers.Where(server => server != null))
                {
                    try
                    {
                        // Each source has its own try, so one failing source does not stop command
                        // delivery for the others.
                        foreach (ConnectedDevice device in server.Devices.Where(device => device != null && IsNordGSM(device.HWVERSION)))
                        {
                            SendCommandOrSetting(server.Server, device, server.Logger);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("OnSendCMLCommandTimerElapsed. {0} {1}: {2}", ex.TargetSite.Name, ex.GetType().ToString(), ex.Message);
                    }
                }
            }
            finally
            {
                m_SendCMLCommandTimer.Start();
            }
        }
    }
}
