/*
 * Holds one client's connection state (server, protocol type, time mark, enabled flag, listing
 * time, receiver id and remote endpoint). Identity rests on the receiver id and the endpoint
 * alone: two slots are equal when their ReceiverId values compare equal through ByteHelper.Equals
 * and their endpoints are equal, whatever the other properties hold.
 */
using QuariRo.Jupiter.Protocol;
using System;
using System.Net;

namespace QuariRo.Jupiter.Common
{
    public class ClientSlot
    {
        public PK4Server Server { get; set; }

        public byte[] TimeMark { get; set; }

        public byte ProtocolType { get; set; }

        public bool Enabled { get; set; }

        public DateTime LisingTime { get; set; }

        public byte[] ReceiverId { get; set; }

        public EndPoint EndPoint { get; set; }

        protected bool Equals(ClientSlot other)
        {
            return ByteHelper.Equals(ReceiverId, other.ReceiverId) && Equals(EndPoint, other.EndPoint);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var receiverHash = 0;
                if (ReceiverId != null)
                {
                    // Hashes the id by its byte contents, so arrays with the same bytes hash
                    // alike. For example, bytes {1, 2} give 1*31 + 2 = 33, which is then
                    // multiplied by 397 and XORed with the endpoint hash. A null id counts as 0.
                    foreach (var value in ReceiverId) receiverHash = receiverHash * 31 + value;
                }
                return (receiverHash * 397) ^ (EndPoint != null ? EndPoint.GetHashCode() : 0);
            }
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}", EndPoint, ReceiverId.ArrayToString());
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((ClientSlot)obj);
        }
    }
}
