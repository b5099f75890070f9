/*
 * Runs the socket side of a CML source. StartServer opens the listener and an accept thread. Each
 * accepted socket goes into _connections under its remote endpoint and gets a reader thread. Every
 * removal passes through Drop, so a connection is reported closed or broken once. _connections is
 * the only shared state and is locked on each access. Handler exceptions are caught and logged so
 * that no subscriber can end a server thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AndromedaEventSourceConfig;
using InterthreadMessaging;

namespace CMLNetwork
{
    /// <summary>
    /// TCP server of one CML event source: listens on the config's host and port and reports each
    /// connection's life and data through NetworkEvent. Each connection is read by a thread of its
    /// own, so EstablishedConnection comes first and DataReceived events of a connection keep their
    /// order. The code names a crypto method but no cipher: the master key is kept and bytes go out
    /// as they are.
    /// </summary>
    public class CMLServer
    {
        /// <summary>
        /// Keyed by remote endpoint, so a new socket from the same endpoint replaces the entry of
        /// the old one.
        /// </summary>
        private readonly Dictionary<IPEndPoint, Socket> _connections = new Dictionary<IPEndPoint, Socket>();
        private readonly string _masterKey;
        /// <summary>
        /// Passed to TcpListener.Start as the length of the queue of pending connections.
        /// </summary>
        private readonly int _backlog;
        private TcpListener _listener;

        public event CMLNetworkEventEventHandler NetworkEvent;
        public event MessageEventHandler LogMessage;

        public CMLServer(EventSourceConfig config, string masterKey, int backlog)
        {
            Config = config;
            _masterKey = masterKey;
            _backlog = backlog;
        }

        public EventSourceConfig Config { get; private set; }

        public string ServerIP { get { return Config.Host; } }

        public int Port { get { return Config.Port; } }

        /// <summary>
        /// The endpoints of the open connections.
        /// </summary>
        public List<IPEndPoint> ConnectedDevices
        {
            // Returns a copy made under the lock, so callers can close connections while they
            // iterate over it.
            get { lock (_connections) return _connections.Keys.ToList(); }
        }

        public void StartServer()
        {
            try
            {
                _listener = new TcpListener(Config.LocalEndPoint);
                // Set before Start binds the socket, so the address can be bound again soon after
                // a stop.
                _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _listener.Start(_backlog);
                // The listener is handed to the thread as its state, so AcceptLoop can later tell
                // whether it is still the current one.
                new Thread(AcceptLoop) { IsBackground = true, Name = "CMLServer accept " + Port }.Start(_listener);
                Raise(CMLNetworkEvent.ServerStarted, null, string.Format("{0}:{1}", ServerIP, Port), null);
            }
            catch (Exception ex)
            {
                // On failure ServerStarted is not raised; the error is only logged.
                OnLogMessage(new MessageEventArgs(ex, string.Format("Не удалось запустить сервер {0}:{1}", ServerIP, Port)));
            }
        }

        public void StopServer()
        {
            TcpListener listener = _listener;
            // Cleared before Stop, so the accept failure that Stop causes is seen in AcceptLoop as
            // a stop and not logged, and a second StopServer returns at once.
            _listener = null;
            if (listener == null)
                return;
            listener.Stop();
            // Each close raises its ClosedConnection before ServerStopped is raised.
            foreach (IPEndPoint endPoint in ConnectedDevices)
                CloseConnection(endPoint);
            Raise(CMLNetworkEvent.ServerStopped, null, string.Format("{0}:{1}", ServerIP, Port), null);
        }

        /// <summary>
        /// Drops the connections that the peer has closed: readable with nothing to read.
        /// </summary>
        public void CheckSockets()
        {
            foreach (IPEndPoint endPoint in ConnectedDevices)
            {
                Socket socket = Find(endPoint);
                try
                {
                    // Poll with a zero timeout does not block; a readable socket with no bytes
                    // waiting means the peer has closed.
                    if (socket != null && socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0)
                        Drop(endPoint, CMLNetworkEvent.ClosedConnection, "Соединение закрыто клиентом");
                }
                catch (Exception ex)
                {
                    // An exception here, such as on a socket already closed, is reported as a
                    // broken connection.
                    Drop(endPoint, CMLNetworkEvent.BrokenConnection, ex.Message);
                }
            }
        }

        public bool ContainsConnection(IPEndPoint endPoint)
        {
            return Find(endPoint) != null;
        }

        public void CloseConnection(IPEndPoint endPoint)
        {
            Drop(endPoint, CMLNetworkEvent.ClosedConnection, "Соединение закрыто сервером");
        }

        public void SendToClient(IPEndPoint endPoint, byte[] data)
        {
            Socket socket = Find(endPoint);
            if (socket == null)
                return;
            try
            {
                // Locking the socket keeps two concurrent sends to one connection from
                // interleaving their bytes; receives take no lock.
                lock (socket)
                {
                    socket.Send(data);
                }
            }
            catch (Exception ex)
            {
                OnLogMessage(new MessageEventArgs(ex, string.Format("Ошибка отправки на {0}", endPoint)));
                // A failed send closes the connection after logging it.
                Drop(endPoint, CMLNetworkEvent.BrokenConnection, ex.Message);
            }
        }

        private void AcceptLoop(object state)
        {
            var listener = (TcpListener)state;
            while (true)
            {
                Socket socket;
                try
                {
                    socket = listener.AcceptSocket();
                }
                catch (Exception ex)
                {
                    // AcceptSocket throws once the listener is stopped; it is logged only when
                    // this listener is still current, that is, when it failed without StopServer.
                    if (_listener == listener)
                        OnLogMessage(new MessageEventArgs(ex, string.Format("Сервер {0}:{1} перестал принимать соединения", ServerIP, Port)));
                    return;
                }
                var endPoint = (IPEndPoint)socket.RemoteEndPoint;
                lock (_connections)
                {
                    _connections[endPoint] = socket;
                }
                Raise(CMLNetworkEvent.EstablishedConnection, endPoint, null, null);
                new Thread(() => ReadLoop(endPoint, socket)) { IsBackground = true, Name = "CMLServer " + endPoint }.Start();
            }
        }

        private void ReadLoop(IPEndPoint endPoint, Socket socket)
        {
            // TCP keeps no message boundaries, so one DataReceived may carry part of a message or
            // several messages, at most 8192 bytes.
            var buffer = new byte[8192];
            while (true)
            {
                int read;
                try
                {
                    read = socket.Receive(buffer);
                }
                catch (Exception ex)
                {
                    Drop(endPoint, CMLNetworkEvent.BrokenConnection, ex.Message);
                    return;
                }
                // Receive returns 0 only when the peer has shut down its side in an orderly way.
                if (read == 0)
                {
                    Drop(endPoint, CMLNetworkEvent.ClosedConnection, "Соединение закрыто клиентом");
                    return;
                }
                // A reader whose socket was removed or replaced under the same endpoint stops
                // without raising data.
                if (Find(endPoint) != socket)
                    return;
                var data = new byte[read];
                // The buffer is reused by the next Receive, so handlers get their own array sized
                // to the bytes read, e.g. 100 bytes read gives a 100-byte array.
                Array.Copy(buffer, data, read);
                Raise(CMLNetworkEvent.DataReceived, endPoint, null, data);
            }
        }

        private Socket Find(IPEndPoint endPoint)
        {
            Socket socket;
            lock (_connections)
            {
                return _connections.TryGetValue(endPoint, out socket) ? socket : null;
            }
        }

        /// <summary>
        /// Removes and closes the connection; only the caller that removed it reports it.
        /// </summary>
        private void Drop(IPEndPoint endPoint, CMLNetworkEvent eventType, string message)
        {
            Socket socket = Find(endPoint);
            lock (_connections)
            {
                // When several threads drop the same endpoint at once, only the one whose Remove
                // succeeds goes on to close the socket and report.
                if (socket == null || !_connections.Remove(endPoint))
                    return;
            }
            try
            {
                // Shutdown throws on a socket that is already disconnected; that is ignored so
                // Close still runs.
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
            }
            socket.Close();
            // Raised outside the lock, so handlers may call back into the server.
            Raise(eventType, endPoint, message, null);
        }

        private void Raise(CMLNetworkEvent eventType, IPEndPoint endPoint, string message, byte[] data)
        {
            // Copied to a local so that an unsubscribe on another thread between the check and the
            // call cannot leave a null delegate.
            CMLNetworkEventEventHandler handler = NetworkEvent;
            if (handler == null)
                return;
            try
            {
                // Runs on the thread that raised it: the accept thread, a reader thread, or the
                // caller's.
                handler(this, new CMLNetworkEventEventArgs(eventType, endPoint, message, data));
            }
            catch (Exception ex)
            {
                OnLogMessage(new MessageEventArgs(ex, string.Format("Ошибка обработки события {0} {1}", eventType, endPoint)));
            }
        }

        private void OnLogMessage(MessageEventArgs e)
        {
            MessageEventHandler handler = LogMessage;
            if (handler == null)
                return;
            try
            {
                handler(this, e);
            }
            catch (Exception)
            {
                // A failing log handler must not end the server's threads.
            }
        }
    }
}
