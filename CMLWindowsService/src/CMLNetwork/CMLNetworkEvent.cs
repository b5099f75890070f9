using System;
using System.Net;

namespace CMLNetwork
{
    /// <summary>
    /// What happened on a CML server or one of its connections.
    /// </summary>
    public enum CMLNetworkEvent
    {
        ServerStarted,
        ServerStopped,
        EstablishedConnection,
        ClosedConnection,
        BrokenConnection,
        DataReceived
    }

    public delegate void CMLNetworkEventEventHandler(object sender, CMLNetworkEventEventArgs e);

    public class CMLNetworkEventEventArgs : EventArgs
    {
        public CMLNetworkEventEventArgs(CMLNetworkEvent eventType, EndPoint endPoint, string message, byte[] byteData)
        {
            EventType = eventType;
            EndPoint = endPoint;
            Message = message;
            ByteData = byteData;
        }

        public CMLNetworkEvent EventType { get; private set; }

        /// <summary>
        /// The device's endpoint; null for events of the server itself.
        /// </summary>
        public EndPoint EndPoint { get; private set; }

        public string Message { get; private set; }

        public bool HasByteData { get { return ByteData != null && ByteData.Length > 0; } }

        /// <summary>
        /// The bytes of one read, for DataReceived.
        /// </summary>
        public byte[] ByteData { get; private set; }
    }
}
