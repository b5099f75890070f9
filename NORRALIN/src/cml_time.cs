/*
 * Holds a timestamp as whole seconds since 1970-01-01 00:00:00, plus optional milliseconds, and
 * converts it to and from DateTime and bytes. FromByteArray decodes four bytes of seconds and,
 * when more bytes follow, milliseconds. ToByteArray emits milliseconds only when they are
 * non-zero, so a time with zero milliseconds serializes as seconds alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NORRALIN
{
    public class cml_time
    {
        private UInt32 m_seconds;
        private UInt16 m_milliseconds;

        public UInt16 Milliseconds
        {
            get { return m_milliseconds; }
        }

        public UInt32 Seconds
        {
            get { return m_seconds; }
        }

        public cml_time(UInt32 seconds)
        {
            m_milliseconds = 0;
            m_seconds = seconds;
        }

        public cml_time(UInt32 seconds, UInt16 milliseconds)
        {
            m_milliseconds = milliseconds;
            m_seconds = seconds;
        }

        public static cml_time FromDateTime(DateTime input, bool useMilliseconds)
        {
            DateTime dStart = DateTime.Parse("1970-01-01 00:00:00.000");
            // Dates before the epoch clamp to the epoch, which keeps the unsigned seconds from
            // going negative.
            if (input < dStart)
            {
                input = dStart;
            }
            if (useMilliseconds)
            {
                TimeSpan ts = input - dStart;
                // The seconds are truncated and the milliseconds come from the DateTime itself.
                // For an input 1.75 s after the epoch, this gives seconds 1 and milliseconds 750.
                return new cml_time((UInt32)ts.TotalSeconds, (UInt16)input.Millisecond);
            }
            return new cml_time((UInt32)(input - dStart).TotalSeconds);
        }

        /// <summary>
        /// Same as the two-argument form with useMilliseconds false: milliseconds stay zero.
        /// </summary>
        public static cml_time FromDateTime(DateTime input)
        {
            DateTime dStart = DateTime.Parse("1970-01-01 00:00:00.000");
            if (input < dStart)
            {
                input = dStart;
            }
            return new cml_time((UInt32)(input - dStart).TotalSeconds);
        }

        public static cml_time FromByteArray(byte[] input)
        {

            byte[] bMslTmp = new byte[4];
            byte[] bSclTmp = new byte[4];

            // Up to four bytes become the seconds, zero-padded. A two-byte input still decodes
            // through the remaining zero bytes.
            for (int i = 0; i < 4; i++)
            {
                if (i < input.Length)
                {
                    bSclTmp[i] = input[i];
                }
            }

            if (input.Length <= 4)
            {
                return new cml_time(BitConverter.ToUInt32(bSclTmp, 0));
            }
            else
            {
                // Bytes from index 4 onward go into a four-byte buffer, of which only the first
                // two are read as milliseconds. A six-byte input therefore yields seconds from
                // bytes 0 to 3 and milliseconds from bytes 4 and 5.
                for (int i = 4; i < input.Length; i++)
                {
                    bMslTmp[i - 4] = input[i];
                }
                return new cml_time(BitConverter.ToUInt32(bSclTmp, 0), BitConverter.ToUInt16(bMslTmp, 0));
            }
        }

        public byte[] ToByteArray()
        {
            List<byte> outpByte = new List<byte>();
            // Zero milliseconds cannot be told apart from none, so that case produces the
            // seconds-only form.
            if (m_milliseconds > 0)
            {
                byte[] tmpSec = new byte[4];
                int cnt = 0;
                foreach (byte b in CMLByteConverter.GetBytes(m_seconds))
                {
                    tmpSec[cnt++] = b;
                }
                outpByte.AddRange(tmpSec);
                outpByte.AddRange(CMLByteConverter.GetBytes(m_milliseconds));
            }
            else
            {
                outpByte.AddRange(CMLByteConverter.GetBytes(m_seconds));
            }

            return outpByte.ToArray();
        }

        /// <summary>
        /// Rebuilds the time from the seconds only. Milliseconds are dropped.
        /// </summary>
        public DateTime ToDateTime()
        {
            DateTime t = DateTime.Parse("1970-01-01 00:00:00.000");
            t = t.AddSeconds(m_seconds);
            return t;
        }
    }
}
