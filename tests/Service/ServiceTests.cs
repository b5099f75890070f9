/*
 * End-to-end tests that start the real service against a freshly reset database and a fake event
 * manager, then play a device over TCP to check what the service answers and which lines it
 * forwards. Each test builds fresh state in the constructor, calls Start (optionally tweaking the
 * service before it runs), opens Device connections to a source port and exchanges binary frames.
 * Outgoing lines are read from the fake event manager in arrival order, so tests read them in the
 * order the service produces them. Timers and private fields are shortened through the running
 * service to make timeouts observable within seconds.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using NORRALIN;
using Tests.Database;
using Xunit;

namespace Tests.Service
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, which matters because they all
    /// share one database and fixed ports.
    /// </summary>
    [Collection("Andromeda")]
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Both sources are expected in the reset database; their channel and connection type show
        /// up as the second and third digits of forwarded event lines (5035 for the first source,
        /// 5044 for the second).
        /// </summary>
        const int Source1 = 18201; // channel 3, GPRS (5), no shift, ping 60
        const int Source2 = 18202; // channel 4, Ethernet (4), shift 1000, ping 30
        const uint NordGsm51 = 65541;

        /// <summary>
        /// Idc1234 is the transmitter bound to object 1234, so presenting it with another account
        /// number is refused with ZZWI.
        /// </summary>
        static readonly byte[] Idc1234 = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 };
        static readonly byte[] IdcNord = { 0x4E, 0x4F, 0x52, 0x44, 0, 0, 0, 0, 0, 0, 0, 0x1A };
        static readonly byte[] IdcNew = { 0xF0, 0xF1, 0xF2, 0xF3, 0xF4, 0xF5, 0xF6, 0xF7, 0xF8, 0xF9, 0xFA, 0xFB };

        readonly FakeEventManager _evMan;
        RunningService _service;

        public ServiceTests()
        {
            // xUnit makes a new instance per test, so every test starts from the same database
            // contents.
            AndromedaDatabase.Reset();
            _evMan = new FakeEventManager();
        }

        public void Dispose()
        {
            // Null when a test never calls Start, such as the one that only calls the stored
            // procedures.
            if (_service != null)
                _service.Dispose();
            _evMan.Dispose();
        }

        /// <summary>
        /// The hook runs on the service before it starts, so settings read at startup (such as the
        /// disconnect filter) take effect.
        /// </summary>
        void Start(Action<RunningService> beforeStart = null)
        {
            _service = new RunningService(beforeStart);
            Assert.True(_evMan.Connected.Wait(5000), "the event manager is connected");
            // The service drops device data until its messenger has seen the connection.
            var until = DateTime.Now.AddSeconds(5);
            // Polls every 50 ms for up to 5 s and does not fail on timeout; later assertions catch
            // a service that never sees the connection.
            while (!_service.EventManagerConnected && DateTime.Now < until)
                Thread.Sleep(50);
        }

        static byte[] Account(uint accnum, byte[] idc, uint hwVersion = 1)
        {
            return new ACCOUNT(accnum, 0, 2, hwVersion, 1, 512, idc).ToByteArray();
        }

        static byte[] Event(uint number, uint code, uint part, uint zone, DateTime time)
        {
            return new PANEL_EVENT(number, 3, code, part, zone, cml_time.FromDateTime(time)).ToByteArray();
        }

        static DateTime RecentSecond()
        {
            // Five minutes back and cut to whole seconds, because the forwarded stamp has second
            // resolution and tests compare it exactly with Stamp.
            DateTime t = DateTime.Now.AddMinutes(-5);
            return new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second);
        }

        static string Stamp(DateTime t)
        {
            return t.ToString("HH:mm:ss-dd/MM");
        }

        void AssertLine(string pattern)
        {
            AssertLineOf(_evMan, pattern);
        }

        /// <summary>
        /// An account reply carrying a time means the service accepted the device; refused accounts
        /// get the connection closed instead.
        /// </summary>
        Device Authenticated(int port, uint accnum, byte[] idc, uint hwVersion = 1)
        {
            var device = new Device(port);
            device.Send(Account(accnum, idc, hwVersion));
            Assert.True(ACCOUNT.FromByteArray(device.NextFrame(), true).HasTime);
            return device;
        }

        [Fact]
        public void StartListensOnEachEnabledCmlSourceAndConnectsTheEventManager()
        {
            // A source whose interface this machine lacks listens on 0.0.0.0 instead.
            AndromedaDatabase.Scalar("INSERT INTO dbo.EventSource (EventSourceTypeId, Name, Enabled, Params) VALUES ('c814715a-a83b-4ab4-b181-8e517da02f7c', 'CML GSM 3', true, 'Host=192.0.2.7;Port=18203')");
            Start();
            foreach (int port in new[] { Source1, Source2, 18203 })
            {
                using (var probe = new TcpClient())
                {
                    probe.Connect("127.0.0.1", port);
                    Assert.True(probe.Connected);
                }
            }
            // No listener on this port, so the connection is refused.
            Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", 18301));
        }

        [Fact]
        public void AcceptedAccountGetsTheTimeThenTimeAndPingCommandsAndZzwe()
        {
            Start();
            using (var device = new Device(Source1))
            {
                device.Send(Account(1234, Idc1234));

                ACCOUNT reply = ACCOUNT.FromByteArray(device.NextFrame(), true);
                // The reply time must be within -2 to 5 seconds of the test's clock.
                Assert.InRange((DateTime.Now - reply.Time.ToDateTime()).TotalSeconds, -2, 5);

                COMMAND time = COMMAND.FromByteArray(device.NextFrame(), true);
                Assert.Equal(CMLCommand.TIME, time.Command.CommandTag);
                Assert.Equal(CMLCommandType.Set, time.Command.CommandType);
                Assert.InRange((DateTime.Now - ((cml_time)time.Command.GetParam()).ToDateTime()).TotalSeconds, -2, 5);

                COMMAND ping = COMMAND.FromByteArray(device.NextFrame(), true);
                Assert.Equal(CMLCommand.PING, ping.Command.CommandTag);
                Assert.Equal(60u, (uint)ping.Command.GetParam());

                // No shift on this source, so account 1234 goes out as 18001234; ZZWE lines use
                // 5001 whatever the channel.
                AssertLine(@"5001 18001234ZZWE000000\d\d:\d\d:\d\d-\d\d/\d\d");
                // The object is stored under x'1234', so the account's digits are read as
                // hexadecimal.
                Assert.Equal(1, AndromedaDatabase.Scalar("SELECT count(*)::int FROM dbo.Object WHERE ObjectNumber = x'1234'::int AND DeviceHWVersion = 1"));
            }
        }

        [Theory]
        [InlineData(1235u, "ZZWI")] // the transmitter is bound to object 1234
        [InlineData(1236u, "ZZWH")] // the object is bound to another transmitter
        public void RefusedAccountIsReportedAndClosed(uint accnum, string code)
        {
            Start();
            using (var device = new Device(Source1))
            {
                device.Send(Account(accnum, accnum == 1235 ? Idc1234 : IdcNew));

                Assert.True(device.ClosedWithin(5000));
                // Refusals go out under 9001 with the refused account number in the tail, e.g.
                // 1235 gives 18009001ZZWI001235.
                AssertLine(string.Format(@"5001 18009001{0}00{1}\d\d:\d\d:\d\d-\d\d/\d\d", code, accnum));
            }
        }

        [Fact]
        public void UnknownObjectIsReportedAndAccepted()
        {
            Start();
            using (var device = Authenticated(Source1, 7777, IdcNew))
            {
                AssertLine(@"5001 18009001ZZWG007777\d\d:\d\d:\d\d-\d\d/\d\d");
                // Unlike a refusal, the connection stays open for at least a second.
                Assert.False(device.ClosedWithin(1000));
            }
        }

        [Fact]
        public void AccountWithoutIdcIsClosed()
        {
            Start();
            using (var device = new Device(Source1))
            {
                device.Send(new ACCOUNT(1234, 0, 2, 1, 1, 512).ToByteArray());
                Assert.True(device.ClosedWithin(5000));
            }
        }

        [Fact]
        public void PanelEventIsAcknowledgedAndForwardedWithTheSourcesShiftAndChannel()
        {
            Start();
            using (var device = Authenticated(Source2, 1234, IdcNew))
            {
                // The source's shift of 1000 turns account 1234 into 2234.
                AssertLine(@"5001 18002234ZZWE.*");
                // Drains the time and ping commands sent after acceptance, so the next frame read
                // is the event's acknowledgement.
                device.Frames(500);
                DateTime time = RecentSecond();

                device.Send(Event(41, 0x1401, 2, 0x12, time));

                EVACK ack = EVACK.FromByteArray(device.NextFrame(), true);
                Assert.Equal(41u, ack.EventNum);
                // Traced: 50 + channel 4 + Ethernet 4, then 1800, account 2234, code 1401, part
                // 002 and zone 0x12 written as 012, then the stamp.
                Assert.Equal("5044 180022341401002012" + Stamp(time), _evMan.NextLine());
            }
        }

        [Fact]
        public void NordGsmPartOfASplitObjectGoesOutAsTheMappedObject()
        {
            Start();
            using (var device = Authenticated(Source1, 1240, IdcNord, NordGsm51))
            {
                AssertLine(@"5001 18001240ZZWE.*");
                DateTime time = RecentSecond();

                device.Send(Event(7, 0x1130, 1, 5, time));

                // Part 1 of object 1240 maps to object 1241 and goes out with part 000.
                Assert.Equal("5035 180012411130000005" + Stamp(time), _evMan.NextLine());

                // A part that maps to no object goes out with its own part.
                device.Send(Event(8, 0x1130, 2, 5, time.AddSeconds(1)));

                Assert.Equal("5035 180012401130002005" + Stamp(time.AddSeconds(1)), _evMan.NextLine());
            }
        }

        [Fact]
        public void NullOutputsOfTheProceduresLeaveTheDefaults()
        {
            // No command is queued for this IDC, so both outputs come back null and the wrapper
            // must leave them at 0.
            CMLWindowsService.DBWorker.RegisterTransmitterID(7777, "F0F1F2F3F4F5F6F7F8F9FAFB", 0, 0, 0);
            CMLWindowsService.DBWorker.CMLCommandGetQueue("F0F1F2F3F4F5F6F7F8F9FAFB", out int command, out int argument);
            Assert.Equal(new[] { 0, 0 }, new[] { command, argument });
        }

        [Theory]
        [InlineData("PANEL_EVENT")]
        [InlineData("PING")]
        public void EventOrPingBeforeAccountClosesTheConnection(string packet)
        {
            Start();
            using (var device = new Device(Source1))
            {
                device.Send(packet == "PING" ? new PING(1).ToByteArray() : Event(1, 0x1401, 1, 1, RecentSecond()));
                Assert.True(device.ClosedWithin(5000));
            }
            // Nothing reaches the event manager for a device that never sent an account.
            Assert.Null(_evMan.NextLine(500));
        }

        [Fact]
        public void PingIsAcknowledgedAcksGetNoAnswerAndAnUnknownTagGetsEvnack()
        {
            Start();
            using (var device = Authenticated(Source1, 1234, Idc1234))
            {
                device.Frames(500);

                // The EVACK and EVNACK get no reply, so the first frame back must be the PING's
                // acknowledgement with event number 3.
                device.Send(new EVACK(1, CMLEventTag.COMMAND, new CMLCmdTIME(CMLCommandResult.OK)).ToByteArray(),
                            new EVNACK(2, 0x30).ToByteArray(),
                            new PING(3).ToByteArray());
                EVACK ack = EVACK.FromByteArray(device.NextFrame(), true);
                Assert.Equal(3u, ack.EventNum);
                Assert.Equal(CMLEventTag.PING, ack.EventTag);

                // A frame whose tag the service does not know; it must be answered with one EVNACK
                // and nothing after it.
                device.Send(new byte[] { 0x33, 0x01, 0x00, 0xFD });
                byte[] nack = device.NextFrame();
                Assert.Equal((byte)CMLEventTag.EVNACK, nack[0]);
                Assert.Empty(device.Frames(500));
            }
        }

        [Fact]
        public void TwoMessagesInOneReadAreBothHandled()
        {
            Start();
            using (var device = new Device(Source1))
            {
                DateTime time = RecentSecond();
                // Both frames go in one write, so the service must split one read into two
                // messages.
                device.Send(Account(1234, Idc1234), Event(5, 0x1401, 1, 3, time));

                var frames = device.Frames(1000);
                Assert.Contains(frames, f => f[0] == (byte)CMLEventTag.ACCOUNT);
                // The acknowledgement must carry event number 5.
                Assert.Contains(frames, f => f[0] == (byte)CMLEventTag.EVACK && EVACK.FromByteArray(f, true).EventNum == 5);
                AssertLine(@"5001 18001234ZZWE.*");
                Assert.Equal("5035 180012341401001003" + Stamp(time), _evMan.NextLine());
            }
        }

        [Fact]
        public void ASecondConnectionWithTheSameIdcClosesTheFirst()
        {
            Start();
            // The second connection uses another source and account but the same IDC, and only the
            // older connection is dropped.
            using (var first = Authenticated(Source1, 1234, Idc1234))
            using (var second = Authenticated(Source2, 234, Idc1234))
            {
                Assert.True(first.ClosedWithin(5000));
                Assert.False(second.ClosedWithin(1000));
            }
        }

        [Fact]
        public void ADeviceSilentPastItsPingPeriodIsClosed()
        {
            Start();
            using (var device = Authenticated(Source1, 1234, Idc1234))
            {
                // A 300 ms check and a one-second ping period make the silent device time out well
                // within 5 s.
                _service.Get<System.Timers.Timer>("m_checkConnectedDevicesTimer").Interval = 300;
                _service.Devices.Single().PingPeriodInSec = 1;

                Assert.True(device.ClosedWithin(5000));
            }
        }

        [Fact]
        public void AnObjectAwayPastTheDisconnectFilterGetsZzwf()
        {
            // The disconnect filter is set before start; once the device leaves and the filter
            // runs out, a ZZWF line follows the ZZWE.
            Start(s => s.Set("m_DisconnectFilterInterval", 1));
            _service.Get<System.Timers.Timer>("m_checkConnectedDevicesTimer").Interval = 300;
            using (Authenticated(Source1, 1234, Idc1234))
            {
                AssertLine(@"5001 18001234ZZWE.*");
            }
            AssertLine(@"5001 18001234ZZWF000000\d\d:\d\d:\d\d-\d\d/\d\d");
        }

        [Fact]
        public void QueuedCommandsGoToANordGsmDeviceOnceEach()
        {
            // Both rows use the IDC of IdcNord in hex, so they are delivered when that device logs
            // in.
            AndromedaDatabase.Scalar("INSERT INTO dbo.CMLCommandQueue (DeviceIDC, CommandType, CommandIntArg1) VALUES (@p0, 2, 1), (@p0, 3, 2)",
                "4E4F5244000000000000001A");
            Start();
            using (var device = new Device(Source1))
            {
                device.Send(Account(1240, IdcNord, NordGsm51));

                var frames = device.Frames(3000);
                // Each expected command frame must appear exactly once within 3 s, and the queue
                // rows must be gone afterwards.
                Assert.Single(frames, f => f.SequenceEqual(new CMLSettingArmAllowed(1, 3).ToByteArray()));
                Assert.Single(frames, f => f.SequenceEqual(new CMLCmdSC_ARM_DISARM(1, 1).ToByteArray()));
                Assert.Single(frames, f => f.SequenceEqual(new CMLCmdSC_ARM_DISARM(0, 2).ToByteArray()));
                Assert.Equal(0L, AndromedaDatabase.Scalar("SELECT count(*) FROM dbo.CMLCommandQueue"));
            }
        }

        [Fact]
        public void TheEventManagersNakMakesTheLineGoOutAgain()
        {
            int answers = 0;
            // The first line is refused and later ones accepted; the counter is updated
            // atomically.
            _evMan.Answer = line => Interlocked.Increment(ref answers) > 1;
            Start();
            using (Authenticated(Source1, 1234, Idc1234))
            {
                string first = _evMan.NextLine();
                Assert.StartsWith("5001 18001234ZZWE", first);
                // The refused line must arrive a second time unchanged.
                Assert.Equal(first, _evMan.NextLine());
            }
        }

        [Fact]
        public void LinesMadeWhileTheEventManagerIsDownGoOutInOrderOnceItIsBack()
        {
            Start(s => s.Set("m_DisconnectFilterInterval", 1));
            _service.Get<System.Timers.Timer>("m_checkConnectedDevicesTimer").Interval = 300;
            var a = Authenticated(Source1, 1234, Idc1234);
            var b = Authenticated(Source2, 1234, IdcNew);
            AssertLine(@"5001 18001234ZZWE.*");
            AssertLine(@"5001 18002234ZZWE.*");
            // From here the service has no event manager, so the ZZWF lines for both objects must
            // be held.
            _evMan.Dispose();

            a.Dispose();
            // The pauses space the two disconnects so the first object's ZZWF is produced before
            // the second's.
            Thread.Sleep(1500);
            b.Dispose();
            Thread.Sleep(2500);

            using (var back = new FakeEventManager())
            {
                // The service must reconnect on its own to a new fake listener and then send the
                // held lines in the order they were made.
                Assert.True(back.Connected.Wait(30000), "the service comes back to the event manager");
                AssertLineOf(back, @"5001 18001234ZZWF.*");
                AssertLineOf(back, @"5001 18002234ZZWF.*");
            }
        }

        static void AssertLineOf(FakeEventManager evMan, string pattern)
        {
            string line = evMan.NextLine();
            // The pattern is anchored at both ends; a null line (nothing arrived in time) fails
            // with the pattern and the actual value in the message.
            Assert.True(line != null && Regex.IsMatch(line, "^" + pattern + "$"), string.Format("expected {0}, got {1}", pattern, line));
        }
    }
}
