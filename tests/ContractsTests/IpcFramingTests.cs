/*
 * Checks the newline-delimited JSON framing that host and backend share. Messages written to a
 * stream read back in order with their payloads intact, and a clean end of stream gives null.
 * Truncated, unknown-typed, null, unterminated, oversized or mistyped input raises
 * IpcProtocolViolationException instead.
 */
using System.IO;
using System.IO.Pipelines;
using System.Text;
using System.Threading.Tasks;
using Fiddler.InspectorHost.Contracts;
using Xunit;

namespace ContractsTests;

public class IpcFramingTests
{
    /// <summary>
    /// PipeReader.Create over a MemoryStream gives the reader a fixed byte sequence that ends after
    /// its last byte, as a pipe whose far end has closed would.
    /// </summary>
    private static PipeReader ReaderOver(byte[] bytes) => PipeReader.Create(new MemoryStream(bytes));

    [Fact]
    public async Task WrittenMessagesReadBackInOrderThenEndCleanly()
    {
        var stream = new MemoryStream();
        // The URL holds a newline and a '<', so the test shows that such characters inside a
        // payload do not break the one-line-per-message framing.
        await IpcMessageWriter.WriteAsync(stream, IpcMessageType.ShowSession,
            new ShowSessionMessage { SessionId = "7", Url = "http://a/\n<b>", Activate = false });
        await IpcMessageWriter.WriteAsync(stream, IpcMessageType.HostLog, new HostLogMessage { Message = "hi" });
        PipeReader reader = ReaderOver(stream.ToArray());

        var first = (await IpcMessageReader.ReadMessageAsync(reader))!.Value;
        var show = IpcMessageReader.DeserializePayload<ShowSessionMessage>(first.Payload);
        var second = (await IpcMessageReader.ReadMessageAsync(reader))!.Value;

        Assert.Equal(IpcMessageType.ShowSession, first.Type);
        Assert.Equal("http://a/\n<b>", show.Url);
        Assert.False(show.Activate);
        Assert.Equal(IpcMessageType.HostLog, second.Type);
        Assert.Equal("hi", IpcMessageReader.DeserializePayload<HostLogMessage>(second.Payload).Message);
        // The stream ends right after the second message's terminator, and the reader reports that
        // clean end as null rather than as an error.
        Assert.Null(await IpcMessageReader.ReadMessageAsync(reader));
    }

    /// <summary>
    /// The four wires are a message cut off inside its JSON, a well-formed envelope with the
    /// unknown type 99, a literal null envelope, and a complete message that lacks its closing
    /// newline.
    /// </summary>
    [Theory]
    [InlineData("{\"type\":3,\"payload\":{\n")]
    [InlineData("{\"type\":99,\"payload\":{}}\n")]
    [InlineData("null\n")]
    [InlineData("{\"type\":3,\"payload\":{}}")]
    public async Task MalformedUnknownOrUnterminatedStreamsAreViolations(string wire)
    {
        PipeReader reader = ReaderOver(Encoding.UTF8.GetBytes(wire));

        await Assert.ThrowsAsync<IpcProtocolViolationException>(() => IpcMessageReader.ReadMessageAsync(reader));
    }

    [Fact]
    public async Task OversizedMessagesAreRefusedOnBothSides()
    {
        // The reader gets one byte more than the limit with no newline in it and must refuse it. A
        // message text of exactly MaxMessageSizeBytes characters goes over the limit once its JSON
        // envelope is added, so the writer refuses it too.
        var unterminated = new byte[IpcProtocol.MaxMessageSizeBytes + 1];
        var payload = new HostLogMessage { Message = new string('x', IpcProtocol.MaxMessageSizeBytes) };

        await Assert.ThrowsAsync<IpcProtocolViolationException>(() => IpcMessageReader.ReadMessageAsync(ReaderOver(unterminated)));
        await Assert.ThrowsAsync<IpcProtocolViolationException>(
            () => IpcMessageWriter.WriteAsync(new MemoryStream(), IpcMessageType.HostLog, payload));
    }

    /// <summary>
    /// Both frames read back as valid type 5 envelopes, and only decoding the payload as
    /// ErrorMessage fails: once for a null payload, and once for a code given as a number where
    /// ErrorMessage.Code is text.
    /// </summary>
    [Theory]
    [InlineData("{\"type\":5,\"payload\":null}\n")]
    [InlineData("{\"type\":5,\"payload\":{\"code\":4}}\n")]
    public async Task NullMissingOrMistypedPayloadsAreViolations(string wire)
    {
        var message = (await IpcMessageReader.ReadMessageAsync(ReaderOver(Encoding.UTF8.GetBytes(wire))))!.Value;

        Assert.Throws<IpcProtocolViolationException>(() => IpcMessageReader.DeserializePayload<ErrorMessage>(message.Payload));
    }
}
