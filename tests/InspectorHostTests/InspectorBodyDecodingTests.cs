/*
 * Checks the helpers that decide whether a response body is encoded, pass it to a decode callback,
 * and then rewrite the headers for the decoded bytes. The second test runs DecodeAsync and then
 * ApplyDecodedBody on the same headers object, so the callback sees the original encodings before
 * ApplyDecodedBody removes them.
 */
using System.Threading.Tasks;
using Fiddler;
using Fiddler.InspectorHost;
using Xunit;

namespace InspectorHostTests
{
    public class InspectorBodyDecodingTests
    {
        /// <summary>
        /// Builds a header set with one header; callers may add more to the returned object.
        /// </summary>
        private static HTTPResponseHeaders Headers(string name, string value)
        {
            var headers = new HTTPResponseHeaders();
            headers.Add(name, value);
            return headers;
        }

        /// <summary>
        /// Each row is header name, value, body length and expected result: padded " Identity " and
        /// "none" do not count as encodings, an unrelated header never counts, and an empty body is
        /// not encoded even under gzip.
        /// </summary>
        [Theory]
        [InlineData("Content-Encoding", "gzip", 1, true)]
        [InlineData("Transfer-Encoding", "chunked", 1, true)]
        [InlineData("Content-Encoding", " Identity ", 1, false)]
        [InlineData("Content-Encoding", "none", 1, false)]
        [InlineData("Content-Type", "text/plain", 1, false)]
        [InlineData("Content-Encoding", "gzip", 0, false)]
        public void IsEncodedOnlyForARealEncodingOfANonEmptyBody(string name, string value, int length, bool expected)
        {
            Assert.Equal(expected, InspectorBodyDecoding.IsEncoded(Headers(name, value), new byte[length]));
        }

        [Fact]
        public async Task DecodingPassesBothEncodingsAndTheAppliedBodyDropsThem()
        {
            HTTPResponseHeaders headers = Headers("Transfer-Encoding", "chunked");
            headers.Add("Content-Encoding", "gzip");
            headers.Add("Content-Encoding", "br");
            headers.Add("Content-Length", "99");
            string seen = null;

            // The callback gets the transfer encoding, both Content-Encoding values joined as
            // "gzip, br", and the still-encoded 3-byte body, and returns 5 bytes as the decoded
            // result.
            byte[] decoded = await InspectorBodyDecoding.DecodeAsync(headers, new byte[3], (transfer, content, body) =>
            {
                seen = transfer + "|" + content + "|" + body.Length;
                return Task.FromResult(new byte[5]);
            });
            InspectorBodyDecoding.ApplyDecodedBody(headers, decoded);

            Assert.Equal("chunked|gzip, br|3", seen);
            // Both encoding headers are gone and Content-Length is rewritten from 99 to the
            // decoded length, 5.
            Assert.Equal("HTTP/1.1 200 OK\r\nContent-Length: 5\r\n", headers.ToString());
            Assert.False(InspectorBodyDecoding.IsEncoded(headers, decoded));
        }
    }
}
