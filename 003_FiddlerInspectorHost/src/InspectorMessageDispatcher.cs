using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Fiddler.InspectorHost.Contracts;

namespace Fiddler.InspectorHost;

internal sealed class InspectorMessageDispatcher : IDisposable
{
    internal const int MaxPendingCommands = 32;
    internal const int MaxPendingPayloadBytes = 32 * 1024 * 1024;

    /// <summary>
    /// Each entry keeps its encoded byte count so removal subtracts exactly what was added;
    /// Snapshot marks entries a later passive snapshot may replace.
    /// </summary>
    private readonly LinkedList<(IpcMessageType Type, JsonElement Payload, int Bytes, bool Snapshot)> pending = new();
    private readonly Func<IpcMessageType, JsonElement, Task> dispatchCommand;
    private readonly Action<JsonElement> completeDecode;
    private readonly object sync = new();
    private int pendingPayloadBytes;
    private bool running;
    private bool disposed;
    /// <summary>
    /// Tracks the current drain task; Completion reads it under the lock because Dispatch swaps it
    /// when a new drain starts.
    /// </summary>
    private Task commands = Task.CompletedTask;

    internal InspectorMessageDispatcher(
        Func<IpcMessageType, JsonElement, Task> dispatchCommand,
        Action<JsonElement> completeDecode)
    {
        this.dispatchCommand = dispatchCommand;
        this.completeDecode = completeDecode;
    }

    internal Task Completion
    {
        get
        {
            lock (sync) return commands;
        }
    }

    /// <summary>
    /// Commands run in arrival order on a background task; throws IpcProtocolViolationException
    /// when 32 entries are pending or the UTF-8 payload total would pass 32 MiB.
    /// </summary>
    internal void Dispatch(IpcMessageType type, JsonElement payload)
    {
        // Response messages unblock a decode started by command dispatch, so
        // they bypass the command queue instead of waiting behind the command.
        if (type == IpcMessageType.HttpBodyDecoded)
        {
            completeDecode(payload);
            return;
        }

        var snapshot = IsPassiveSnapshot(type, payload);
        // Counted as UTF-8 of the raw JSON text, so a payload of 10 ASCII characters costs 10
        // bytes; an absent payload costs 0.
        var bytes = payload.ValueKind == JsonValueKind.Undefined
            ? 0
            : Encoding.UTF8.GetByteCount(payload.GetRawText());
        lock (sync)
        {
            if (disposed) throw new ObjectDisposedException(nameof(InspectorMessageDispatcher));
            // A superseded snapshot is replaced in place—neither command allowance
            // changes, and its obsolete encoded payload stops counting.
            if (snapshot && pending.Last is { Value.Snapshot: true })
            {
                pendingPayloadBytes -= pending.Last.Value.Bytes;
                pending.RemoveLast();
            }
            // Written as a subtraction so the check never overflows: with 30 MiB pending, a 3 MiB
            // payload fails because 3 MiB exceeds the 2 MiB left.
            if (pending.Count >= MaxPendingCommands
                || bytes > MaxPendingPayloadBytes - pendingPayloadBytes)
            {
                throw new IpcProtocolViolationException(
                    "The inspector command queue exceeded its pending data limit.");
            }
            pending.AddLast((type, payload, bytes, snapshot));
            pendingPayloadBytes += bytes;
            // Only one drain runs at a time; the flag is cleared under the same lock once pending
            // is empty, so a command added afterwards always starts a new drain.
            if (!running)
            {
                running = true;
                commands = Task.Run(DrainCommandsAsync);
            }
        }
    }

    /// <summary>
    /// Dropping queued work here makes later Dispatch calls throw; a command already handed to
    /// dispatchCommand still runs to completion.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            disposed = true;
            pending.Clear();
            pendingPayloadBytes = 0;
        }
    }

    // A snapshot is "passive" when it neither presents nor scrolls the inspector.
    // These are the only commands safe to drop when the UI backs up behind a
    // captured body: superseding them in place (see Dispatch) keeps one pending
    // entry per command type, so a flood of callbacks cannot exhaust the queue.
    // Every other command either presents UI or needs a distinct intent and keeps
    // the FIFO path, retaining the hard backpressure bound.
    private static bool IsPassiveSnapshot(IpcMessageType type, JsonElement payload)
    {
        // ClearSession is always passive, whatever its payload.
        if (type == IpcMessageType.ClearSession) return true;
        if (type == IpcMessageType.ShowSession && payload.ValueKind == JsonValueKind.Object)
        {
            // A ShowSession without an Activate property counts as activating.
            var activate = true;
            foreach (var property in payload.EnumerateObject())
            {
                // When Activate appears more than once, the last boolean wins.
                if (string.Equals(property.Name, "Activate", StringComparison.OrdinalIgnoreCase))
                {
                    if (property.Value.ValueKind is not JsonValueKind.True
                        and not JsonValueKind.False)
                    {
                        // Guard validation keeps Activate scalar; treat anything
                        // else as an activating command rather than assuming it.
                        return false;
                    }
                    activate = property.Value.GetBoolean();
                }
            }
            return !activate;
        }
        return false;
    }

    // Commands still execute serially and in the order entering pending.
    // Execution remains outside the receive loop, preserving decode responses
    // and the required bounded handshake deadline even with a stalled body hook.
    private async Task DrainCommandsAsync()
    {
        try
        {
            while (true)
            {
                (IpcMessageType Type, JsonElement Payload, int Bytes, bool Snapshot) command;
                lock (sync)
                {
                    // Clearing running inside the lock that guards the empty check keeps Dispatch
                    // from adding an entry that nobody drains.
                    if (pending.First is null)
                    {
                        running = false;
                        return;
                    }
                    command = pending.First.Value;
                    pending.RemoveFirst();
                    pendingPayloadBytes -= command.Bytes;
                }
                // Awaited outside the lock so Dispatch can keep queuing while a command runs.
                await dispatchCommand(command.Type, command.Payload).ConfigureAwait(false);
            }
        }
        catch
        {
            // A failed command stops the queue for good; the exception surfaces through
            // Completion.
            Dispose();
            throw;
        }
    }
}
