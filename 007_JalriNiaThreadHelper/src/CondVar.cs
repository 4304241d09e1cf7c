/*
 * A condition variable built on a BusyFlag. A thread holding the flag waits on this object's
 * monitor: it releases every nested hold it has on the flag and takes them all back after it
 * wakes. Signal and broadcast wake one or all waiters, and both throw unless the caller owns the
 * flag. Overloads without a flag use the one given to the constructor.
 */
using System;
using System.Threading;

namespace JalriNia.ThreadHelper
{
    /// <summary>
    /// Basically a traffic light to manage Threads when Pool is empty or running
    /// </summary>
    public class CondVar
    {
        private BusyFlag _SyncVar;

        public CondVar()
        {
            _SyncVar = new BusyFlag();
        }

        public CondVar(BusyFlag sv)
        {
            _SyncVar = sv;
        }

        public void cvWait()
        {
            // A timeout of 0 means wait with no time limit.
            cvTimedWait(_SyncVar, 0);
        }

        public void cvWait(BusyFlag sv)
        {
            cvTimedWait(sv, 0);
        }

        public void cvTimedWait(int millis)
        {
            cvTimedWait(_SyncVar, millis);
        }

        public void cvTimedWait(BusyFlag sv, int millis)
        {
            int cnt = 0;
            ThreadInterruptedException exception = null;
            // lock(this) is taken before the flag is released. A signaller must get the flag and
            // then this lock, so it cannot pulse before this thread is waiting.
            lock (this)
            {

                if (sv.getBusyFlagOwner() != Thread.CurrentThread)
                {
                    throw new Exception("Current Thread not the owner");
                }
                // Counts the holds as it frees them; an owner holding 3 frees 3, and the loop
                // below gets the flag back 3 times.
                while (sv.getBusyFlagOwner() == Thread.CurrentThread)
                {
                    cnt++;
                    sv.freeBusyFlag();
                }
                try
                {
                    if (millis == 0)
                    {
                        Monitor.Wait(this);
                    }
                    else
                    {
                        Monitor.Wait(this, millis);
                    }

                }
                catch (ThreadInterruptedException e)
                {
                    // The interrupt is kept until the flag holds are restored, so the caller
                    // always gets the flag back before it sees the exception.
                    exception = e;
                }
            }
            for (; cnt > 0; cnt--)
                sv.getBusyFlag();
            if (exception != null)
            {
                throw exception;
            }
        }

        public void cvSignal()
        {
            cvSignal(_SyncVar);
        }

        public void cvSignal(BusyFlag sv)
        {
            lock (this)
            {
                if (sv.getBusyFlagOwner() != Thread.CurrentThread)
                {
                    throw new Exception("Current Thread not owner");
                }
                Monitor.Pulse(this);
            }
        }

        public void cvBroadcast()
        {
            cvBroadcast(_SyncVar);
        }


        public void cvBroadcast(BusyFlag sv)
        {
            lock (this)
            {
                if (sv.getBusyFlagOwner() != Thread.CurrentThread)
                {
                    throw new Exception("Current Thread not the owner");
                }
                Monitor.PulseAll(this);
            }
        }


    }

}
