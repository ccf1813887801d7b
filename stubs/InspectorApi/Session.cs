// Stand-in for the desktop application's plug-in API: the session model.
using System;
using System.Collections.Generic;

namespace Fiddler
{
    public enum SessionStates
    {
        Created,
        ReadingRequest,
        SendingRequest,
        ReadingResponse,
        SendingResponse,
        ClientDone,
        Done,
        Aborted
    }

    [Flags]
    public enum SessionFlags
    {
        None = 0,
        IsHttps = 1,
        RequestStreamed = 2,
        ResponseStreamed = 4
    }

    public sealed class SessionRequest
    {
        public HTTPRequestHeaders headers = new HTTPRequestHeaders();
    }

    public sealed class SessionResponse
    {
        public HTTPResponseHeaders headers = new HTTPResponseHeaders();
    }

    public class Session
    {
        public string EverywhereSessionId;
        public int id;
        public SessionStates state;
        public SessionFlags BitFlags;
        public string fullUrl;
        public byte[] requestBodyBytes = new byte[0];
        public byte[] responseBodyBytes = new byte[0];
        public readonly Dictionary<string, string> oFlags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly SessionRequest oRequest = new SessionRequest();
        public readonly SessionResponse oResponse = new SessionResponse();
    }
}
