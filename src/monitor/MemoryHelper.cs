/*
 * Exposes the kernel32 RtlFillMemory routine to fill unmanaged memory with one byte value.
 */
using System;
using System.Runtime.InteropServices;

namespace monitor
{
    public static class MemoryHelper
    {
        [DllImport("kernel32.dll", EntryPoint = "RtlFillMemory", SetLastError = false)]
        public static extern void FillMemory(IntPtr destination, uint length, byte fill);
    }
}
