/*
 * Static event hub that raises MessageLogged with an "Error" or "Warning" level; nothing happens
 * when no handler is attached.
 */
using System;

namespace Fiddler.InspectorHost
{
    internal static class HostDiagnostics
    {
        public static event Action<string, string>? MessageLogged;

        public static void LogError(string message)
        {
            MessageLogged?.Invoke("Error", message);
        }

        public static void LogWarning(string message)
        {
            MessageLogged?.Invoke("Warning", message);
        }
    }
}
