/*
 * Represents the PING event packet that carries an event number. ToByteArray wraps the number as
 * field 1 inside a block tagged PING, byte-stuffs it and appends END. FromByteArray optionally
 * removes the stuffing first, then takes the data that follows the first byte equal to 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalteVio;

namespace NORRALIN
{
    public struct PING : ICMLPacket
    {
        private UInt32 m_eventNum;

        public UInt32 EventNum
        {
            get { return m_eventNum; }
        }

        public PING(UInt32 eventNum)
        {
            m_eventNum = eventNum;
        }


        public static PING FromByteArray(byte[] input, bool bMakeByteStaffing)
        {
            try
            {
                if (bMakeByteStaffing)
                {
                    input = ByteStaffing.ProcessAfterReceive(input);
                }
                // Both the loop and IndexOf locate the first byte equal to 1 in the packet.
                int dataStartIndex = -1;
                foreach (byte b in input)
                {
                    if (b == 1)
                    {
                        dataStartIndex = Array.IndexOf(input, b);
                        break;
                    }
                }
                if (dataStartIndex >= 0)
                {
                    // Skips the tag and the length. A length byte above 127 is taken to mean one
                    // more length byte, so the data starts three bytes after the tag instead of
                    // two.
                    dataStartIndex += input[dataStartIndex + 1] > 127 ? 3 : 2;
                }
                if (dataStartIndex >= 0)
                {
                    byte[] byteEvNum = new byte[4];
                    // Copies everything from the data start up to, but not including, the last
                    // byte (the END marker) into a four-byte buffer. The number is then read in
                    // host byte order.
                    for (int i = dataStartIndex; i < input.Length - 1; i++)
                    {
                        byteEvNum[i - dataStartIndex] = input[i];
                    }
                    return new PING(BitConverter.ToUInt32(byteEvNum, 0));
                }
                else 
                {
                    // Reached when no byte equal to 1 is found at all.
                    throw new Exception("Не найден тэг номера события!");
                }
            }
            catch
            {
                throw;
            }
        }

        public byte[] ToByteArray()
        {
            List<byte> comm = new List<byte>();

            byte[] evNum = CMLByteConverter.GetBytes(m_eventNum);

            comm.AddRange(evNum);

            foreach (byte b in CMLLengthProcessor.ProcessLengthForSending(evNum.Length))
            {
                comm.Insert(0, b);
            }
            // Field tag 1 is placed in front of the event number's length, so the field reads 1,
            // length, number.
            comm.Insert(0, 1); //команда-тэг ping
            comm.InsertRange(0, CMLLengthProcessor.ProcessLengthForSending(comm.Count));
            comm.Insert(0, (byte)CMLEventTag.PING); //тэг операции фиксирования событий

            //ByteStaffing делается в последнюю очередь!
            List<byte> commandForSending = new List<byte>();
            commandForSending.AddRange(ByteStaffing.ProcessForSending(comm.ToArray()));
            // END goes after stuffing so it is not escaped.
            commandForSending.Add(ByteStaffing.END); //EOP
            
            return commandForSending.ToArray();
        }

        public override string ToString()
        {
            return String.Format("PING, Event number = {0}", m_eventNum);
        }

    }
}
