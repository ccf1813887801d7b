/*
 * Plays the backend end of the host's named-pipe link. A test passes Name to the host, then calls
 * WaitForHost to accept the connection and read the Handshake, and then uses Send and Expect. A
 * background task reads framed messages into a blocking collection until the stream ends or a read
 * fails. After that, Expect drains what is left and then stops waiting.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipelines;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading.Tasks;
using Fiddler.InspectorHost.Contracts;
using Xunit;

namespace InspectorHostTests
{
    /// <summary>
    /// Plays the backend: serves a fresh named pipe and collects what the host sends.
    /// </summary>
    internal sealed class PipeBackend : IDisposable
    {
        /// <summary>
        /// The random suffix gives every instance its own pipe name, so tests do not meet each
        /// other's hosts.
        /// </summary>
        public readonly string Name = "inspector-test-" + Guid.NewGuid().ToString("N");
        private readonly NamedPipeServerStream pipe;
        private readonly BlockingCollection<(IpcMessageType Type, JsonElement Payload)> received =
            new BlockingCollection<(IpcMessageType Type, JsonElement Payload)>();

        public PipeBackend()
        {
            // With one allowed server instance, only a single client can connect under this name.
            pipe = new NamedPipeServerStream(Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous);
        }

        public HandshakeMessage WaitForHost()
        {
            // Waits up to 30 seconds for the host before failing the test.
            Assert.True(pipe.WaitForConnectionAsync().Wait(30000), "the host did not connect");
            // The reader starts only once the pipe is connected. Any read error ends the loop like
            // end of stream, and CompleteAdding lets a waiting TryTake return false at once
            // instead of running out its timeout.
            Task.Run(async () =>
            {
                PipeReader reader = PipeReader.Create(pipe);
                try
                {
                    while (await IpcMessageReader.ReadMessageAsync(reader) is { } message)
                    {
                        received.Add(message);
                    }
                }
                catch (Exception)
                {
                }
                received.CompleteAdding();
            });
            return Expect<HandshakeMessage>(IpcMessageType.Handshake);
        }

        public void Send<TPayload>(IpcMessageType type, TPayload payload)
        {
            // Serializes writers so frames from concurrent Send calls do not interleave on the
            // pipe.
            lock (pipe)
            {
                IpcMessageWriter.WriteAsync(pipe, type, payload).Wait();
            }
        }

        /// <summary>
        /// Skips other messages until one of the type (and matching the filter) arrives.
        /// </summary>
        public TPayload Expect<TPayload>(IpcMessageType type, Func<TPayload, bool> filter = null)
        {
            // The 30-second limit applies to each message, not to the whole call, and messages
            // that do not match are consumed and lost to later Expect calls.
            while (received.TryTake(out var message, 30000))
            {
                if (message.Type == type)
                {
                    TPayload payload = IpcMessageReader.DeserializePayload<TPayload>(message.Payload);
                    if (filter == null || filter(payload))
                    {
                        return payload;
                    }
                }
            }

            // Reached after 30 seconds of silence, or once the reader has finished and the
            // collection is empty.
            throw new TimeoutException("no " + type + " from the host");
        }

        public void Dispose()
        {
            pipe.Dispose();
        }
    }
}
