/*
 * Opens and releases a console for the process through the Win32 console allocation calls, and the
 * results of those calls are ignored.
 */
using System.Runtime.InteropServices;

namespace TorneTor.Helpers
{
    class ConsoleManager
    {
        [DllImport("Kernel32.dll")]
        public static extern bool AllocConsole();
        [DllImport("Kernel32.dll")]
        public static extern bool FreeConsole();
        public void Attatch()
        {
            AllocConsole();
        }
        public void Detatch()
        {
            FreeConsole();
        }

    }
}
