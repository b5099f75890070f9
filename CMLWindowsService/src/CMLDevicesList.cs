/*
 * A synchronized list of ConnectedDevice objects that can be looked up by network endpoint. Every
 * lookup takes SyncRoot and walks the list, matching a device when its address text and its port
 * both equal those of the given endpoint. The first match wins. Removal by endpoint raises
 * DeviceRemoved before the item goes. A missing device makes Authenticate and the endpoint indexer
 * throw DeviceNotFoundException, while Remove, Contains and SetBufSize return false.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace CMLWindowsService
{
    public class CMLDevicesList: SynchronizedCollection<ConnectedDevice>
    {
        public event DeviceRemovedEventHandler DeviceRemoved;

        /// <summary>
        /// Fills in the identity reported by a device and marks it authenticated. The fields are
        /// set on the stored object itself.
        /// </summary>
        public void Authenticate(IPEndPoint ep, uint accnum, uint type, uint hwversion, uint swversion, uint bufsize, string imei, string idc)
        {
            int i;
            ConnectedDevice dev;
            lock (SyncRoot)
            {
                for (i = 0; i < Count; i++)
                {
                    if ((base[i].Endpoint.Address.ToString() == ep.Address.ToString())
                        && (base[i].Endpoint.Port == ep.Port))
                    {
                        dev = base[i];

                        dev.Authenticated = true;
                        dev.ACCNUM = accnum;
                        dev.BUFSIZE = bufsize;
                        dev.HWVERSION = hwversion;
                        dev.SWVERSION = swversion;
                        dev.IMEI = imei;
                        dev.IDC = idc;
                        dev.TYPE = type;
                        
                        base[i] = dev;
                        return;
                    }
                }
            }
            // Reached only when no entry matched. The exception is thrown after the lock is
            // released.
            throw new DeviceNotFoundException();
        }

        /// <summary>
        /// Runs the DeviceRemoved handlers while SyncRoot is held, then removes the entry. If a
        /// handler throws, the entry stays and false is returned.
        /// </summary>
        public bool Remove(IPEndPoint ep)
        {
            int i;
            lock (SyncRoot)
            {
                for (i = 0; i < Count; i++)
                {
                    if ((base[i].Endpoint.Address.ToString() == ep.Address.ToString())
                        && (base[i].Endpoint.Port == ep.Port))
                    {
                        try
                        {
                            if (DeviceRemoved != null)
                            {
                                // Passes the stored endpoint, not the caller's, to the handlers.
                                DeviceRemoved(new DeviceRemoverEventArgs(base[i].Endpoint));
                            }
                            this.RemoveAt(i);
                            return true;
                        }
                        catch
                        {
                            return false;
                        }
                    }
                }

            }
            return false;
        }

        /// <summary>
        /// An overload by endpoint alongside the collection's own Contains(ConnectedDevice); a null
        /// endpoint would throw when its address is read.
        /// </summary>
        public bool Contains(IPEndPoint ep)
        {
            int i;

            lock (SyncRoot)
            {
                for (i = 0; i < Count; i++)
                {
                    if ((base[i].Endpoint.Address.ToString() == ep.Address.ToString())
                        && (base[i].Endpoint.Port == ep.Port))
                    {
                        return true;
                    }
                }

            }
            return false;
        }

        /// <summary>
        /// Updates only the buffer size. Unlike Authenticate, it reports a missing device by
        /// returning false.
        /// </summary>
        public bool SetBufSize(IPEndPoint ep, uint bufSize)
        {
            int i;
            ConnectedDevice dev;
            lock (SyncRoot)
            {
                for (i = 0; i < Count; i++)
                {
                    if ((base[i].Endpoint.Address.ToString() == ep.Address.ToString())
                        && (base[i].Endpoint.Port == ep.Port))
                    {
                        dev = base[i];
                        dev.BUFSIZE = bufSize;
                        base[i] = dev;
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Endpoint indexer: the getter returns the first matching device; the setter replaces the
        /// object at that position. Both throw DeviceNotFoundException when nothing matches.
        /// </summary>
        public ConnectedDevice this[IPEndPoint ep]
        {
            get
            {
                int i;
                ConnectedDevice dev;
                lock (SyncRoot)
                {
                    for (i = 0; i < Count; i++)
                    {
                        if ((base[i].Endpoint.Address.ToString() == ep.Address.ToString())
                            && (base[i].Endpoint.Port == ep.Port))
                        {
                            dev = base[i];
                            return dev;
                        }
                    }
                }
                throw new DeviceNotFoundException();
            }
            set
            {
                int i;
                lock (SyncRoot)
                {
                    for (i = 0; i < Count; i++)
                    {
                        if ((base[i].Endpoint.Address.ToString() == ep.Address.ToString())
                            && (base[i].Endpoint.Port == ep.Port))
                        {
                            base[i] = value;
                            return;
                        }
                    }
                }
                throw new DeviceNotFoundException();
            }
        }
    }

    public class DeviceNotFoundException : Exception
    {
        public DeviceNotFoundException() : base() { }
    }

    /// <summary>
    /// Carries the endpoint of a device being removed to DeviceRemoved handlers.
    /// </summary>
    public class DeviceRemoverEventArgs : EventArgs
    {
        private IPEndPoint m_endpoint;
        public IPEndPoint Endpoint { get { return m_endpoint; } }

        public DeviceRemoverEventArgs(IPEndPoint endpoint)
            : base()
        {
            m_endpoint = endpoint;
        }
    }
}
