/*
 * Builds the outgoing arm/disarm command packet for an object part as nested tagged blocks,
 * wrapped from the inside out. Innermost are three one-byte fields: the part number, a fixed 255
 * and the arm/disarm value. These are then wrapped under tag 1 with a length, preceded by a
 * 0/1/255 field, and wrapped under the SC_ARM_DISARM tag. A 1/1/3 field goes in front, the whole
 * is wrapped under the COMMAND event tag, and finally the packet is byte-stuffed and terminated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalteVio;

namespace NORRALIN
{
    /// <summary>
    /// SC_ARM_DISARM - set command for `arm/disarm system`
    /// Команда `Постановка/снятие с охраны объекта`
    /// </summary>
    public struct CMLCmdSC_ARM_DISARM
    {
        private UInt32 m_PartNumber;
        private UInt32 m_ArmDisarm;
        #region public

        
        /// <summary>
        /// Both values are later cast to a single byte. In the default unchecked context this keeps
        /// only the low eight bits, so a part number of 300 is sent as 44.
        /// </summary>
        public CMLCmdSC_ARM_DISARM(UInt32 ArmDisarm, UInt32 PartNumber)
        {
            m_PartNumber = PartNumber;
            m_ArmDisarm = ArmDisarm;
        }

        public byte[] ToByteArray()
        {
            List<byte> comm = new List<byte>();

            comm.Add(1); comm.Add(1); comm.Add((byte)m_PartNumber);//PartNumber
            comm.Add(2); comm.Add(1); comm.Add(255); //get-param "object_name"
            comm.Add(3); comm.Add(1); comm.Add((byte)m_ArmDisarm);

            comm.InsertRange(0, CMLLengthProcessor.ProcessLengthForSending(comm.Count));
            comm.Insert(0, 1); //команда-тэг object_setting. Без нее не ставится, не снимается с охраны.

            // Inserting at the front in reverse gives the byte order 0, 1, 255: a field with tag
            // 0, length 1 and value 255.
            comm.Insert(0, 255); comm.Insert(0, 1); comm.Insert(0, 0);

            comm.InsertRange(0, CMLLengthProcessor.ProcessLengthForSending(comm.Count));
            comm.Insert(0, (byte)CMLCommand.SC_ARM_DISARM);


            // As above, this yields the bytes 1, 1, 3, a field with tag 1, length 1 and value 3,
            // ahead of the command block.
            comm.Insert(0, 3); comm.Insert(0, 1); comm.Insert(0, 1);
            comm.InsertRange(0, CMLLengthProcessor.ProcessLengthForSending(comm.Count));
            comm.Insert(0, (byte)CMLEventTag.COMMAND);

            //ByteStaffing делается в последнюю очередь!
            List<byte> commandForSending = new List<byte>();
            commandForSending.AddRange(ByteStaffing.ProcessForSending(comm.ToArray()));

            // END is added after stuffing so it is not escaped and still marks the end of the
            // packet.
            commandForSending.Add(ByteStaffing.END);

            return commandForSending.ToArray();
        }

        public override string ToString()
        {
            StringBuilder strBuffer = new StringBuilder();

            strBuffer.AppendFormat("{0} [{1}] ", CMLEventTag.COMMAND, 15);
            strBuffer.AppendFormat("PartNumber = {0} ", m_PartNumber);
            strBuffer.AppendFormat("ArmDisarm = {0} ", m_ArmDisarm);

            return strBuffer.ToString();
        }
        #endregion
    }
}
