using System;
using System.Runtime.InteropServices;

namespace JalriNia.ThreadHelper
{
    /// <summary>
    /// The COM message filter (IOleMessageFilter) that MessageFilter registers on its thread with
    /// ole32's CoRegisterMessageFilter; COM calls it when a call into an Office server is rejected
    /// or a message arrives while waiting for the reply.
    /// </summary>
    [ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMessageFilter
    {
        [PreserveSig]
        int HandleInComingCall(int dwCallType, IntPtr threadIdCaller, int dwTickCount, IntPtr lpInterfaceInfo);

        [PreserveSig]
        int RetryRejectedCall(IntPtr threadIDCallee, int dwTickCount, int dwRejectType);

        [PreserveSig]
        int MessagePending(IntPtr threadIDCallee, int dwTickCount, int dwPendingType);
    }
}
