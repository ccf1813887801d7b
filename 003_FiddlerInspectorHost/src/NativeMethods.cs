/*
 * Wraps two Win32 calls so callers can attempt them on any platform: one limits where the process
 * searches for DLLs loaded later, the other asks the Desktop Window Manager to draw a window's
 * frame dark or light. The DWM wrapper counts only an HRESULT of zero as success, so a rejected
 * attribute also yields false.
 */
using System;
using System.Runtime.InteropServices;

namespace Fiddler.InspectorHost
{
    /// <summary>
    /// Windows calls the host makes when they exist; each returns false where the call is missing
    /// (as under Mono on Linux) instead of throwing.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// With this flag, later loads search the application directory, System32 and directories
        /// added with AddDllDirectory, but not the current directory or PATH.
        /// </summary>
        private const uint LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000;
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool SetDefaultDllDirectories(uint directoryFlags);

        [DllImport("dwmapi")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        public static bool TryHardenDllSearchPath()
        {
            try
            {
                return SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_DEFAULT_DIRS);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return false;
            }
        }

        public static bool TrySetImmersiveDarkMode(IntPtr window, bool dark)
        {
            int value = dark ? 1 : 0;
            try
            {
                return DwmSetWindowAttribute(window, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int)) == 0;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return false;
            }
        }
    }
}
