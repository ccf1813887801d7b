/*
 * Writes one envelope per call as compact UTF-8 JSON followed by a single newline byte, the
 * framing that IpcMessageReader splits on, and then flushes the stream.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Fiddler.InspectorHost.Contracts;

public static class IpcMessageWriter
{
    /// <summary>
    /// Relaxed escaping leaves non-ASCII text unescaped. Control characters inside strings are
    /// still escaped, so the terminator is the only raw newline in a frame.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private static readonly byte[] NewlineBytes = Encoding.UTF8.GetBytes("\n");

    /// <summary>
    /// Serializes <paramref name="payload"/> into a UTF-8 JSON envelope + a terminating newline and
    /// writes it to <paramref name="stream"/>. Throws if the serialized envelope would exceed
    /// <see cref="IpcProtocol.MaxMessageSizeBytes"/>.
    /// </summary>
    public static async Task WriteAsync<TPayload>(
        Stream stream,
        IpcMessageType type,
        TPayload payload,
        CancellationToken cancellationToken = default)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new WireEnvelope<TPayload>
        {
            Type = type,
            Payload = payload
        }, SerializerOptions);

        // The size is checked before any byte is written, so an oversized message leaves the
        // stream untouched. The newline is not counted, which matches the reader's limit on the
        // line without it.
        if (json.Length > IpcProtocol.MaxMessageSizeBytes)
        {
            throw new IpcProtocolViolationException(
                $"Refusing to send oversized IPC message ({json.Length} bytes, type {type}); limit is {IpcProtocol.MaxMessageSizeBytes} bytes.");
        }

        await stream.WriteAsync(json, 0, json.Length, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(NewlineBytes, 0, NewlineBytes.Length, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
