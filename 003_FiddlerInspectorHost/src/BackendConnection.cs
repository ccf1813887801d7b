/*
 * Connects to the backend over a named pipe, sends a handshake, then reads messages in a loop and
 * passes each to a dispatcher built with two callbacks: one that applies backend commands to the
 * host window, and one that completes waiting body-decode requests. Outgoing frames from any
 * thread pass through one semaphore-guarded write method, so they never interleave. The activePipe
 * field is the shared connection state: it is set once connected, cleared on failure, and compared
 * by reference so that work tied to an old pipe is dropped. When the read loop ends for any
 * reason, pending decodes are failed and the WinForms application is told to exit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipelines;
using System.IO.Pipes;
using System.Threading;
using System.Text.Json;
using System.Threading.Tasks;
using System.Diagnostics;
using Fiddler.InspectorHost.Contracts;

namespace Fiddler.InspectorHost
{
    /// <summary>
    /// Owns the shell-to-backend named pipe, shuts the host down when the
    /// backend disappears, and forwards live session updates to the host UI.
    /// </summary>
    internal sealed class BackendConnection
    {
        private readonly string pipeName;
        private readonly InspectorHostWindow window;
        private readonly InspectorLoader loader;
        /// <summary>
        /// Volatile so every thread sees the current connection; it is null before connecting and
        /// after any failure. DispatchCommandAsync and DecodeHttpBodyAsync compare it by reference
        /// to tell the live pipe from one already torn down.
        /// </summary>
        private volatile NamedPipeClientStream? activePipe;
        /// <summary>
        /// Binary semaphore that serializes all writes in WriteMessageAsync; command replies,
        /// decode callers, log forwarding and the close notice can all try to write at the same
        /// time.
        /// </summary>
        private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Decode requests awaiting a reply, keyed by the hex request id sent to the backend.
        /// CompleteDecode removes and completes entries, and the disconnect paths fail whatever
        /// remains.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<DecodeHttpBodyResponse>> pendingDecodes =
            new ConcurrentDictionary<string, TaskCompletionSource<DecodeHttpBodyResponse>>();
        /// <summary>
        /// Resolves to the pipe once the handshake has been written, or to null if RunAsync ends
        /// first, so NotifyHostClosedAsync never waits past the connection's end. Continuations run
        /// asynchronously, so a waiter does not resume on RunAsync's thread.
        /// </summary>
        private readonly TaskCompletionSource<NamedPipeClientStream?> handshakeCompleted =
            new TaskCompletionSource<NamedPipeClientStream?>(
                TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Installs process-wide hooks. The Fiddler body decoder and the window's decoder both
        /// route through DecodeHttpBodyAsync, and Fiddler log lines plus HostDiagnostics messages
        /// are forwarded as HostLog messages. Until a pipe is active, decodes throw IOException and
        /// log lines are dropped.
        /// </summary>
        public BackendConnection(
            string pipeName,
            InspectorHostWindow window,
            bool waitForDebugger = false)
        {
            this.pipeName = pipeName;
            this.window = window;
            this.loader = new InspectorLoader(message => { FiddlerApplication.Log.LogString(message); });
            // This hook is synchronous, so it blocks the calling thread until the backend replies,
            // the 10-second timeout fires, or the connection fails.
            Utilities.HttpBodyDecoder =
                (transferEncoding, contentEncoding, body, silent) =>
                    DecodeHttpBodyAsync(
                        transferEncoding,
                        contentEncoding,
                        body,
                        silent).GetAwaiter().GetResult();
            // The window receives the task itself and always passes false for silent.
            this.window.BodyDecoder =
                (transferEncoding, contentEncoding, body) =>
                    DecodeHttpBodyAsync(
                        transferEncoding,
                        contentEncoding,
                        body,
                        false);

            // Every Fiddler log line is forwarded at Information level; HostDiagnostics supplies
            // its own level strings.
            FiddlerApplication.Log.OnLogString += (_, e) => QueueHostLog("Information", e.LogString);
            HostDiagnostics.MessageLogged += QueueHostLog;
        }

        public void Start()
        {
            // Fire-and-forget: the connection runs on a thread-pool thread, and RunAsync handles
            // all of its own failures, ending in ExitApplication.
            Task.Run(RunAsync);
        }

        private async Task RunAsync()
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous))
                {
                    // Waits up to 10,000 ms for the server end of the pipe; a timeout or refusal
                    // throws into the generic catch below, and the host shuts down.
                    await pipe.ConnectAsync(10000).ConfigureAwait(false);
                    // Published before the handshake, so decode requests and log forwarding can
                    // use the pipe as soon as it is connected.
                    activePipe = pipe;
                    // leaveOpen keeps the reader from owning the stream; the enclosing using block
                    // disposes the pipe.
                    PipeReader pipeReader = PipeReader.Create(pipe, new StreamPipeReaderOptions(leaveOpen: true));

                    await this.WriteMessageAsync(
                        pipe,
                        IpcMessageType.Handshake,
                        new HandshakeMessage
                        {
                            ProtocolVersion = 3,
                            HostAssemblyVersion = typeof(BackendConnection).Assembly.GetName().Version?.ToString() ?? "0.0.0.0",
                            ProcessId = Process.GetCurrentProcess().Id
                        }).ConfigureAwait(false);
                    // Only the first TrySetResult wins, so the null set in finally does not
                    // overwrite this pipe.
                    handshakeCompleted.TrySetResult(pipe);

                    // The command callback is bound to this specific pipe, which lets
                    // DispatchCommandAsync ignore commands once a different pipe, or no pipe, is
                    // active.
                    using (InspectorMessageDispatcher dispatcher =
                        new InspectorMessageDispatcher(
                            (type, payload) => DispatchCommandAsync(pipe, type, payload),
                            CompleteDecode))
                    {
                        while (true)
                        {
                            (IpcMessageType type, JsonElement payload)? item =
                                await IpcMessageReader.ReadMessageAsync(pipeReader).ConfigureAwait(false);
                            // A null message ends the read loop; control then leaves through the
                            // finally block and reaches ExitApplication, just as it does after an
                            // error.
                            if (item == null)
                            {
                                break;
                            }

                            dispatcher.Dispatch(item.Value.type, item.Value.payload);
                        }
                    }
                }
            }
            catch (IpcProtocolViolationException violation)
            {
                // Both catch blocks only log; cleanup and exit happen the same way whatever ended
                // the connection.
                FiddlerApplication.Log.LogFormat("IPC protocol violation, shutting down: {0}", violation.Message);
            }
            catch (Exception ex)
            {
                FiddlerApplication.Log.LogFormat("IPC connection failed, shutting down: {0}", ex.Message);
            }
            finally
            {
                // Runs on every exit path, including a failed connect, so handshake waiters get
                // null and no decode caller has to wait for its own timeout.
                activePipe = null;
                handshakeCompleted.TrySetResult(null);
                // Entries are failed but not removed here; each DecodeHttpBodyAsync call removes
                // its own entry in its finally block.
                foreach (TaskCompletionSource<DecodeHttpBodyResponse> pending in pendingDecodes.Values)
                {
                    pending.TrySetException(new IOException("The inspector backend disconnected."));
                }
            }

            ExitApplication();
        }

        /// <summary>
        /// Completes the decode request that matches the reply's RequestId. A reply with no id, no
        /// body, or a body over 10,485,760 bytes (10 MiB) is a protocol violation and throws.
        /// </summary>
        private void CompleteDecode(JsonElement payload)
        {
            DecodeHttpBodyResponse response =
                IpcMessageReader.DeserializePayload<DecodeHttpBodyResponse>(
                    payload);
            if (string.IsNullOrEmpty(response.RequestId) ||
                response.Body == null ||
                response.Body.Length > 10485760)
            {
                throw new IpcProtocolViolationException("Invalid decoded body response.");
            }

            // An id with no pending entry, such as one that already timed out and was removed, is
            // dropped silently rather than treated as an error.
            if (pendingDecodes.TryRemove(response.RequestId, out TaskCompletionSource<DecodeHttpBodyResponse> completion))
            {
                completion.TrySetResult(response);
            }
        }

        private async Task DispatchCommandAsync(
            NamedPipeClientStream pipe,
            IpcMessageType type,
            JsonElement payload)
        {
            // Commands that arrive for a pipe that is no longer active are discarded, so a
            // torn-down connection cannot drive the window.
            if (!ReferenceEquals(activePipe, pipe))
            {
                return;
            }

            try
            {
                await DispatchAsync(pipe, type, payload).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A stale or malformed command leaves the connection in an
                // unknown state; fail-closed by tearing the host down.
                FiddlerApplication.Log.LogFormat("IPC command failed, shutting down: {0}", ex.Message);
                // Mirrors RunAsync's cleanup: clear the shared pipe so new decodes and log writes
                // stop, fail every pending decode, dispose the pipe, and exit.
                activePipe = null;
                foreach (TaskCompletionSource<DecodeHttpBodyResponse> pending in pendingDecodes.Values)
                {
                    pending.TrySetException(
                        new IOException("The inspector IPC command failed."));
                }

                pipe.Dispose();
                ExitApplication();
            }
        }

        /// <summary>
        /// Sends one body to the backend for decoding and waits for the matching reply, which
        /// CompleteDecode finds by request id. A failure before the request is fully written
        /// disposes the pipe. A backend error or truncated output surfaces as InvalidDataException,
        /// and a missed 10-second deadline surfaces as TimeoutException.
        /// </summary>
        private async Task<byte[]> DecodeHttpBodyAsync(
            string transferEncoding,
            string contentEncoding,
            byte[] body,
            bool silent)
        {
            // This is the same 10,485,760-byte ceiling that CompleteDecode enforces on replies;
            // larger bodies are refused before the pipe is touched.
            if (body.Length > 10485760)
            {
                throw new InvalidDataException("The body exceeds the inspector IPC size limit.");
            }

            NamedPipeClientStream? pipe = activePipe;
            if (pipe == null)
            {
                throw new IOException("The inspector backend is not connected.");
            }

            // The "N" format gives 32 hex digits with no dashes.
            string requestId = Guid.NewGuid().ToString("N");
            TaskCompletionSource<DecodeHttpBodyResponse> completion =
                new TaskCompletionSource<DecodeHttpBodyResponse>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before the request is written, so a fast reply cannot arrive before its
            // entry exists.
            pendingDecodes[requestId] = completion;
            using CancellationTokenSource timeout =
                new CancellationTokenSource(TimeSpan.FromSeconds(10));
            bool requestWritten = false;

            // After 10 seconds the registration cancels the completion, and awaiting it then
            // throws OperationCanceledException, which the filtered catch turns into
            // TimeoutException. The same token also bounds the wait for the write lock and the
            // write itself.
            try
            {
                using CancellationTokenRegistration cancellation =
                    timeout.Token.Register(() => completion.TrySetCanceled());

                // Checked again after registration: if the connection changed in between, the
                // disconnect cleanup may already have run and would never fail this new entry.
                if (!ReferenceEquals(activePipe, pipe))
                {
                    throw new IOException("The inspector backend disconnected.");
                }

                await this.WriteMessageAsync(
                    pipe,
                    IpcMessageType.DecodeHttpBody,
                    new DecodeHttpBodyRequest
                    {
                        RequestId = requestId,
                        TransferEncoding = transferEncoding ?? string.Empty,
                        ContentEncoding = contentEncoding ?? string.Empty,
                        Body = body,
                        Silent = silent
                    },
                    timeout.Token).ConfigureAwait(false);
                // Marks that WriteMessageAsync returned normally; from here on, failures no longer
                // dispose the pipe.
                requestWritten = true;

                DecodeHttpBodyResponse response =
                    await completion.Task.ConfigureAwait(false);
                // A backend-reported error takes precedence over any body in the reply.
                if (!string.IsNullOrEmpty(response.Error))
                {
                    throw new InvalidDataException(response.Error);
                }
                // A truncated result counts as a failure rather than returning a partial body.
                if (response.Truncated)
                {
                    throw new InvalidDataException(
                        "The decoded body exceeds the inspector IPC size limit.");
                }

                return response.Body;
            }
            catch (OperationCanceledException)
                when (timeout.IsCancellationRequested)
            {
                // Only cancellations caused by this call's own timeout are translated; any other
                // OperationCanceledException propagates unchanged.
                throw new TimeoutException("Timed out waiting for the backend to decode the body.");
            }
            finally
            {
                // Always removes the entry, whether the request completed, timed out or failed, so
                // abandoned requests do not accumulate in the dictionary.
                pendingDecodes.TryRemove(requestId, out _);
                // If a write failed or was cancelled part-way, it may have left a partial frame on
                // the pipe, so the connection is closed rather than reused.
                if (!requestWritten)
                {
                    pipe.Dispose();
                }
            }
        }

        /// <summary>
        /// Applies one backend command. Window changes are marshalled to the UI thread; an unknown
        /// message type throws, which DispatchCommandAsync turns into a full shutdown.
        /// </summary>
        private async Task DispatchAsync(
            NamedPipeClientStream pipe,
            IpcMessageType type,
            JsonElement payload)
        {
            switch (type)
            {
                case IpcMessageType.LoadInspectors:
                    LoadInspectorsMessage loadMessage = IpcMessageReader.DeserializePayload<LoadInspectorsMessage>(payload);
                    MaybeWaitForDebugger();
                    // Filled inside the UI-thread lambda; because InvokeOnWindow is synchronous,
                    // both are set before the reply below is written.
                    List<InspectorLoader.LoadedInspector>? loaded = null;
                    List<LoadedInspectorInfo>? report = null;
                    // Loading, theming, populating the inspectors and setting the top-most flag
                    // all happen in one UI-thread call, in that order.
                    InvokeOnWindow(() =>
                    {
                        (List<InspectorLoader.LoadedInspector> loadedInspectors, List<LoadedInspectorInfo> reportedInspectors) =
                            loader.LoadApproved(
                                loadMessage.InspectorAssemblyPaths,
                                loadMessage.InspectorAssemblyHashes);
                        loaded = loadedInspectors;
                        report = reportedInspectors;
                        window.ApplyTheme(
                            HostTheme.Resolve(loadMessage.ThemeMode, loadMessage.IsDark),
                            loadMessage.ThemeMode);
                        window.SetInspectors(loaded);
                        window.TopMost = loadMessage.TopMost;
                    });
                    // The reply carries the loader's report and is sent only after the window has
                    // finished applying the loaded inspectors.
                    await this.WriteMessageAsync(
                        pipe,
                        IpcMessageType.InspectorsLoaded,
                        new InspectorsLoadedMessage { Inspectors = report }).ConfigureAwait(false);
                    break;
                case IpcMessageType.ShowSession:
                    ShowSessionMessage showMessage = IpcMessageReader.DeserializePayload<ShowSessionMessage>(payload);
                    // The session is built on the pipe thread; only the display step runs on the
                    // UI thread.
                    Session session = SessionMapper.FromShowSessionMessage(showMessage);
                    InvokeOnWindow(() =>
                    {
                        window.ShowSession(session);
                        // Without the Activate flag, the session is shown but the window's
                        // visibility and focus are left unchanged.
                        if (showMessage.Activate)
                        {
                            ActivateWindow();
                        }
                    });
                    break;
                case IpcMessageType.ActivateHost:
                    InvokeOnWindow(ActivateWindow);
                    break;
                case IpcMessageType.SetTopMost:
                    SetTopMostMessage topMostMessage = IpcMessageReader.DeserializePayload<SetTopMostMessage>(payload);
                    InvokeOnWindow(() => window.TopMost = topMostMessage.TopMost);
                    break;
                case IpcMessageType.SetTheme:
                    SetThemeMessage themeMessage = IpcMessageReader.DeserializePayload<SetThemeMessage>(payload);
                    InvokeOnWindow(() =>
                        window.ApplyTheme(
                            HostTheme.Resolve(themeMessage.ThemeMode, themeMessage.IsDark),
                            themeMessage.ThemeMode));
                    break;
                case IpcMessageType.ClearSession:
                    InvokeOnWindow(window.ClearSession);
                    break;
                case IpcMessageType.HostClosed:
                    // The backend announced its own orderly shutdown.
                    ExitApplication();
                    break;
                case IpcMessageType.Error:
                    // Backend errors are only logged; the connection stays open.
                    ErrorMessage errorMessage = IpcMessageReader.DeserializePayload<ErrorMessage>(payload);
                    FiddlerApplication.Log.LogFormat("Backend reported error [{0}]: {1}", errorMessage.Code, errorMessage.Message);
                    break;
                default:
                    // Any type not listed above is a protocol violation and throws.
                    throw new IpcProtocolViolationException(
                        string.Format("Unexpected message type from backend: {0}", type));
            }
        }

        private void MaybeWaitForDebugger()
        {
        }

        private void InvokeOnWindow(Action action)
        {
            // Synchronous marshalling keeps the backend's command-response
            // ordering (e.g. inspectorsLoaded) deterministic.
            window.Invoke(action);
        }

        /// <summary>
        /// Every outgoing frame passes through here. The token bounds both the wait for the lock
        /// and the write itself, and the lock is released even if the write throws.
        /// </summary>
        private async Task WriteMessageAsync<TPayload>(
            NamedPipeClientStream pipe,
            IpcMessageType type,
            TPayload payload,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            await writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await IpcMessageWriter.WriteAsync(pipe, type, payload, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                writeLock.Release();
            }
        }

        /// <summary>
        /// Waits for the handshake outcome; a null result means no connection was established, so
        /// nothing is sent. A failed write is logged rather than thrown.
        /// </summary>
        public async Task NotifyHostClosedAsync()
        {
            NamedPipeClientStream? pipe = await handshakeCompleted.Task.ConfigureAwait(false);
            if (pipe == null)
            {
                return;
            }

            try
            {
                await this.WriteMessageAsync(
                    pipe,
                    IpcMessageType.HostClosed,
                    new HostClosedMessage
                    {
                        Reason = "User closed the inspector window."
                    }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                FiddlerApplication.Log.LogFormat(
                    "Failed to send the inspector host close notification: {0}",
                    ex.Message);
            }
        }

        /// <summary>
        /// Forwards one log line to the backend without blocking the caller. Lines logged while no
        /// pipe is active are dropped, and write failures are swallowed.
        /// </summary>
        private void QueueHostLog(string level, string message)
        {
            NamedPipeClientStream? pipe = activePipe;
            if (pipe == null)
            {
                return;
            }
            // Background thread: a failure here must never cascade into the UI.
            _ = Task.Run(async () =>
            {
                try
                {
                    await this.WriteMessageAsync(
                        pipe,
                        IpcMessageType.HostLog,
                        new HostLogMessage { Level = level, Message = message }).ConfigureAwait(false);
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Shows the window if it is hidden, restores it if it is minimized, then brings it to the
        /// front; Activate comes last so that it acts on a visible, restored window.
        /// </summary>
        private void ActivateWindow()
        {
            if (!window.Visible)
            {
                window.Show();
            }

            if (window.WindowState == System.Windows.Forms.FormWindowState.Minimized)
            {
                window.WindowState = System.Windows.Forms.FormWindowState.Normal;
            }

            window.Activate();
        }

        /// <summary>
        /// Asks WinForms to exit on the UI thread; if marshalling there throws, the process is
        /// ended directly with exit code 0.
        /// </summary>
        private void ExitApplication()
        {
            try
            {
                InvokeOnWindow(() => System.Windows.Forms.Application.Exit());
            }
            catch
            {
                Environment.Exit(0);
            }
        }
    }
}
