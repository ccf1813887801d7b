namespace Fiddler.InspectorHost.Contracts;

/// <summary>
/// Members have no explicit values, and the reader accepts only defined values; reordering or
/// inserting members changes the numbers both sides send.
/// </summary>
public enum IpcMessageType
{
    Handshake,
    LoadInspectors,
    InspectorsLoaded,
    ShowSession,
    HostClosed,
    Error,
    ActivateHost,
    SetTopMost,
    HostLog,
    ClearSession,
    SetTheme,
    DecodeHttpBody,
    HttpBodyDecoded,
}

public static class IpcProtocol
{
    /// <summary>
    /// Sent in HandshakeMessage.ProtocolVersion.
    /// </summary>
    public const int CurrentVersion = 3;

    /// <summary>
    /// Largest single envelope (after JSON serialization) either side will accept.
    /// </summary>
    public const int MaxMessageSizeBytes = 16 * 1024 * 1024;

    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes; base64 grows bodies by about a third, so roughly 13.3
    /// MB of body text fits under the 16 MB envelope limit.
    /// </summary>
    public const int MaxInspectorBodySizeBytes = 10 * 1024 * 1024;
}

/// <summary>
/// Wire-protocol or schema violation.
/// </summary>
public sealed class IpcProtocolViolationException : System.Exception
{
    public IpcProtocolViolationException(string message) : base(message)
    {
    }

    public IpcProtocolViolationException(string message, System.Exception innerException)
        : base(message, innerException)
    {
    }
}
