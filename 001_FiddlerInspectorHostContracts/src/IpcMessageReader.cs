/*
 * Reads newline-delimited UTF-8 JSON envelopes from a PipeReader. ReadMessageAsync buffers until a
 * '\n' arrives, copies that line and passes it to ParseEnvelope. ParseEnvelope checks the envelope
 * and returns its type plus a raw payload. Callers then call DeserializePayload with the class
 * that matches that type. Every framing or schema failure surfaces as
 * IpcProtocolViolationException.
 */
using System;
using System.Buffers;
using System.IO.Pipelines;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Fiddler.InspectorHost.Contracts;

public static class IpcMessageReader
{
    private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Reads one newline-terminated, UTF-8 JSON envelope from <paramref name="reader"/>. Advances
    /// the reader past the consumed bytes. Returns <c>null</c> on a clean end-of-stream (reader
    /// fully drained with no pending partial line).
    /// </summary>
    /// <exception cref="IpcProtocolViolationException">
    /// The stream violated the framing/schema contract (message too large, malformed JSON, or an
    /// unknown <see cref="IpcMessageType"/>).
    /// </exception>
    public static async Task<(IpcMessageType Type, JsonElement Payload)?> ReadMessageAsync(
        PipeReader reader,
        CancellationToken cancellationToken = default)
    {
        while (true)
        {
            ReadResult result = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            System.Buffers.ReadOnlySequence<byte> buffer = result.Buffer;

            System.Buffers.ReadOnlySequence<byte> span = buffer;
            System.SequencePosition? newlinePosition =
                System.Buffers.BuffersExtensions.PositionOf(in span, (byte)'\n');

            if (newlinePosition != null)
            {
                // The line payload (sans the trailing newline) lives in [buffer.Start, position).
                System.Buffers.ReadOnlySequence<byte> linePayload = buffer.Slice(0, newlinePosition.Value);
                // A line of exactly MaxMessageSizeBytes is accepted. A line one byte longer is
                // rejected, even though its terminator arrived.
                if (linePayload.Length > IpcProtocol.MaxMessageSizeBytes)
                {
                    throw new IpcProtocolViolationException(
                        $"IPC message exceeded {IpcProtocol.MaxMessageSizeBytes} bytes without a terminator.");
                }

                byte[] lineBytes = linePayload.ToArray();
                // GetPosition(1, …) steps over the newline byte, so it is consumed but not
                // included in lineBytes. Any bytes after it stay buffered for the next call.
                reader.AdvanceTo(buffer.GetPosition(1, newlinePosition.Value));

                return ParseEnvelope(lineBytes);
            }

            if (buffer.Length > IpcProtocol.MaxMessageSizeBytes)
            {
                throw new IpcProtocolViolationException(
                    $"IPC message exceeded {IpcProtocol.MaxMessageSizeBytes} bytes without a terminator.");
            }

            // IsCompleted means the writing side has finished. An empty remainder is a normal
            // close and yields null, while leftover bytes mean a truncated frame.
            if (result.IsCompleted)
            {
                if (buffer.Length == 0)
                {
                    return null;
                }

                // Stream ended with a partial (unterminated) message — the peer disconnected
                // mid-write or sent a malformed frame.
                throw new IpcProtocolViolationException("IPC connection closed mid-message.");
            }

            // Marks everything as examined but nothing as consumed, so the next ReadAsync waits
            // for more bytes instead of returning the same buffer again.
            reader.AdvanceTo(buffer.Start, buffer.End);
        }
    }

    private static (IpcMessageType Type, JsonElement Payload) ParseEnvelope(byte[] json)
    {
        WireEnvelopeRaw? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<WireEnvelopeRaw>(json, SerializerOptions);
        }
        catch (JsonException ex)
        {
            throw new IpcProtocolViolationException("Malformed IPC message JSON.", ex);
        }

        if (envelope is null)
        {
            throw new IpcProtocolViolationException("Empty/null IPC envelope.");
        }

        // No enum converter is configured, so the type travels as a number. A value such as 99
        // deserializes without error and is rejected here.
        if (!Enum.IsDefined(typeof(IpcMessageType), envelope.Type))
        {
            throw new IpcProtocolViolationException($"Unknown IPC message type '{envelope.Type}'.");
        }

        return (envelope.Type, envelope.Payload);
    }

    /// <summary>
    /// The element is re-serialized to text and parsed again as TPayload with the shared options.
    /// </summary>
    public static TPayload DeserializePayload<TPayload>(JsonElement payload)
    {
        try
        {
            TPayload? result = JsonSerializer.Deserialize<TPayload>(payload.GetRawText(), SerializerOptions);
            // A literal JSON null payload lands here. This exception is not a JsonException, so it
            // escapes the catch below unchanged.
            if (result is null)
            {
                throw new IpcProtocolViolationException(
                    $"IPC payload for {typeof(TPayload).Name} was null.");
            }

            return result;
        }
        catch (JsonException ex)
        {
            throw new IpcProtocolViolationException(
                $"IPC payload did not match the expected schema for {typeof(TPayload).Name}.", ex);
        }
    }
}
