/*
 * Thread-safe queue of outgoing byte messages in which the head entry is the one removed once
 * sent, with the removal done under SyncRoot.
 */
using System.Collections.Generic;

namespace CMLWindowsService
{
    internal class PendingEvManEvents : System.Collections.Generic.SynchronizedCollection<byte[]>
    {
        public bool RemoveLastSentEvent()
        {
            lock (SyncRoot)
            {
                try
                {
                    if (this.Items != null)
                    {
                        if (this.Items.Count > 0)
                        {
                            // Index 0 holds the oldest item added, so the collection works
                            // first-in, first-out.
                            Items.RemoveAt(0);
                            return true;
                        }
                    }
                    return false;
                }
                catch
                {
                    return false;
                }
            }
        }

        ~PendingEvManEvents()
        {
            lock (SyncRoot)
            {
                if (this.Items != null)
                    this.Items.Clear();
            }
        }
    }
}
