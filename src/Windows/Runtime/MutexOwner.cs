using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace VelleTix.Windows.Runtime;

/// <summary>
/// Reads which process holds a mutex through NtQueryMutant's owner information.
/// </summary>
internal static class MutexOwner
{
    private const int MutantOwnerInformation = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct ClientId
    {
        internal IntPtr Process;
        internal IntPtr Thread;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryMutant(SafeHandle handle, int informationClass, out ClientId information, int length, out int returned);

    /// <summary>
    /// The owning process id, or 0 when the mutex is free or the owner can't be told.
    /// </summary>
    internal static int FindProcessId(Mutex mutex)
    {
        try
        {
            return NtQueryMutant(mutex.SafeWaitHandle, MutantOwnerInformation, out ClientId owner, Marshal.SizeOf<ClientId>(), out _) < 0
                ? 0 : (int)owner.Process;
        }
        catch (Exception error) when (error is DllNotFoundException || error is EntryPointNotFoundException) { return 0; }
    }
}
