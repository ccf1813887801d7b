/*
 * Defines the JSON shapes exchanged over the IPC pipe. The writer wraps a typed payload in
 * WireEnvelope. The reader parses into WireEnvelopeRaw, so the payload stays a JsonElement until
 * the type tag selects one of the message classes. Property initializers give string and
 * collection fields non-null defaults, and these remain when a field is absent from the received
 * JSON.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fiddler.InspectorHost.Contracts;

/// <summary>
/// Type has no enum converter, so it is written as the member's number. Reordering IpcMessageType
/// changes what each number means on the wire.
/// </summary>
internal sealed class WireEnvelope<TPayload>
{
    [JsonPropertyName("type")]
    public IpcMessageType Type { get; set; }

    [JsonPropertyName("payload")]
    public TPayload? Payload { get; set; }
}

internal sealed class WireEnvelopeRaw
{
    [JsonPropertyName("type")]
    public IpcMessageType Type { get; set; }

    /// <summary>
    /// If the payload property is missing, this stays a default JsonElement whose kind is
    /// undefined.
    /// </summary>
    [JsonPropertyName("payload")]
    public JsonElement Payload { get; set; }
}

/// <summary>
/// Carries the sender's protocol number and process id. Its int fields default to 0 when absent.
/// </summary>
public sealed class HandshakeMessage
{
    [JsonPropertyName("protocolVersion")]
    public int ProtocolVersion { get; set; }

    [JsonPropertyName("processId")]
    public int ProcessId { get; set; }

    [JsonPropertyName("hostAssemblyVersion")]
    public string HostAssemblyVersion { get; set; } = string.Empty;
}

public sealed class LoadInspectorsMessage
{
    [JsonPropertyName("inspectorAssemblyPaths")]
    public List<string> InspectorAssemblyPaths { get; set; } = new();

    [JsonPropertyName("inspectorAssemblyHashes")]
    public Dictionary<string, string> InspectorAssemblyHashes { get; set; } = new();

    [JsonPropertyName("themeMode")]
    public string ThemeMode { get; set; } = "Light";

    [JsonPropertyName("isDark")]
    public bool IsDark { get; set; }

    [JsonPropertyName("topMost")]
    public bool TopMost { get; set; }
}

public sealed class InspectorsLoadedMessage
{
    [JsonPropertyName("inspectors")]
    public List<LoadedInspectorInfo> Inspectors { get; set; } = new();
}

public sealed class LoadedInspectorInfo
{
    [JsonPropertyName("order")]
    public int Order { get; set; }

    [JsonPropertyName("isRequestInspector")]
    public bool IsRequestInspector { get; set; }

    [JsonPropertyName("isResponseInspector")]
    public bool IsResponseInspector { get; set; }

    [JsonPropertyName("typeName")]
    public string TypeName { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("assemblyPath")]
    public string AssemblyPath { get; set; } = string.Empty;

    /// <summary>
    /// This is the only nullable string in these messages, so the absence of an error is null
    /// rather than empty.
    /// </summary>
    [JsonPropertyName("loadError")]
    public string? LoadError { get; set; }
}

public sealed class ShowSessionMessage
{
    [JsonPropertyName("sessionId")]
    public string SessionId { get; set; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [JsonPropertyName("requestHeadersRaw")]
    public string RequestHeadersRaw { get; set; } = string.Empty;

    /// <summary>
    /// Bodies travel as explicit base64 strings. An empty string is the default when none is sent.
    /// </summary>
    [JsonPropertyName("requestBodyBase64")]
    public string RequestBodyBase64 { get; set; } = string.Empty;

    [JsonPropertyName("responseHeadersRaw")]
    public string ResponseHeadersRaw { get; set; } = string.Empty;

    [JsonPropertyName("responseBodyBase64")]
    public string ResponseBodyBase64 { get; set; } = string.Empty;

    [JsonPropertyName("requestBodyTruncatedReason")]
    public string RequestBodyTruncatedReason { get; set; } = string.Empty;

    [JsonPropertyName("responseBodyTruncatedReason")]
    public string ResponseBodyTruncatedReason { get; set; } = string.Empty;

    [JsonPropertyName("state")]
    public string State { get; set; } = string.Empty;

    [JsonPropertyName("flags")]
    public Dictionary<string, string> Flags { get; set; } = new();

    [JsonPropertyName("bitFlags")]
    public int BitFlags { get; set; }

    /// <summary>
    /// Defaults to true, so a message without an "activate" field deserializes with Activate set to
    /// true.
    /// </summary>
    [JsonPropertyName("activate")]
    public bool Activate { get; set; } = true;
}

public sealed class HostClosedMessage
{
    [JsonPropertyName("reason")]
    public string Reason { get; set; } = string.Empty;
}

public sealed class ErrorMessage
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Has no properties and serializes as {}. A payload object is still required, since
/// DeserializePayload rejects a null payload.
/// </summary>
public sealed class ActivateHostMessage
{
}

public sealed class SetTopMostMessage
{
    [JsonPropertyName("topMost")]
    public bool TopMost { get; set; }
}

public sealed class HostLogMessage
{
    /// <summary>
    /// Level is free text defaulting to "Information" rather than an enum.
    /// </summary>
    [JsonPropertyName("level")]
    public string Level { get; set; } = "Information";

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Has the same empty shape as ActivateHostMessage.
/// </summary>
public sealed class ClearSessionMessage
{
}

public sealed class SetThemeMessage
{
    [JsonPropertyName("isDark")]
    public bool IsDark { get; set; }

    [JsonPropertyName("themeMode")]
    public string ThemeMode { get; set; } = "Light";
}

public sealed class DecodeHttpBodyRequest
{
    [JsonPropertyName("silent")]
    public bool Silent { get; set; }

    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = string.Empty;

    [JsonPropertyName("transferEncoding")]
    public string TransferEncoding { get; set; } = string.Empty;

    [JsonPropertyName("contentEncoding")]
    public string ContentEncoding { get; set; } = string.Empty;

    /// <summary>
    /// System.Text.Json serializes byte[] as a base64 string, so unlike ShowSessionMessage no
    /// manual encoding is needed.
    /// </summary>
    [JsonPropertyName("body")]
    public byte[] Body { get; set; } = new byte[0];
}

public sealed class DecodeHttpBodyResponse
{
    [JsonPropertyName("truncated")]
    public bool Truncated { get; set; }

    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = string.Empty;

    /// <summary>
    /// The body is also base64 on the wire, and Error defaults to an empty string, not null, when
    /// absent.
    /// </summary>
    [JsonPropertyName("body")]
    public byte[] Body { get; set; } = new byte[0];

    [JsonPropertyName("error")]
    public string Error { get; set; } = string.Empty;
}
