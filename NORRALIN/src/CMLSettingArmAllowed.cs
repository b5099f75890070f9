/*
 * Builds a complete message that sets the security group's ARM_ALLOWED setting to a given byte and
 * then saves it; the constants name four such values. ToByteArray builds the packet from the
 * inside out: first the setting block, then a length and the SECURITY id, then a length and the
 * SET code with SAVE after it, then a header and an outer length under the SETTING tag. It then
 * byte-stuffs the result and appends END.
 */
using System;
using System.Collections.Generic;
using NORRALIN;
using GalteVio;

namespace NORRALIN
{
    public struct CMLSettingArmAllowed
    {
        public const byte ARM_ALLOWED = 0;
        public const byte ARM_PAYMENT_NAG = 1;
        public const byte ARM_WARN_DEBT = 2;
        public const byte ARM_DISALLOWED_DEBT = 3;

        byte m_Value;
        uint m_EventNum;
        public CMLSettingArmAllowed(uint eventNum, byte ArmAllowedValue)
        {
            m_EventNum = eventNum;
            m_Value = ArmAllowedValue;
        }

        public byte[] ToByteArray()
        {
            List<byte> packet = new List<byte>();

            // Setting structure
            packet.Add((byte)NORRALINSetting.ARM_ALLOWED);
            packet.Add(0x01);
            packet.Add(m_Value);

            // Each length is worked out from the bytes built so far and then put in front, so it
            // never counts itself; here it covers the 3 setting bytes.
            packet.InsertRange(0, CMLLengthProcessor.ProcessLengthForSending(packet.Count));
            packet.Insert(0, (byte)NORRALINSetting.SECURITY);

            // NORRALIN structure
            packet.InsertRange(0, CMLLengthProcessor.ProcessLengthForSending(packet.Count));
            packet.Insert(0, (byte)NORRALINSettingOperationType.SET);
            // SAVE and 0x00 are added after the SET-level length has been put in front, so that
            // length does not count them.
            packet.Add((byte)NORRALINSettingOperationType.SAVE);
            packet.Add(0x00);
            packet.Insert(0, 0x02);
            packet.Insert(0, 0x01);
            packet.Insert(0, 0x01);
            // This outer length covers everything after it, from the header bytes through the
            // trailing 0x00.
            packet.InsertRange(0, CMLLengthProcessor.ProcessLengthForSending(packet.Count));
            packet.Insert(0, (byte)CMLEventTag.SETTING);

            List<byte> bytes = new List<byte>();
            bytes.AddRange(ByteStaffing.ProcessForSending(packet.ToArray()));
            // END is appended after stuffing, so it marks the end of the message.
            bytes.Add(ByteStaffing.END);

            return bytes.ToArray();
        }
    }
}
