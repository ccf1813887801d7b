// Stand-in for the desktop application's plug-in API: HTTP header blocks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Fiddler
{
    public abstract class HTTPHeaders
    {
        private readonly List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();

        public string HTTPVersion = "HTTP/1.1";

        /// <summary>
        /// Reads the first value of the name (empty when absent); setting leaves the name with that one value.
        /// </summary>
        public string this[string name]
        {
            get
            {
                return items.Where(item => Matches(item, name)).Select(item => item.Value).FirstOrDefault() ?? string.Empty;
            }
            set
            {
                RemoveRange(new[] { name });
                Add(name, value);
            }
        }

        public void Add(string name, string value)
        {
            items.Add(new KeyValuePair<string, string>(name, value));
        }

        public string AllValues(string name)
        {
            return string.Join(", ", items.Where(item => Matches(item, name)).Select(item => item.Value));
        }

        public void RemoveRange(string[] names)
        {
            items.RemoveAll(item => names.Any(name => Matches(item, name)));
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder(StartLine()).Append("\r\n");
            foreach (KeyValuePair<string, string> item in items)
            {
                builder.Append(item.Key).Append(": ").Append(item.Value).Append("\r\n");
            }

            return builder.ToString();
        }

        protected abstract string StartLine();

        private static bool Matches(KeyValuePair<string, string> item, string name)
        {
            return string.Equals(item.Key, name, StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed class HTTPRequestHeaders : HTTPHeaders
    {
        public string HTTPMethod = string.Empty;
        public string RequestPath = string.Empty;

        protected override string StartLine()
        {
            return HTTPMethod + " " + RequestPath + " " + HTTPVersion;
        }
    }

    public sealed class HTTPResponseHeaders : HTTPHeaders
    {
        private int statusCode = 200;
        private string statusText = "OK";

        public void SetStatus(int code, string text)
        {
            statusCode = code;
            statusText = text;
        }

        protected override string StartLine()
        {
            return HTTPVersion + " " + statusCode + " " + statusText;
        }
    }
}
