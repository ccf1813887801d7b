/*
 * Builds a Fiddler session object from a transported show-session message. Raw header text is
 * split into lines. The first line goes to the request-line or status-line parser, and every later
 * line goes to the shared header-line parser. Both bodies are decoded from base64, and message
 * flags are copied before the truncation markers are added. Malformed IDs, states, status codes
 * and base64 fall back to defaults.
 */
using System;
using Fiddler.InspectorHost.Contracts;

namespace Fiddler.InspectorHost;

/// <summary>
/// Reconstructs a Fiddler <see cref="Session"/> from a transported
/// <see cref="ShowSessionMessage"/>. Visual/focus behavior stays on the UI thread; this mapper
/// only assembles the data model.
/// </summary>
internal static class SessionMapper
{
    /// <summary>
    /// These keys are written into the session flags only when the message carries a non-empty
    /// truncation reason, and the reason is stored as the flag value.
    /// </summary>
    internal const string RequestBodyTruncatedFlag = "X-Fiddler-RequestBodyTruncated";
    internal const string ResponseBodyTruncatedFlag = "X-Fiddler-ResponseBodyTruncated";

    public static Session FromShowSessionMessage(ShowSessionMessage message)
    {
        var session = new Session
        {
            EverywhereSessionId = message.SessionId,
            state = ParseState(message.State),
            BitFlags = (SessionFlags)message.BitFlags,
        };

        // A non-numeric session ID leaves the numeric ID at its default, while the string form is
        // still kept in EverywhereSessionId.
        if (int.TryParse(message.SessionId, out var id))
        {
            session.id = id;
        }

        session.oRequest.headers = ParseRequestHeaders(message.RequestHeadersRaw);
        session.oResponse.headers = ParseResponseHeaders(message.ResponseHeadersRaw);
        session.fullUrl = message.Url;
        session.requestBodyBytes = DecodeBase64(message.RequestBodyBase64);
        session.responseBodyBytes = DecodeBase64(message.ResponseBodyBase64);

        // Message flags are copied before the truncation markers, so a marker overwrites any
        // same-named entry that arrived in Flags.
        foreach (var entry in message.Flags)
        {
            session.oFlags[entry.Key] = entry.Value;
        }

        if (!string.IsNullOrEmpty(message.RequestBodyTruncatedReason))
        {
            session.oFlags[RequestBodyTruncatedFlag] = message.RequestBodyTruncatedReason;
        }

        if (!string.IsNullOrEmpty(message.ResponseBodyTruncatedReason))
        {
            session.oFlags[ResponseBodyTruncatedFlag] = message.ResponseBodyTruncatedReason;
        }

        return session;
    }

    /// <summary>
    /// Null, empty and invalid base64 all give an empty array, so a corrupt body looks the same as
    /// no body.
    /// </summary>
    private static byte[] DecodeBase64(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return Array.Empty<byte>();
        }

        try
        {
            return Convert.FromBase64String(value);
        }
        catch (FormatException)
        {
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    /// Matching ignores case, and a null or unrecognised state falls back to ClientDone.
    /// </summary>
    private static SessionStates ParseState(string state)
    {
        return Enum.TryParse<SessionStates>(state, ignoreCase: true, out var parsed)
            ? parsed
            : SessionStates.ClientDone;
    }

    private static HTTPRequestHeaders ParseRequestHeaders(string raw)
    {
        var headers = new HTTPRequestHeaders();
        var first = true;
        foreach (var line in SplitLines(raw))
        {
            if (first)
            {
                first = false;
                ParseRequestLine(line, headers);
                continue;
            }

            AddHeaderLine(line, headers);
        }

        return headers;
    }

    private static HTTPResponseHeaders ParseResponseHeaders(string raw)
    {
        var headers = new HTTPResponseHeaders();
        var first = true;
        foreach (var line in SplitLines(raw))
        {
            if (first)
            {
                first = false;
                ParseStatusLine(line, headers);
                continue;
            }

            AddHeaderLine(line, headers);
        }

        return headers;
    }

    private static void ParseRequestLine(string line, HTTPRequestHeaders headers)
    {
        // With a limit of three parts, "GET /a HTTP/1.1" fills method, path and version. Any
        // further spaces stay inside the version part.
        var parts = line.Split(new[] { ' ' }, 3);
        if (parts.Length >= 1)
        {
            headers.HTTPMethod = parts[0];
        }
        if (parts.Length >= 2)
        {
            headers.RequestPath = parts[1];
        }
        if (parts.Length >= 3)
        {
            headers.HTTPVersion = parts[2];
        }
    }

    private static void ParseStatusLine(string line, HTTPResponseHeaders headers)
    {
        // For "HTTP/1.1 404 Not Found", the limit of three keeps "Not Found" whole as the reason.
        // A non-numeric status skips SetStatus but still sets the version.
        var parts = line.Split(new[] { ' ' }, 3);
        if (parts.Length >= 2 && int.TryParse(parts[1], out var status))
        {
            headers.SetStatus(status, parts.Length >= 3 ? parts[2] : string.Empty);
        }
        if (parts.Length >= 1)
        {
            headers.HTTPVersion = parts[0];
        }
    }

    private static void AddHeaderLine(string line, HTTPHeaders headers)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        // Lines with no colon, or with a colon at position zero, have no header name and are
        // skipped. Splitting at the first colon turns "Host: a:8080" into Host and "a:8080".
        var colon = line.IndexOf(':');
        if (colon <= 0)
        {
            return;
        }

        var name = line.Substring(0, colon).Trim();
        var value = line.Substring(colon + 1).Trim();
        headers.Add(name, value);
    }

    private static string[] SplitLines(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return Array.Empty<string>();
        }
        // CRLF is normalised first, so both CRLF and bare LF separators yield the same lines.
        // Blank lines are then dropped by the header-line parser.
        return raw.Replace("\r\n", "\n").Split('\n');
    }
}
