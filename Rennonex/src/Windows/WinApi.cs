/*
 * Wraps Win32 calls to attach to or free a console, raise and handle console control events, and
 * play system sounds. PlaySound takes the SND flags OR-ed together, e.g. SND_ALIAS | SND_ASYNC
 * gives 0x10001.
 */
using System;
using System.Runtime.InteropServices;

namespace Rennonex.Windows
{
    public static class WinApi
    {

        /// <summary>
        /// Keep a reference to any delegate passed to SetConsoleCtrlHandler while it is registered,
        /// or the garbage collector may free it while native code still calls it.
        /// </summary>
        public delegate bool HandlerRoutine(CtrlTypes ctrlType);
        
        #region DllImports
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool AttachConsole(UInt32 dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        public static extern bool FreeConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GenerateConsoleCtrlEvent(CtrlTypes dwCtrlEvent, UInt32 dwProcessGroupId);
        
        [DllImport("Kernel32", SetLastError = true)]
        public static extern bool SetConsoleCtrlHandler(HandlerRoutine handler, bool add);

        public const uint SND_ASYNC = 0x0001;
        public const uint SND_NODEFAULT = 0x0002;
        public const uint SND_ALIAS = 0x00010000;

        [DllImport("winmm.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool PlaySound(string pszSound, IntPtr hmod, uint fdwSound);

        #endregion

        #region Enums
        public enum CtrlTypes
        {
            CtrlCEvent = 0,
            CtrlBreakEvent,
            CtrlCloseEvent,
            /// <summary>
            /// Values 3 and 4 are skipped so that these members keep the Win32 event numbers:
            /// logoff is 5 and shutdown is 6.
            /// </summary>
            CtrlLogoffEvent = 5,
            CtrlShutdownEvent
        }
        #endregion
    }
}
