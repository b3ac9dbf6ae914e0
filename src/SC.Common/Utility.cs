using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace SC.Common
{
    public static class Utility
    {
        /// <summary>
        /// MINIDUMP_TYPE value MiniDumpNormal: stacks of all threads only.
        /// </summary>
        private const int MiniDumpNormal = 0;

        [DllImport("dbghelp.dll", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess, int processId, IntPtr hFile, int dumpType,
            IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

        public static bool Is32OS()
        {
            return !Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// True when the folder exists and a file can be written in it.
        /// </summary>
        public static bool DirectoryIsValid(string path)
        {
            if (!Directory.Exists(path))
            {
                return false;
            }

            try
            {
                string probe = Path.Combine(path, Path.GetRandomFileName());
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True when a process of that name runs; with ignoreCurrentProcess, this process does not count.
        /// </summary>
        public static bool IsRunningProcess(string processName, bool ignoreCurrentProcess)
        {
            int currentId = Process.GetCurrentProcess().Id;
            return Process.GetProcessesByName(processName).Any(p => !ignoreCurrentProcess || p.Id != currentId);
        }

        /// <summary>
        /// Writes a mini dump of the process to path; throws when the dump fails.
        /// </summary>
        public static void CreateMiniDump(Process process, string path)
        {
            using (FileStream file = new FileStream(path, FileMode.Create))
            {
                if (!MiniDumpWriteDump(process.Handle, process.Id, file.SafeFileHandle.DangerousGetHandle(), MiniDumpNormal,
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
        }
    }
}
