/*
 * Gives service tests the three ends of the running system: a listener standing in for the event
 * manager, the service itself started in-process, and a TCP client standing in for a device. The
 * event manager side splits incoming bytes into lines at 0x14 and replies to each line with one
 * byte, while the device side reads frames up to END 0xFD. RunningService reaches the service's
 * protected start and stop methods and its private fields by reflection, so the field names passed
 * to Set and Get must match CMLService's.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using AndromedaEventSourceConfig;
using CMLWindowsService;

namespace Tests.Service
{
    /// <summary>
    /// Plays the centre's event manager: collects each Contact ID line and answers ACK, or NAK where
    /// Answer says so.
    /// </summary>
    public sealed class FakeEventManager : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        /// <summary>
        /// Filled by the Serve threads and drained by NextLine; the lines of one connection keep
        /// their arrival order.
        /// </summary>
        public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
        /// <summary>
        /// Set on the first accepted connection and never reset.
        /// </summary>
        public readonly ManualResetEventSlim Connected = new ManualResetEventSlim();
        /// <summary>
        /// Called on a Serve thread for each line, where returning false sends NAK; a test may
        /// replace it at any time.
        /// </summary>
        public Func<string, bool> Answer = line => true;

        public FakeEventManager()
        {
            // ReuseAddress lets each test bind the port again right after the previous test's
            // listener has stopped.
            _listener = new TcpListener(IPAddress.Loopback, AndromedaIniFile.Instance.GetEvManPort());
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public string NextLine(int timeoutMs = 5000)
        {
            string line;
            // Returns null when no line arrives within the timeout.
            return Lines.TryTake(out line, timeoutMs) ? line : null;
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    // Throws once Dispose stops the listener, and the empty catch then ends this
                    // loop.
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_clients) _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    Connected.Set();
                }
            }
            catch (Exception)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                var line = new List<byte>();
                int b;
                while ((b = stream.ReadByte()) >= 0)
                {
                    // The bytes up to 0x14 form one line, and 0x14 itself is not kept.
                    if (b != 0x14)
                    {
                        line.Add((byte)b);
                        continue;
                    }
                    string text = Encoding.UTF8.GetString(line.ToArray());
                    line.Clear();
                    // The line is queued before the reply byte is written, so a test can see it
                    // before the service gets its answer.
                    Lines.Add(text);
                    // Writes 0x06 (ACK) or 0x15 (NAK), as Answer decides.
                    stream.WriteByte(Answer(text) ? (byte)0x06 : (byte)0x15);
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            // Closing the clients ends their Serve loops, since ReadByte then fails or returns -1.
            lock (_clients) _clients.ForEach(c => c.Close());
        }
    }

    /// <summary>
    /// The service, started and stopped as Program's /console switch does it.
    /// </summary>
    public sealed class RunningService : IDisposable
    {
        public readonly CMLService Service = new CMLService();

        /// <summary>
        /// beforeStart runs before OnStart, so it can set private fields that the start then uses.
        /// </summary>
        public RunningService(Action<RunningService> beforeStart = null)
        {
            if (beforeStart != null)
                beforeStart(this);
            // The empty argument array is wrapped so that it is passed as OnStart's single
            // string[] parameter.
            Invoke("OnStart", new object[] { new string[] { } });
        }

        public void Set(string field, object value)
        {
            // Looks up a private instance field of CMLService by its exact name.
            typeof(CMLService).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Service, value);
        }

        public T Get<T>(string field)
        {
            return (T)typeof(CMLService).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Service);
        }

        public bool EventManagerConnected
        {
            get
            {
                // False while there is no messenger; otherwise the messenger's Connected property,
                // read by reflection.
                object messenger = Get<object>("m_evManMessenger");
                return messenger != null && (bool)messenger.GetType().GetProperty("Connected").GetValue(messenger);
            }
        }

        /// <summary>The connected devices of every event source.</summary>
        public List<ConnectedDevice> Devices
        {
            get
            {
                // Flattens each server's Devices list into one list, a snapshot taken at the
                // moment it is read.
                return Get<IEnumerable>("_servers").Cast<object>()
                    .SelectMany(s => (CMLDevicesList)s.GetType().GetProperty("Devices").GetValue(s))
                    .ToList();
            }
        }

        private void Invoke(string method, object[] args)
        {
            // Looked up on ServiceBase, where OnStart and OnStop are declared; Invoke still runs
            // CMLService's overrides.
            typeof(ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Service, args);
        }

        /// <summary>
        /// After OnStop a real process ends; here the timers that OnStop leaves running are stopped
        /// too, so that this instance does not reach the next test's event manager.
        /// </summary>
        public void Dispose()
        {
            Invoke("OnStop", null);
            Thread.Sleep(300);
            // Timers that are null are skipped.
            foreach (string timer in new[] { "m_evManTimeoutTimer", "m_checkConnectedDevicesTimer", "m_SendCMLCommandTimer", "m_checkSocketsTimer" })
            {
                var t = Get<System.Timers.Timer>(timer);
                if (t != null)
                    t.Stop();
            }
        }
    }

    /// <summary>
    /// Plays a GSM communicator: sends CML packets and reads the server's frames, each ending in END.
    /// </summary>
    public sealed class Device : IDisposable
    {
        private readonly TcpClient _client = new TcpClient();
        private readonly NetworkStream _stream;
        public bool Closed { get; private set; }

        public Device(int port)
        {
            _client.Connect(IPAddress.Loopback, port);
            _stream = _client.GetStream();
        }

        public void Send(params byte[][] packets)
        {
            // All packets go out in one write, so the server may receive several of them in one
            // read.
            byte[] all = packets.SelectMany(p => p).ToArray();
            _stream.Write(all, 0, all.Length);
        }

        /// <summary>The next frame as sent (stuffed, with END), or null on timeout or close.</summary>
        public byte[] NextFrame(int timeoutMs = 5000)
        {
            var frame = new List<byte>();
            // A read that waits longer than this throws IOException, which is returned as null
            // with Closed left false.
            _client.ReceiveTimeout = timeoutMs;
            try
            {
                while (true)
                {
                    int b = _stream.ReadByte();
                    if (b < 0)
                    {
                        // -1 means the server closed the connection; Closed stays true from then
                        // on.
                        Closed = true;
                        return null;
                    }
                    frame.Add((byte)b);
                    // Bytes are kept as received, still stuffed, with END as the last byte.
                    if (b == 0xFD)
                        return frame.ToArray();
                }
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>The frames that come within the time, until the server closes or goes quiet.</summary>
        public List<byte[]> Frames(int quietMs)
        {
            // quietMs applies to each frame, so the whole call can take longer; a partial frame
            // cut off by the timeout is dropped.
            var frames = new List<byte[]>();
            byte[] frame;
            while ((frame = NextFrame(quietMs)) != null)
                frames.Add(frame);
            return frames;
        }

        /// <summary>True when the server closes the connection within the time.</summary>
        public bool ClosedWithin(int timeoutMs)
        {
            // Frames read while waiting are thrown away.
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!Closed && DateTime.Now < until)
                NextFrame(200);
            return Closed;
        }

        public void Dispose()
        {
            _client.Close();
        }
    }
}
