/*
 * Reports whether a named pipe exists on the local machine by adding the local pipe-namespace
 * prefix to the name and asking Win32 WaitNamedPipe, which returns false on any failure.
 */
using System;
using System.Runtime.InteropServices;

namespace BeltaDex.Helpers
{
    public class NamedPipeHelper
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool WaitNamedPipe(string name, int timeout);

        public static bool IsPipeExist(string pipeName)
        {
            try { return WaitNamedPipe(@"\\.\pipe\" + pipeName, 0); }
            catch (EntryPointNotFoundException) { return false; } // no kernel32 (Mono on Linux): the mutex guards alone
        }
    }
}
