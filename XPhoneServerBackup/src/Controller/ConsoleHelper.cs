using System.Runtime.InteropServices;
using System.IO;

namespace XPhoneServerBackup.Controller
{
    internal static class ConsoleHelper
    {
        /// <summary>
        /// STD_OUTPUT_HANDLE is defined as -11; the unchecked cast keeps the bit pattern in the
        /// unsigned parameter.
        /// </summary>
        private const uint StdOutputHandle = unchecked((uint)(-11));

        [DllImport("kernel32.dll")]
        private static extern System.IntPtr GetStdHandle(uint nStdHandle);

        [DllImport("kernel32.dll")]
        private static extern void SetStdHandle(uint nStdHandle, System.IntPtr handle);

        [DllImport("kernel32")]
        private static extern bool AllocConsole();

        /// <summary>
        /// Creates a new console.
        /// </summary>
        internal static void CreateConsole()
        {
            AllocConsole();

            // DANGER: Stream par file may change.
            System.IntPtr stdHandle = new System.IntPtr(7);

            // fix for scenario when application is started via Scheduler /backup and not /backup >> view.txt
            if (GetStdHandle(StdOutputHandle) != stdHandle)
            {
                SetStdHandle(StdOutputHandle, stdHandle);
            }

            // AutoFlush makes each write appear at once instead of only when the buffer fills or
            // the process exits.
            System.Console.SetOut(new StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });
        }
    }
}
