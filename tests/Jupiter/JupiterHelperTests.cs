/*
 * Checks the Jupiter helpers one at a time, with no database or network. Covered are the converter
 * from event text to a ContactIdMessage, the message's serialized line, the parse of a 32-byte
 * notification, the CRC and the date and time text forms.
 */
using System;
using System.IO;
using AndromedaConfigDotNet;
using AndromedaEventSourceConfig;
using QuariRo.Jupiter.Common;
using QuariRo.Jupiter.Protocol;
using QuariRo.Jupiter.Protocol.Cryptography;
using Xunit;

namespace Tests.Jupiter
{
    public class JupiterHelperTests
    {
        /// <summary>
        /// Each row's date has the form that DateTimeHelper.EncodeText produces; the number after
        /// ШЛ or ПЛЗ becomes the zone, the number after РЗД becomes the part, and the part is 0
        /// when РЗД is absent.
        /// </summary>
        [Theory]
        [InlineData("d2024/05/01t12:30:00 Взлом ШЛ12 РЗД3", "E130", 3, 12)]
        [InlineData("d2024/05/01t12:30:00 Пожар ШЛ7", "E110", 0, 7)]
        [InlineData("d2024/05/01t12:30:00 Внимание Пожар ШЛ7", "E118", 0, 7)]
        [InlineData("d2024/05/01t12:30:00 Взятие РЗД2 ПЛЗ15", "R400", 2, 15)]
        public void ParseTakesTheFirstMatchingCodeTheDatePartAndZone(string text, string code, int part, int zone)
        {
            // The third row gives E118, not the E110 of the second row, so the extra word before
            // Пожар changes which code is chosen.
            ContactIdMessage message = new ContactIdConverter().Parse(text);

            Assert.Equal(code, message.EventCode);
            Assert.Equal(new DateTime(2024, 5, 1, 12, 30, 0), message.EventDate);
            Assert.Equal(part, message.PartNumber);
            Assert.Equal(zone, message.ZoneNumber);
        }

        [Fact]
        public void ParseOfATextWithoutADateThrows()
        {
            // Without the leading date the text cannot be parsed, and InvalidDataException is
            // thrown.
            Assert.Throws<InvalidDataException>(() => new ContactIdConverter().Parse("Взлом ШЛ12 РЗД3"));
        }

        [Fact]
        public void SerializeSendsSystemCodesOnChannelZeroAndOthersOnTheConfigsChannel()
        {
            // Port 18301 and the name Jupiter match the sample row; the message uses object 42,
            // part 1 and zone 5.
            var config = new EventSourceConfig("0.0.0.0", 18301, 9003, 7, 0, true, "Jupiter", string.Empty, 0) { ChannelType = ChannelType.Ethernet };
            var message = new ContactIdMessage { ObjectNumber = 42, EventCode = "E130", PartNumber = 1, ZoneNumber = 5, EventDate = new DateTime(2024, 4, 3, 12, 5, 9) };

            // The line ends in 0x14, the terminator FakeEventManager splits on, and its time part
            // 12:05:09-03/04 has EncodeContactIdText's form.
            Assert.Equal("5074 18000042E13000100512:05:09-03/04\u0014", message.Serialize(config));

            message.EventCode = ContactIdSystemEventCode.ObjectNotFound;
            // With a system code only the leading group and the code field change; object, part,
            // zone and time stay the same.
            Assert.Equal("5001 18000042ZZWJ00100512:05:09-03/04\u0014", message.Serialize(config));
        }

        [Fact]
        public void NotificationReadsFiveLittleEndianFieldsOfA32BytePacket()
        {
            // The fields sit four bytes apart at offsets 12, 16, 20, 24 and 28; bytes 0x01 and
            // 0x02 at offsets 24 and 25 read as 0x0201, which is 513.
            var packet = new byte[32];
            packet[12] = 70;
            packet[16] = 2;
            packet[20] = 1;
            packet[24] = 0x01;
            packet[25] = 0x02;
            packet[28] = 3;

            EventManagerNotification n = EventManagerNotification.Parse(packet);
            Assert.False(n.ErrorState);
            Assert.Equal(new[] { 70, 2, 1, 513, 3 }, new[] { n.DataType, n.InstanceIndex, n.CommandType, n.ObjectId, n.PartNumber });

            // A packet one byte short of 32 sets ErrorState rather than throwing.
            Assert.True(EventManagerNotification.Parse(new byte[31]).ErrorState);
        }

        [Fact]
        public void CrcIsModbusCrc16HighByteFirst()
        {
            Assert.Equal(new byte[] { 0x4B, 0x37 }, CRCHelper.Compute(System.Text.Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public void DateTimeTextForms()
        {
            var t = new DateTime(2024, 5, 1, 8, 3, 7);
            Assert.Equal("d2024/05/01t08:03:07", DateTimeHelper.EncodeText(t));
            Assert.Equal(t, DateTimeHelper.DecodeText(DateTimeHelper.EncodeText(t)));
            // The two-digit year 24 also decodes to 2024.
            Assert.Equal(t, DateTimeHelper.DecodeText("d24/05/01t08:03:07"));
            // The Contact ID form drops the year and puts the day before the month: 01/05 is 1
            // May.
            Assert.Equal("08:03:07-01/05", DateTimeHelper.EncodeContactIdText(t));
        }
    }
}
