// Stand-in for the monitoring centre's event manager (stubs/EventManager): listens on Andromeda.ini's
// Event Server Port on 127.0.0.1, prints each line that ends in 0x14 and answers it with ACK (0x06),
// or with NAK (0x15) when it is not a Contact ID line of the form that the CML service builds.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using AndromedaEventSourceConfig;

namespace EventManagerStandIn
{
    static class Program
    {
        // 5, channel, channel type, " 18", object, code, part and zone (or an object number), HH:mm:ss-dd/MM
        static readonly Regex ContactIdLine = new Regex(@"^5\d{2,3}\d 18\d{6,}[0-9A-Z]{4}[0-9A-F]{6,}\d{2}:\d{2}:\d{2}-\d{2}/\d{2}$");

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : AndromedaIniFile.Instance.GetEvManPort();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Event manager stand-in on 127.0.0.1:{0}", port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            Console.WriteLine("{0} connected", client.Client.RemoteEndPoint);
            using (client)
            {
                NetworkStream stream = client.GetStream();
                var line = new List<byte>();
                int b;
                try
                {
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        if (b != 0x14)
                        {
                            line.Add((byte)b);
                            continue;
                        }
                        string text = Encoding.UTF8.GetString(line.ToArray());
                        line.Clear();
                        bool ok = ContactIdLine.IsMatch(text);
                        Console.WriteLine("{0} {1} {2}", DateTime.Now.ToString("HH:mm:ss"), ok ? "ACK" : "NAK", text);
                        stream.WriteByte(ok ? (byte)0x06 : (byte)0x15);
                    }
                }
                catch (System.IO.IOException)
                {
                }
            }
            Console.WriteLine("disconnected");
        }
    }
}
