/*
 * Helpers for bodies that carry a transfer or content encoding: detect one, pass both header
 * values to a caller-supplied decoder, and rewrite the headers after decoding.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Fiddler.InspectorHost
{
    internal static class InspectorBodyDecoding
    {
        /// <summary>
        /// Null headers, a null body or an empty body are never treated as encoded.
        /// </summary>
        internal static bool IsEncoded(HTTPHeaders? headers, byte[]? body)
        {
            return headers != null &&
                   body != null &&
                   body.Length > 0 &&
                   (HasEncoding(headers.AllValues("Transfer-Encoding")) ||
                    HasEncoding(headers.AllValues("Content-Encoding")));
        }

        internal static Task<byte[]> DecodeAsync(
            HTTPHeaders headers,
            byte[] body,
            Func<string, string, byte[], Task<byte[]>> decoder)
        {
            return decoder(
                headers.AllValues("Transfer-Encoding"),
                headers.AllValues("Content-Encoding"),
                body);
        }

        internal static void ApplyDecodedBody(HTTPHeaders headers, byte[] body)
        {
            headers.RemoveRange(new[] {"Transfer-Encoding", "Content-Encoding"});
            // Content-Length becomes the decoded size written in invariant digits; for example, a
            // 1234-byte body gives "1234".
            headers["Content-Length"] = ((long)body.Length).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The whole trimmed value is compared, so "identity" or "none" alone means unencoded,
        /// while a value such as "gzip, identity" counts as encoded.
        /// </summary>
        private static bool HasEncoding(string? encoding)
        {
            return encoding != null &&
                   !string.IsNullOrWhiteSpace(encoding) &&
                   !string.Equals(
                       encoding.Trim(),
                       "identity",
                       StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(
                       encoding.Trim(),
                       "none",
                       StringComparison.OrdinalIgnoreCase);
        }
    }
}
