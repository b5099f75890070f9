/*
 * Round-trips the CML packet types through ToByteArray and FromByteArray and checks each field
 * that is read back. It also compares setting and arm/disarm commands to fixed frames, and checks
 * byte stuffing and the cutting of a buffer into messages. Every frame ends in the END byte 0xFD;
 * stuffing replaces 0xFD and 0x7D inside the data with two-byte escapes.
 */
using System;
using System.Linq;
using GalteVio;
using NORRALIN;
using Xunit;

namespace Tests.Packets
{
    public class PacketTests
    {
        /// <summary>
        /// Twelve bytes that IDCAsString renders back as uppercase hex with no separators.
        /// </summary>
        static readonly byte[] Idc = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x99, 0xAA, 0xBB, 0xCC };

        [Fact]
        public void AccountWithIdcAndImeiRoundTrips()
        {
            // HWVERSION 65541 is above 65535, so the field must hold more than 16 bits to come
            // back unchanged.
            var sent = new ACCOUNT(1234, 42, 2, 65541, 7, 512, "356938035643809", Idc);
            var got = ACCOUNT.FromByteArray(sent.ToByteArray(), true);

            Assert.Equal(1234u, got.ACCNUM);
            Assert.Equal(42u, got.CSN);
            Assert.Equal(2u, got.TYPE);
            Assert.Equal(65541u, got.HWVERSION);
            Assert.Equal(7u, got.SWVERSION);
            Assert.Equal(512u, got.BUFSIZE);
            Assert.Equal("356938035643809", got.IMEI);
            Assert.Equal("112233445566778899AABBCC", got.IDCAsString);
            // An account built with an IDC and an IMEI carries no time.
            Assert.False(got.HasTime);
        }

        [Fact]
        public void TimeOnlyAccountReplyRoundTrips()
        {
            var now = new DateTime(2024, 5, 1, 12, 30, 15);
            // The time-only constructor produces an account with a time and no IDC, whose
            // IDCAsString is empty.
            var got = ACCOUNT.FromByteArray(new ACCOUNT(now, false).ToByteArray(), true);

            Assert.True(got.HasTime);
            Assert.False(got.HasIDC);
            Assert.Equal("", got.IDCAsString);
            Assert.Equal(now, got.Time.ToDateTime());
        }

        /// <summary>
        /// Both 0 and a nonzero object number must come back as sent.
        /// </summary>
        [Theory]
        [InlineData(0u)]
        [InlineData(4321u)]
        public void PanelEventRoundTripsWithAndWithoutObjectNumber(uint objectNumber)
        {
            var time = cml_time.FromDateTime(new DateTime(2024, 5, 1, 8, 0, 0));
            var got = PANEL_EVENT.FromByteArray(new PANEL_EVENT(300, 3, 0x1401, 2, 0x12, objectNumber, time).ToByteArray(), true);

            Assert.Equal(300u, got.EventNum);
            Assert.Equal(3u, got.TYPE);
            Assert.Equal(0x1401u, got.CODE);
            Assert.Equal(2u, got.PART);
            Assert.Equal(0x12u, got.ZONEUSER);
            Assert.Equal(objectNumber, got.OBJECTNUM);
            // Times are compared by their Seconds value.
            Assert.Equal(time.Seconds, got.EventTime.Seconds);
        }

        [Fact]
        public void PingEvackAndEvnackRoundTrip()
        {
            Assert.Equal(77u, PING.FromByteArray(new PING(77).ToByteArray(), true).EventNum);

            // 0x1FD has the END value 0xFD as its low byte, and it still comes back intact.
            var ack = EVACK.FromByteArray(new EVACK(0x1FD, CMLEventTag.PING).ToByteArray(), true);
            Assert.Equal(0x1FDu, ack.EventNum);
            Assert.Equal(CMLEventTag.PING, ack.EventTag);

            // A command acknowledgement without a value reports HasValue false; the one below adds
            // a time value, which GetValue returns as a cml_time.
            var cmdAck = EVACK.FromByteArray(new EVACK(9, CMLEventTag.COMMAND, new CMLCmdTIME(CMLCommandResult.OK)).ToByteArray(), true);
            Assert.Equal(CMLEventTag.COMMAND, cmdAck.EventTag);
            Assert.Equal(CMLCommand.TIME, cmdAck.Command.CommandTag);
            Assert.Equal(CMLCommandResult.OK, cmdAck.Command.CommandResult);
            Assert.False(cmdAck.Command.HasValue);

            var time = cml_time.FromDateTime(new DateTime(2024, 5, 1, 12, 0, 0));
            var timeAck = EVACK.FromByteArray(new EVACK(9, CMLEventTag.COMMAND, new CMLCmdTIME(CMLCommandResult.OK, time)).ToByteArray(), true);
            Assert.Equal(time.Seconds, ((cml_time)timeAck.Command.GetValue()).Seconds);

            var nack = EVNACK.FromByteArray(new EVNACK(5, 0x30).ToByteArray(), true);
            Assert.Equal(5u, nack.EventNum);
            Assert.Equal(0x30, nack.UnknownTag);
        }

        [Fact]
        public void CommandCarryingTimeGoesOutAsParam()
        {
            var time = cml_time.FromDateTime(new DateTime(2024, 5, 1, 12, 0, 0));
            // Sent with CMD_ANY and a time, the command is read back as Set, with the time as its
            // parameter.
            var got = COMMAND.FromByteArray(new COMMAND(1, time, new CMLCmdTIME(CMLCommandType.CMD_ANY, time)).ToByteArray(), true);

            Assert.Equal(1u, got.EventNum);
            Assert.Equal(CMLCommand.TIME, got.Command.CommandTag);
            Assert.Equal(CMLCommandType.Set, got.Command.CommandType);
            Assert.True(got.Command.HasParam);
            Assert.Equal(time.Seconds, ((cml_time)got.Command.GetParam()).Seconds);
        }

        [Fact]
        public void CommandCarryingPingGoesOutAsParam()
        {
            var time = cml_time.FromDateTime(new DateTime(2024, 5, 1, 12, 0, 0));
            // A ping interval of 90 goes out as a uint parameter.
            var got = COMMAND.FromByteArray(new COMMAND(2, time, new CMLCmdPING(CMLCommandType.CMD_ANY, 90)).ToByteArray(), true);

            Assert.Equal(2u, got.EventNum);
            Assert.Equal(CMLCommand.PING, got.Command.CommandTag);
            Assert.True(got.Command.HasParam);
            Assert.Equal(90u, (uint)got.Command.GetParam());
        }

        [Fact]
        public void SettingAndArmDisarmFrames()
        {
            // Compared byte for byte with fixed frames; both frames end in 0xFD.
            Assert.Equal(new byte[] { 0x10, 0x0C, 0x01, 0x01, 0x02, 0x08, 0x05, 0x28, 0x03, 0x00, 0x01, 0x03, 0x0A, 0x00, 0xFD },
                new CMLSettingArmAllowed(1, CMLSettingArmAllowed.ARM_DISALLOWED_DEBT).ToByteArray());

            Assert.Equal(new byte[] { 0x0F, 0x13, 0x01, 0x01, 0x03, 0x3C, 0x0E, 0x00, 0x01, 0xFF, 0x01, 0x09,
                                      0x01, 0x01, 0x02, 0x02, 0x01, 0xFF, 0x03, 0x01, 0x01, 0xFD },
                new CMLCmdSC_ARM_DISARM(1, 2).ToByteArray());
        }

        [Fact]
        public void AnUnknownFieldTagThrowsEvnackException()
        {
            // PANEL_EVENT with event number 6 and then a field tag that no packet knows
            byte[] frame = { 0x46, 0x06, 0x01, 0x01, 0x06, 0x30, 0x01, 0x00, 0xFD };

            // With false as the second argument, the unknown tag 0x30 raises EVNACKException
            // carrying that tag and the frame's event number 6.
            var ex = Assert.Throws<EVNACKException>(() => PANEL_EVENT.FromByteArray(frame, false));
            Assert.Equal(0x30, ex.UnknownTag);
            Assert.Equal(6u, ex.EventNum);
        }
    }

    public class FramingTests
    {
        [Fact]
        public void ByteStuffingEscapesEndAndEscBothWays()
        {
            byte[] data = { 0x01, 0xFD, 0x7D, 0x5E, 0x5D };
            byte[] stuffed = ByteStaffing.ProcessForSending(data);

            // Worked example: 0xFD becomes 0x7D 0x5E and 0x7D becomes 0x7D 0x5D, while 0x5E and
            // 0x5D alone stay as they are; unstuffing gives the input back.
            Assert.Equal(new byte[] { 0x01, 0x7D, 0x5E, 0x7D, 0x5D, 0x5E, 0x5D }, stuffed);
            Assert.Equal(data, ByteStaffing.ProcessAfterReceive(stuffed));
        }

        [Fact]
        public void TwoMessagesInOneBufferAreCutApart()
        {
            byte[] longData = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
            // A 200-byte body with its length written by ProcessLengthForSending, followed by a
            // PING, stands for two messages arriving in one read.
            byte[] first = new byte[] { 0x46 }.Concat(CMLLengthProcessor.ProcessLengthForSending(200)).Concat(longData).Concat(new byte[] { 0xFD }).ToArray();
            byte[] second = new PING(3).ToByteArray();
            byte[] buffer = first.Concat(second).ToArray();

            // offset is 3 for this message and 2 for the PING below; either way offset + length
            // ends at the message's END, so the rest of the buffer starts at the next message.
            ByteStaffing.ProcessForProtocolMessageStartLength(buffer, out int offset, out int length);
            Assert.Equal(3, offset);
            Assert.Equal(first.Length, offset + length);

            ByteStaffing.ProcessForProtocolMessageStartLength(buffer.Skip(offset + length).ToArray(), out offset, out length);
            Assert.Equal(2, offset);
            Assert.Equal(second.Length, offset + length);

            // A lone tag byte, with no length and no END, gives length 0.
            ByteStaffing.ProcessForProtocolMessageStartLength(new byte[] { 0x46 }, out offset, out length);
            Assert.Equal(0, length);
        }
    }
}
