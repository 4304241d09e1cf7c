/*
 * A reentrant lock that one thread owns at a time. tryGetBusyFlag claims it when it is free, or
 * raises the hold count when the caller already owns it. getBusyFlag waits on this object's
 * monitor until such a claim succeeds. freeBusyFlag lowers the count and, at zero, clears the
 * owner and pulses one waiter. Each successful get needs one matching free from the same thread.
 */
using System.Threading;

namespace JalriNia.ThreadHelper
{
    /// <summary>
    /// Selfmado mutex. I used this class instead of plain mutexes because I wanted to control the inner thread which is using it and call its getBusyFlag several times.
    /// It is a selfmade design.
    /// </summary>
    public class BusyFlag
    {

        /// <summary>
        /// Owning thread; null means the flag is free.
        /// </summary>
        protected Thread _busyflag;
        /// <summary>
        /// Nested holds by the owner; three gets followed by two frees still leave it owned with a
        /// count of 1.
        /// </summary>
        protected int _busycount;

        public void getBusyFlag()
        {
            lock (this)
            {
                while (!tryGetBusyFlag())
                {
                    try
                    {
                        // Wait releases lock(this) while blocked and takes it back before the next
                        // tryGetBusyFlag.
                        Monitor.Wait(this);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }

        public bool tryGetBusyFlag()
        {
            lock (this)
            {
                if (_busyflag == null)
                {
                    _busyflag = Thread.CurrentThread;
                    _busycount = 1;
                    return true;
                }
                else
                {
                    if (_busyflag == Thread.CurrentThread)
                    {
                        _busycount++;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }

        public void freeBusyFlag()
        {
            lock (this)
            {
                // A free from a thread that does not own the flag changes nothing.
                if (this.getBusyFlagOwner() == Thread.CurrentThread)
                {
                    _busycount--;
                    if (_busycount == 0)
                    {
                        _busyflag = null;
                        Monitor.Pulse(this);
                    }
                }
            }
        }

        public Thread getBusyFlagOwner()
        {
            Thread ret;
            lock (this)
            {
                ret = _busyflag;
            }
            return ret;
        }
    }

}
