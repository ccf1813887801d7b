// Stand-in for the desktop application's plug-in API: logging, utilities and settings.
using System;
using System.Globalization;

namespace Fiddler
{
    public static class FiddlerApplication
    {
        public static readonly Logger Log = new Logger();
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(string logString)
        {
            LogString = logString;
        }

        public string LogString { get; }
    }

    public sealed class Logger
    {
        public event EventHandler<LogEventArgs> OnLogString;

        public void LogString(string message)
        {
            OnLogString?.Invoke(this, new LogEventArgs(message));
        }

        public void LogFormat(string format, params object[] args)
        {
            LogString(string.Format(CultureInfo.CurrentCulture, format, args));
        }
    }

    public static class Utilities
    {
        /// <summary>
        /// Transfer encoding, content encoding, body and silent in; the decoded body out.
        /// </summary>
        public static Func<string, string, byte[], bool, byte[]> HttpBodyDecoder { get; set; }

        public static string TrimAfter(string text, char delimiter)
        {
            int index = text.IndexOf(delimiter);
            return index < 0 ? text : text.Substring(0, index);
        }
    }

    public static class CONFIG
    {
        public static float flFontSize = 8.25f;
    }
}
