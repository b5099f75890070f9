using System;
using System.Net.Sockets;
using System.Net;
using System.Collections.Generic;
using System.Threading;

namespace CMLWindowsService
{
    /// <summary>
    /// Сетевая ошибка в обмене с сервером
    /// </summary>
    public class EvManNetworkErrorEventArgs : EventArgs
    {
        public Exception ReceivedException
        {
            get
            {
                return m_ex;
            }
        }

        /// <summary>
        /// The exception is stored as given; a null argument is not rejected.
        /// </summary>
        public EvManNetworkErrorEventArgs(Exception receivedException)
        {
            this.m_ex = receivedException;
        }

        private Exception m_ex;
    }

    /// <summary>
    /// These handlers receive only the event data and no sender, so a subscriber cannot tell which
    /// messenger raised the event.
    /// </summary>
    public delegate void EvManNetworkExceptionEventHandler(EvManNetworkErrorEventArgs e);
    public delegate void EvManNetworkConnectedEventHandler(EventArgs e);
    public delegate void EvManNetworkDisconnectedEventHandler(EventArgs e);
    public delegate void EvManNetworkConnectionFailEventHandler(EventArgs e);
    public delegate void EvManResendEventHandler(EventArgs e);
    public delegate void EvManConfirmReceiveEventHandler(EventArgs e);
    public delegate void EvManSendFailEventHandler(EventArgs e);
    public delegate void EvManDataSentEventHandler(EventArgs e);

    /// <summary>
    /// Обмен данными с центра охраны
    /// </summary>
    class EvManMessenger
    {
        /// <summary>
        /// Событие, возникающее, если в работе механизма произошла ошибка сети или общий сбой работы класса
        /// </summary>
        public event EvManNetworkExceptionEventHandler OnEvManNetworkException;

        /// <summary>
        /// Событие, возникающее после подключения к Серверу
        /// </summary>
        public event EvManNetworkConnectedEventHandler OnEvManNetworkConnected;

        /// <summary>
        /// Событие, возникающее после отключения от Сервера
        /// </summary>
        public event EvManNetworkDisconnectedEventHandler OnEvManNetworkDisconnected;

        /// <summary>
        /// Событие, возникающее, если не удалось подключиться к Серверу после настроенного времени ожидания
        /// </summary>
        public event EvManNetworkConnectionFailEventHandler OnEvManNetworkConnectionFail;

        /// <summary>
        /// Сервер сообщил, что не смог разобрать полученные данные
        /// </summary>
        public event EvManResendEventHandler OnEvManResend;

        /// <summary>
        /// Сервер подтвердил, что данные получены и обработаны успешно
        /// </summary>
        public event EvManConfirmReceiveEventHandler OnEvManConfirmReceive;

        /// <summary>
        /// Ошибка при попытке передачи данных
        /// </summary>
        public event EvManSendFailEventHandler OnEvManSendFail;

        /// <summary>
        /// Данные были успешно отправлены
        /// </summary>
        public event EvManDataSentEventHandler OnEvManDataSent;

        string m_host = String.Empty;
        int m_port = 11000;
        /// <summary>
        /// Конструктор обмена данными с центром охраны
        /// </summary>
        /// <param name="host">Сетевой адрес (доменное имя) центра охраны</param>
        /// <param name="port">Сетевой порт, используемый сторонним ПО</param>
        public EvManMessenger(string host, int port)
        {
            // Проверем, что сетевой порт находится в заданном диапазоне
            if (port < 0 || port > System.UInt16.MaxValue)
                throw new ArgumentOutOfRangeException("Сетевой порт", "Сетевой порт должен быть в промежутке 0..65535!");

            // The port is range-checked before the host is checked, so a bad port is reported even
            // when the host is also missing.
            m_port = port;

            if (String.IsNullOrEmpty(host))
                throw new ArgumentOutOfRangeException("Хост сервера", "Необходимо указать хост сервера!");

            m_host = host;

            // The socket is created here, so m_sock is never null on a constructed messenger.
            CreateSocket();
        }

        public bool Connected { get { return m_connected; } }

        /// <summary>
        /// Осуществляет попытку соединения с удаленным сервером
        /// </summary>
        public void Connect()
        {
            // На данный момент можно использовать только IPv4 на OS Microsoft
            foreach (IPAddress ip in Dns.GetHostEntry(m_host).AddressList)
            {
                // Only the first IPv4 address returned by DNS is used. If DNS returns no IPv4
                // address, the method returns without starting a connection and raises no event.
                if (ip.AddressFamily == AddressFamily.InterNetwork && !ip.IsIPv6LinkLocal && !ip.IsIPv6Multicast && !ip.IsIPv6SiteLocal)
                {
                    // Every attempt starts with a fresh 1024-byte receive buffer. After the first
                    // reply it is swapped for a 64-byte one.
                    m_byBuff = new byte[1024];
                    m_received = new List<byte>();

                    IPEndPoint _serverToConnect = new IPEndPoint(ip, m_port);
                    // A socket that a Disconnect or a failed attempt left behind cannot connect
                    // again, so each attempt starts on a new one.
                    if (m_sock == null || !m_sock.Connected)
                    {
                        m_sock?.Close();
                        CreateSocket();
                    }
                    m_sock.Blocking = false;

                    AsyncCallback _connectCallBack = new AsyncCallback(OnConnect);

                    // The socket is passed as the async state so that OnConnect and the receive
                    // callbacks work on the socket that started this attempt.
                    m_sock.BeginConnect(_serverToConnect, _connectCallBack, m_sock);

                    break;
                }
            }
        }

        /// <summary>
        /// Отключиться от сервера
        /// </summary>
        public void Disconnect()
        {
            // The flag is raised while Close runs so that receive callbacks fired by the close can
            // tell a local disconnect from a server drop.
            m_disconnecting = true;

            if (m_sock != null && m_sock.Connected)
            {
                // With zero-timeout linger set in CreateSocket, Close resets the connection at
                // once and discards unsent data. m_sock keeps pointing at the closed socket.
                m_sock.Close();
                m_byBuff = null;
            }

            m_disconnecting = false;
            // This is cleared even when the socket was not connected, so Connected reads false
            // after any call.
            m_connected = false;
        }

        /// <summary>
        /// Отправить данные центру охраны
        /// </summary>
        /// <param name="data">
        /// Отправляемые данные (сообщение)
        /// </param>
        public void SendToServer(byte[] data)
        {
            // A missing or unconnected socket is reported through OnEvManSendFail instead of an
            // exception, and the cached state is brought in line.
            if (m_sock == null || !m_sock.Connected)
            {
                m_connected = false;
                if (OnEvManSendFail != null)
                    OnEvManSendFail(new EventArgs());
                return;
            }

            try
            {
                // A null data array throws here and is treated like any other send error: the
                // connection is dropped and both failure events fire.
                m_sock.Send(data, data.Length, SocketFlags.None);
                {
                    if (OnEvManDataSent != null)
                        OnEvManDataSent(new EventArgs());
                }
            }
            catch (Exception ex)
            {
                // Кажется, сервер отвалился...
                Disconnect();
                // Disconnect runs before the events, so handlers already see Connected as false.
                if (OnEvManSendFail != null)
                    OnEvManSendFail(new EventArgs());

                if (OnEvManNetworkException != null)
                    OnEvManNetworkException(new EvManNetworkErrorEventArgs(ex));
            }
        }

        /// <summary>
        /// Создать сетевой сокет обмена данными с Сервером
        /// </summary>
        private void CreateSocket()
        {
            m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Linger on with a 0-second timeout makes Close abort the connection immediately
            // instead of waiting for pending data.
            LingerOption _lingerOption = new LingerOption(true, 0);
            m_sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, _lingerOption);
            // This allows the local address to be rebound right after a reset connection.
            m_sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        }

        /// <summary>
        /// Обработчик завершения попытки соединения с Сервером
        /// </summary>
        /// <param name="ar">
        /// Состояние соединения
        /// </param>
        private void OnConnect(IAsyncResult ar)
        {
            Socket _sock = (Socket)ar.AsyncState;

            try
            {
                // Success is judged only by the socket's Connected flag.
                if (_sock.Connected)
                {
                    // This is set before the event fires so handlers see Connected as true.
                    // Receiving is armed only after the handlers return.
                    m_connected = true;

                    // Все трали-вали, можно ставить BeginReceive
                    if(OnEvManNetworkConnected != null)
                        OnEvManNetworkConnected(new EventArgs());

                    SetupRecieveCallback(_sock);
                }
                else
                {
                    this.Disconnect(); // Инициируем переподключение
                    if (OnEvManNetworkConnectionFail != null)
                        OnEvManNetworkConnectionFail(new EventArgs());
                }
            }
            catch (Exception ex)
            {
                this.Disconnect(); // Инициируем переподключение
                if (OnEvManNetworkException != null)
                    OnEvManNetworkException(new EvManNetworkErrorEventArgs(ex));
            }
        }

        // Поставить прием данных от сервера в буфер байт
        private void SetupRecieveCallback(Socket sock)
        {
            try
            {
                AsyncCallback _recievedCallBack = new AsyncCallback(OnRecievedData);
                // m_byBuff must be non-null here. If Disconnect has cleared it, BeginReceive
                // throws and the error is reported through the catch.
                sock.BeginReceive(m_byBuff, 0, m_byBuff.Length, SocketFlags.None, _recievedCallBack, sock);
            }
            catch (Exception ex)
            {
                Disconnect();
                if (OnEvManNetworkException != null)
                    OnEvManNetworkException(new EvManNetworkErrorEventArgs(ex));
            }
        }

        /// <summary>
        /// Обработка входящих данных
        /// </summary>
        /// <param name="ar">Состояние приема данных</param>
        private void OnRecievedData(IAsyncResult ar)
        {
            try
            {
                // Такие же трали-вали с сокетами
                Socket _sock = (Socket)ar.AsyncState;

                int bytesread = 0;
                if (_sock != null)
                {
                    try
                    {
                        bytesread = _sock.EndReceive(ar); // Закончить прием данных, количество байт могут быть больше нуля,
                                                          // если сервер прислал нам инфу (обнаружение, состояние)
                        if (bytesread > 0)
                        {
                            // Only the first byte of each read is examined: ACK (0x06) confirms
                            // the last message and NAK (0x15) asks for a resend. Other bytes are
                            // ignored, and several replies arriving in one read count as one.
                            switch (m_byBuff[0])
                            {
                                case 0x06:
                                    if (OnEvManConfirmReceive != null)
                                        OnEvManConfirmReceive(new EventArgs());
                                    break;
                                case 0x15:
                                    if (OnEvManResend != null)
                                        OnEvManResend(new EventArgs());
                                    break;
                            }

                            // Тут обнуляем буфер, ставим Receive опять
                            m_byBuff = new byte[64];
                            SetupRecieveCallback(_sock);
                        }
                        else
                        {
                            // A zero-byte read means the server closed the connection, so the
                            // socket is shut down in both directions before it is closed.
                            if (_sock.RemoteEndPoint != null)
                            {
                                string _clientEndPoint = _sock.RemoteEndPoint.ToString();
                                _sock.Shutdown(SocketShutdown.Both);
                                Thread.Sleep(10);
                                _sock.Close();
                            }
                            Disconnect();
                            if(!m_disconnecting)
                                if (OnEvManNetworkDisconnected != null)
                                    OnEvManNetworkDisconnected(new EventArgs());
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while finishing the read is reported as a disconnect, not as
                        // a network exception; but a socket that a local Disconnect closed fails
                        // its pending read with ObjectDisposedException, and that is no drop.
                        Disconnect();
                        if (!(ex is ObjectDisposedException))
                            if (OnEvManNetworkDisconnected != null)
                                OnEvManNetworkDisconnected(new EventArgs());
                    }
                }
                else
                {
                    Disconnect();
                    if (!m_disconnecting)
                        if (OnEvManNetworkDisconnected != null)
                            OnEvManNetworkDisconnected(new EventArgs());
                }
            }
            catch (Exception ex)
            {
                Disconnect();
                // Такая же реакция на ошибки как и на пустые входящие данные - сервер
                // или отвалился или типа того (если, конечно, ошибка не критическая)
                if (ex is NullReferenceException || ex is ObjectDisposedException)
                {
                    if (OnEvManNetworkDisconnected != null)
                        OnEvManNetworkDisconnected(new EventArgs());
                }
                else
                {
                    if (OnEvManNetworkException != null)
                        OnEvManNetworkException(new EvManNetworkErrorEventArgs(ex));
                }
            }
        }

        private byte[] m_byBuff; // Буфер входящих данных
        private Socket m_sock; // Клиентский сокет соединения с сервером
        private List<byte> m_received;
        private bool m_connected = false; // Есть ли соединение?
        private bool m_disconnecting = false; // Происходит отключение?
    }
}
