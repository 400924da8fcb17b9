/*
 * Finds the process that started this one. It asks ntdll for the current process's basic
 * information, which the call writes into this struct, and opens the parent id found there as a
 * Process. It gives null when the call fails or no process has that id any more.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Atualizacao
{
    /// <summary>
    /// Processo pai, obtido pelo ntdll (NtQueryInformationProcess, classe ProcessBasicInformation)
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParentProcessUtilities
    {
        /// <summary>
        /// The six pointer-sized fields must keep this order and size: Marshal.SizeOf(pbi) is
        /// passed as the buffer length, and the call fills the struct in place.
        /// </summary>
        internal IntPtr Reserved1;
        internal IntPtr PebBaseAddress;
        internal IntPtr Reserved2_0;
        internal IntPtr Reserved2_1;
        internal IntPtr UniqueProcessId;
        internal IntPtr InheritedFromUniqueProcessId;

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ParentProcessUtilities processInformation, int processInformationLength, out int returnLength);

        public static Process GetParentProcess()
        {
            ParentProcessUtilities pbi = new ParentProcessUtilities();
            // Class 0 asks for ProcessBasicInformation, and a status of 0 means success.
            int status = NtQueryInformationProcess(Process.GetCurrentProcess().Handle, 0, ref pbi, Marshal.SizeOf(pbi), out int returnLength);
            if (status != 0)
                return null;
            try
            {
                return Process.GetProcessById(pbi.InheritedFromUniqueProcessId.ToInt32());
            }
            catch (ArgumentException)
            {
                // o processo pai já terminou
                return null;
            }
        }
    }
}
