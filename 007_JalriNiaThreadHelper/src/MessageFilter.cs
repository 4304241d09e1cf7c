/*
 * Registers itself as the creating thread's COM message filter and puts back the previous filter
 * on Dispose or finalization. Incoming calls are always accepted. Rejected outgoing calls are
 * retried after 100 milliseconds. Messages that arrive during an outgoing call are left queued and
 * not processed.
 */
using System;
using System.Runtime.InteropServices;

namespace JalriNia.ThreadHelper
{
    internal class MessageFilter : MarshalByRefObject, IDisposable, IMessageFilter
    {
        private const int SERVERCALL_ISHANDLED = 0;
        private const int PENDINGMSG_WAITNOPROCESS = 2;

        [DllImport("ole32.dll")]
        private static extern int CoRegisterMessageFilter(IMessageFilter lpMessageFilter, out IMessageFilter lplpMessageFilter);

        private bool disposed;
        private IMessageFilter oldFilter;

        internal MessageFilter()
        {
            disposed = false;
            CoRegisterMessageFilter(this, out oldFilter);
        }

        ~MessageFilter()
        {
            Dispose();
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (!this.disposed)
            {
                IMessageFilter rOldFilter;
                CoRegisterMessageFilter(oldFilter, out rOldFilter);
                this.disposed = true;
                // Once the old filter is back, the finalizer must not register it a second time.
                GC.SuppressFinalize(this);
            }
        }

        #endregion

        #region IMessageFilter Members
        int IMessageFilter.HandleInComingCall(int dwCallType, IntPtr threadIdCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            return SERVERCALL_ISHANDLED;
        }

        int IMessageFilter.RetryRejectedCall(IntPtr threadIDCallee, int dwTickCount, int dwRejectType)
        {
            // A return of 100 or more asks COM to retry the rejected call after that many
            // milliseconds.
            return 100;
        }

        int IMessageFilter.MessagePending(IntPtr threadIDCallee, int dwTickCount, int dwPendingType)
        {
            return PENDINGMSG_WAITNOPROCESS;
        }

        #endregion
    }
}
