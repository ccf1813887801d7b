/*
 * Shared helpers for the process tests: the path of the sample plug-in built beside the tests, a
 * launcher that runs FiddlerInspectorHost.exe from the same directory under mono with standard
 * error redirected, and a file's SHA-256 in hex for the approved-hash map.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace InspectorHostTests
{
    /// <summary>
    /// Starts the built host under Mono as its backend would, and the sample plug-in's approval.
    /// </summary>
    internal static class HostProcess
    {
        public static readonly string SamplePlugin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleInspector.dll");

        public static Process Start(string arguments)
        {
            // The executable path is quoted so that a base directory containing spaces still
            // reaches mono as one argument.
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FiddlerInspectorHost.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
        }

        public static string Sha256(string path)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                // BitConverter writes bytes as dash-separated pairs such as "AB-01"; removing the
                // dashes leaves 64 uppercase hex digits.
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }
    }
}
