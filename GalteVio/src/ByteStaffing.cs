using System.Collections.Generic;

namespace GalteVio
{
    /// <summary>
    /// Byte stuffing for framed links: END marks a frame boundary, so it and ESC never appear raw
    /// inside an encoded payload.
    /// </summary>
    public static class ByteStaffing
    {
        public const byte END = 0xfd;
        public const byte ESC = 0x7d;
        public const byte STEND = 0x5e;
        public const byte STESC = 0x5d;

        /// <summary>
        /// Each END or ESC grows the output by one byte, so the output is at most twice the input;
        /// {0x01, 0xfd, 0x7d} becomes {0x01, 0x7d, 0x5e, 0x7d, 0x5d}.
        /// </summary>
        public static byte[] ProcessForSending(byte[] input)
        {
            List<byte> updateData = new List<byte>();
            foreach (byte b in input)
            {
                switch (b)
                {
                    case ESC:
                        updateData.Add(ESC);
                        updateData.Add(STESC);
                        break;
                    case END:
                        updateData.Add(ESC);
                        updateData.Add(STEND);
                        break;
                    default:
                        updateData.Add(b);
                        break;
                }
            }
            return updateData.ToArray();
        }
        public static byte[] ProcessAfterReceive(byte[] input)
        {
            List<byte> updateData = new List<byte>();
            // Set after an ESC byte so the following byte is read as an escape code rather than as
            // data.
            bool b_check_next = false;
            foreach (byte b in input)
            {
                switch (b)
                {
                    // Outside an escape sequence, STEND is ordinary data and is kept as is.
                    case STEND:
                        if (b_check_next)
                        {
                            updateData.Add(END);
                            b_check_next = false;
                        }
                        else
                        {
                            updateData.Add(STEND);
                        }
                        break;
                    case STESC:
                        if (b_check_next)
                        {
                            updateData.Add(ESC);
                            b_check_next = false;
                        }
                        else
                        {
                            updateData.Add(STESC);
                        }
                        break;
                    // ESC itself is dropped; only the byte after it decides what gets written.
                    case ESC:
                        b_check_next = true;
                        break;
                    default:
                        updateData.Add(b);
                        break;
                }
            }
            return updateData.ToArray();
        }

        /// <summary>
        /// For a buffer whose stuffing is already removed and that starts with a message (tag,
        /// length in one byte, or two when the first is above 127, data, END): offset is where the
        /// data starts and length is the data length plus the END byte. A buffer too short for a
        /// header gives length 0.
        /// </summary>
        public static void ProcessForProtocolMessageStartLength(byte[] input, out int offset, out int length)
        {
            offset = 0;
            length = 0;
            if (input == null || input.Length < 2)
                return;
            if (input[1] > 127)
            {
                if (input.Length < 3)
                    return;
                offset = 3;
                length = (input[1] & 0x7f) + input[2] * 128 + 1;
            }
            else
            {
                offset = 2;
                length = input[1] + 1;
            }
        }
    }
}
