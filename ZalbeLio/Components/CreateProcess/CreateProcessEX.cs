using System;
using System.Runtime.InteropServices;
using ZalbeLio.Helpers;

namespace ZalbeLio.Components.CreateProcess
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1310:FieldNamesMustNotContainUnderscore", Justification = "Reviewed. Suppression is OK here.")]
    public static class CreateProcessEx
    {
        /// <summary>
        /// Starts a Process with a debugger attached, then detaches it so the process runs.
        /// </summary>
        /// <param name="aExecutable">The program to start.</param>
        /// <param name="aParams">The command line it is started with.</param>
        public static void CreateProcessWithDebug(string aExecutable, string aParams)
        {
            PROCESS_INFORMATION sProcessInfo = new PROCESS_INFORMATION();
            STARTUPINFO stSTARTUPINFO = new STARTUPINFO();
            stSTARTUPINFO.wShowWindow = 1;
            SECURITY_ATTRIBUTES stProcessAttribs = new SECURITY_ATTRIBUTES();
            SECURITY_ATTRIBUTES stThreadAttribs = new SECURITY_ATTRIBUTES();
            stProcessAttribs.length = Marshal.SizeOf(stProcessAttribs);
            stThreadAttribs.length = Marshal.SizeOf(stThreadAttribs);

            bool created = CreateProcess(aExecutable, aParams, ref stProcessAttribs, ref stThreadAttribs, false, Convert.ToUInt32(ProcessCreationFlags.DEBUG_ONLY_THIS_PROCESS), IntPtr.Zero, null, ref stSTARTUPINFO, out sProcessInfo);
            HelperFunctions.DebugLine(created.ToString());
            if (!created)
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            // The debuggee waits at its first debug event while a debugger holds it; detaching lets it run.
            DebugActiveProcessStop(sProcessInfo.dwProcessId);
            CloseHandle(sProcessInfo.hProcess);
            CloseHandle(sProcessInfo.hThread);
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DebugActiveProcessStop(int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Creates the new process.
        /// </summary>
        /// <param name="lpApplicationName">Name of the Application to launch.</param>
        /// <param name="lpCommandLine">The command line.</param>
        /// <param name="lpProcessAttributes">The process attributes.</param>
        /// <param name="lpThreadAttributes">The thread attributes.</param>
        /// <param name="bInheritHandles">if set to <c>true</c> [b inherit handles].</param>
        /// <param name="dwCreationFlags">The dw creation flags.</param>
        /// <param name="lpEnvironment">The lp environment.</param>
        /// <param name="lpCurrentDirectory">The lp current directory.</param>
        /// <param name="lpStartupInfo">The lp startup info.</param>
        /// <param name="lpProcessInformation">The lp process information.</param>
        /// <returns>True if process is launched otherwise false</returns>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool CreateProcess(
            string lpApplicationName,
            string lpCommandLine,
            ref SECURITY_ATTRIBUTES lpProcessAttributes,
            ref SECURITY_ATTRIBUTES lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string lpCurrentDirectory,
            [In] ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);
    }
}
