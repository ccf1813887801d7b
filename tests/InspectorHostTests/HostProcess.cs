using System;
using System.Diagnostics;
using System.IO;

namespace InspectorHostTests
{
    /// <summary>
    /// Starts the built host under Mono as its backend would.
    /// </summary>
    internal static class HostProcess
    {
        public static Process Start(string arguments)
        {
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FiddlerInspectorHost.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
        }
    }
}
