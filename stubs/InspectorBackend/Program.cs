// Stand-in for the inspector host's backend: serves the named pipe, prints what the host sends,
// sends what is typed on standard input, and decodes HTTP bodies for the host.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipelines;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Fiddler.InspectorHost.Contracts;

namespace InspectorBackend;

internal static class Program
{
    private static readonly SemaphoreSlim WriteLock = new(1, 1);

    private static async Task<int> Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: InspectorBackend NAME [HOST-COMMAND [ARGS...]]");
            return 2;
        }

        using var pipe = new NamedPipeServerStream(args[0], PipeDirection.InOut, 1, PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous);
        if (args.Length > 1)
        {
            var start = new ProcessStartInfo(args[1]) { UseShellExecute = false };
            foreach (string argument in args[2..])
            {
                start.ArgumentList.Add(argument);
            }
            start.ArgumentList.Add("--pipe");
            start.ArgumentList.Add(args[0]);
            start.ArgumentList.Add("--parent-pid");
            start.ArgumentList.Add(Environment.ProcessId.ToString());
            Process.Start(start);
        }

        await pipe.WaitForConnectionAsync();
        Console.WriteLine("connected");
        Task reading = ReadHostAsync(pipe);
        _ = Task.Run(() => SendInputAsync(pipe));
        await reading;
        return 0;
    }

    private static async Task ReadHostAsync(Stream pipe)
    {
        PipeReader reader = PipeReader.Create(pipe);
        try
        {
            while (await IpcMessageReader.ReadMessageAsync(reader) is { } message)
            {
                if (message.Type != IpcMessageType.DecodeHttpBody)
                {
                    Console.WriteLine($"<- {message.Type} {message.Payload.GetRawText()}");
                    if (message.Type == IpcMessageType.HostClosed)
                    {
                        return;
                    }
                    continue;
                }

                var request = IpcMessageReader.DeserializePayload<DecodeHttpBodyRequest>(message.Payload);
                Console.WriteLine($"<- DecodeHttpBody requestId={request.RequestId} transferEncoding='{request.TransferEncoding}' " +
                    $"contentEncoding='{request.ContentEncoding}' body={request.Body.Length} bytes");
                DecodeHttpBodyResponse response = BodyDecoder.Decode(request);
                Console.WriteLine($"-> HttpBodyDecoded body={response.Body.Length} bytes truncated={response.Truncated} error='{response.Error}'");
                await SendAsync(pipe, IpcMessageType.HttpBodyDecoded, response);
            }
            Console.WriteLine("the host closed the pipe");
        }
        catch (Exception e) when (e is IOException || e is IpcProtocolViolationException || e is ObjectDisposedException)
        {
            Console.WriteLine("connection ended: " + e.Message);
        }
    }

    /// <summary>
    /// Each line is "Type {payload json}"; the end of input closes the pipe, as when the backend goes away.
    /// </summary>
    private static async Task SendInputAsync(Stream pipe)
    {
        while (Console.ReadLine() is { } line)
        {
            string[] parts = line.Trim().Split(' ', 2);
            if (parts[0].Length == 0)
            {
                continue;
            }

            try
            {
                if (!Enum.TryParse(parts[0], true, out IpcMessageType type) || int.TryParse(parts[0], out _))
                {
                    throw new FormatException($"unknown message type '{parts[0]}'");
                }
                using JsonDocument payload = JsonDocument.Parse(parts.Length > 1 ? parts[1] : "{}");
                await SendAsync(pipe, type, payload.RootElement);
            }
            catch (Exception e) when (e is FormatException || e is JsonException)
            {
                Console.WriteLine("skipped: " + e.Message);
            }
        }

        pipe.Dispose();
    }

    private static async Task SendAsync<TPayload>(Stream pipe, IpcMessageType type, TPayload payload)
    {
        await WriteLock.WaitAsync();
        try
        {
            await IpcMessageWriter.WriteAsync(pipe, type, payload);
        }
        finally
        {
            WriteLock.Release();
        }
    }
}
