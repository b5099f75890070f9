using QuariRo.Jupiter.Protocol;
using System;

namespace QuariRo.Jupiter.Common
{
    /// <summary>
    /// Описывает команду постановки/снятия с охраны, 
    /// полученную от центра слежения и предназначенную на отправку на прибор 
    /// </summary>
    public class CommandMessage
    {
        /// <summary>
        /// Tracks the send and acknowledge state of one queued arm or disarm command.
        /// </summary>
        public bool HasAck { get; set; }

        public bool RemoveFlag { get; set; }

        public DateTime? SentTime { get; set; }

        public DateTime EnqueueTime { get; set; }

        public Subpackage Command { get; set; }

        public int ObjectNumber { get; set; }
    }
}
