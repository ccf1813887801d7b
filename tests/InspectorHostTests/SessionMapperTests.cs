/*
 * Checks how SessionMapper turns a ShowSessionMessage into a Session: start lines, header parsing,
 * Base64 bodies, the id and state mapping, and flags. Each test builds one message and reads back
 * the Session fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fiddler;
using Fiddler.InspectorHost;
using Fiddler.InspectorHost.Contracts;
using Xunit;

namespace InspectorHostTests
{
    public class SessionMapperTests
    {
        [Fact]
        public void RebuildsStartLinesHeadersAndBodies()
        {
            // The request headers include a line with no colon and a line with an empty name. The
            // response uses bare \n and has no closing blank line, and the response body is not
            // valid Base64.
            Session session = SessionMapper.FromShowSessionMessage(new ShowSessionMessage
            {
                SessionId = "42",
                Url = "http://a:8080/p",
                State = "done",
                RequestHeadersRaw = "POST /p HTTP/1.1\r\nHost: a:8080\r\nnocolon\r\n: empty\r\nX-A: 1\r\nx-a: 2\r\n\r\n",
                ResponseHeadersRaw = "HTTP/1.1 404 Not Found\nContent-Type: text/plain",
                RequestBodyBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("body")),
                ResponseBodyBase64 = "%%not base64%%"
            });

            Assert.Equal(42, session.id);
            Assert.Equal(SessionStates.Done, session.state);
            // The two malformed lines are dropped, while both spellings of X-A are kept in their
            // original order.
            Assert.Equal("POST /p HTTP/1.1\r\nHost: a:8080\r\nX-A: 1\r\nx-a: 2\r\n", session.oRequest.headers.ToString());
            // Lookup ignores case and joins repeated values as "1, 2".
            Assert.Equal("1, 2", session.oRequest.headers.AllValues("X-A"));
            Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", session.oResponse.headers.ToString());
            Assert.Equal("body", Encoding.UTF8.GetString(session.requestBodyBytes));
            // Invalid Base64 yields an empty body rather than an exception.
            Assert.Empty(session.responseBodyBytes);
        }

        [Fact]
        public void NonNumericStatusKeepsVersionAndUnknownStateIsClientDone()
        {
            Session session = SessionMapper.FromShowSessionMessage(new ShowSessionMessage
            {
                SessionId = "abc",
                State = "Sideways",
                ResponseHeadersRaw = "HTTP/2 abc Odd"
            });

            // A non-numeric id maps to 0, and the original string is kept in EverywhereSessionId.
            Assert.Equal(0, session.id);
            Assert.Equal("abc", session.EverywhereSessionId);
            Assert.Equal(SessionStates.ClientDone, session.state);
            // A non-numeric status becomes 200 OK, but the HTTP/2 version from the raw line is
            // kept.
            Assert.StartsWith("HTTP/2 200 OK", session.oResponse.headers.ToString());
        }

        [Fact]
        public void TruncationReasonsOverrideTransportedFlags()
        {
            Session session = SessionMapper.FromShowSessionMessage(new ShowSessionMessage
            {
                Flags = new Dictionary<string, string>
                {
                    [SessionMapper.ResponseBodyTruncatedFlag] = "old",
                    ["x-other"] = "kept"
                },
                ResponseBodyTruncatedReason = "Body over 10 MB"
            });

            // The truncation reason replaces the transported "old" value, and other flags pass
            // through with case-insensitive lookup.
            Assert.Equal("Body over 10 MB", session.oFlags[SessionMapper.ResponseBodyTruncatedFlag]);
            Assert.Equal("kept", session.oFlags["X-Other"]);
            // With no request reason given, no request truncation flag is added.
            Assert.False(session.oFlags.ContainsKey(SessionMapper.RequestBodyTruncatedFlag));
        }
    }
}
