/*
 * Waits on a set of sockets and calls the handler registered for each socket that becomes
 * readable. AddFD and RemoveFD edit a mutable map under a lock and raise a flag. Dispatch copies
 * that map into the poll map only when the flag is set, so the Select call and the handler lookups
 * in one call use a fixed snapshot.
 */
using System.Collections;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace CyveLia.Datafeed
{
    internal class Dispatcher
    {
        public delegate Error DispatchHandler(Socket fd);

        private readonly object mLock;
        private Hashtable mSocketMapForPoll;
        private Hashtable mSocketMapMutable;
        private bool mFDsUpdated;

        public Dispatcher()
        {
            this.mLock = new object();
            this.mSocketMapForPoll = new Hashtable();
            this.mSocketMapMutable = new Hashtable();
            this.mFDsUpdated = false;
        }

        /// <summary>
        /// Sockets added or removed while a call is running take effect on the next call. With no
        /// sockets at all, it sleeps the full timeout instead of returning at once.
        /// </summary>
        public Error Dispatch(int timeoutMs)
        {
            UpdateFDsPollable();
            var fds = mSocketMapForPoll.Keys.OfType<Socket>().ToList();

            if (fds.Count == 0)
            {
                Thread.Sleep(timeoutMs);
                return Error.NoError;
            }

            // Select takes microseconds, so 250 ms becomes 250000. On return, fds keeps only the
            // readable sockets and is empty on timeout.
            Socket.Select(fds, null, null, timeoutMs * 1000);
            if (fds.Count == 0)
            {
                return Error.NoError;
            }

            Error result = Error.NoError;
            // Every readable socket's handler runs. The method returns the first result that is
            // not Error.NoError, and any later errors are discarded.
            foreach (Socket fd in fds)
            {
                Error err = ((DispatchHandler)mSocketMapForPoll[fd])(fd);
                if (result == Error.NoError)
                {
                    result = err;
                }
            }

            return result;
        }

        public bool AddFD(Socket fd, DispatchHandler handler)
        {
            lock (this.mLock)
            {
                // A null or already registered socket returns false and leaves the map and the
                // flag unchanged.
                if (fd == null || this.mSocketMapMutable.Contains(fd))
                {
                    return false;
                }

                this.mSocketMapMutable.Add(fd, handler);
                this.mFDsUpdated = true;
                return true;
            }
        }

        public bool RemoveFD(Socket fd)
        {
            lock (this.mLock)
            {
                if (fd != null && this.mSocketMapMutable.Contains(fd))
                {
                    this.mSocketMapMutable.Remove(fd);
                    // Reports success, and marks the snapshot stale, only when the socket is
                    // really gone from the mutable map.
                    bool removed = !this.mSocketMapMutable.Contains(fd);
                    if (removed)
                    {
                        this.mFDsUpdated = true;
                    }
                    return removed;
                }
                else
                {
                    return false;
                }
            }
        }

        public int Size()
        {
            lock (this.mLock)
            {
                return this.mSocketMapMutable.Count;
            }
        }

        private void UpdateFDsPollable()
        {
            lock (this.mLock)
            {
                if (this.mFDsUpdated)
                {
                    // Rebuilds the snapshot only after a change, so quiet rounds reuse the
                    // existing copy without allocating.
                    this.mSocketMapForPoll = new Hashtable(this.mSocketMapMutable);
                    this.mFDsUpdated = false;
                }
            }
        }
    }
}
