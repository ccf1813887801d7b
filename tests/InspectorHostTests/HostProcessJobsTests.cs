/*
 * Runs the built host as a separate process, with a PipeBackend on the other end of the pipe, and
 * checks its life cycle end to end. It exits when the pipe closes, when no backend ever answers,
 * when its parent dies, on HostClosed, on a user's close and on a protocol violation. It also
 * approves plug-ins by hash and routes body decoding back over the pipe. Test parallelization is
 * off for the whole assembly, so these tests and the window tests run one after another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Fiddler.InspectorHost.Contracts;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InspectorHostTests
{
    /// <summary>
    /// The built host started as a process, with the test playing its backend on a real pipe.
    /// </summary>
    public class HostProcessJobsTests
    {
        /// <summary>
        /// WaitForExit with a timeout returns false while the process still runs, so a hung host
        /// fails the test instead of blocking it.
        /// </summary>
        private static void AssertExits(Process host, int withinMilliseconds = 20000)
        {
            Assert.True(host.WaitForExit(withinMilliseconds), "the host did not exit");
        }

        [Fact]
        public void HandshakeArrivesAndClosingThePipeEndsTheHost()
        {
            using (var backend = new PipeBackend())
            using (Process host = HostProcess.Start("--pipe " + backend.Name))
            {
                HandshakeMessage handshake = backend.WaitForHost();
                Assert.Equal(IpcProtocol.CurrentVersion, handshake.ProtocolVersion);
                Assert.Equal(host.Id, handshake.ProcessId);

                // Disposing the backend inside the using block closes its end of the pipe early,
                // and the host has to notice this and exit on its own.
                backend.Dispose();
                AssertExits(host);
            }
        }

        [Fact]
        public void WithoutABackendTheHostExitsAfterItsConnectTimeout()
        {
            var clock = Stopwatch.StartNew();
            using (Process host = HostProcess.Start("--pipe nobody-serves-" + Guid.NewGuid().ToString("N")))
            {
                AssertExits(host, 40000);
            }
            // The host must not quit at once: at least 9 seconds pass before it exits, yet it
            // still exits within the 40-second wait.
            Assert.InRange(clock.ElapsedMilliseconds, 9000, 40000);
        }

        [Fact]
        public void TheHostClosesWhenItsParentEnds()
        {
            // A 60-second sleep acts as a parent process whose lifetime the test controls.
            using (Process parent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            using (var backend = new PipeBackend())
            using (Process host = HostProcess.Start("--pipe " + backend.Name + " --parent-pid " + parent.Id))
            {
                backend.WaitForHost();
                // The host is still running 1.5 seconds after the handshake while the parent
                // lives, so its later exit follows from the kill.
                Assert.False(host.WaitForExit(1500));

                parent.Kill();
                AssertExits(host);
            }
        }

        [Fact]
        public void LoadsTheApprovedPluginDecodesThroughTheBackendLogsAndObeysHostClosed()
        {
            using (var backend = new PipeBackend())
            using (Process host = HostProcess.Start("--pipe " + backend.Name))
            {
                backend.WaitForHost();
                // Two assemblies are offered, but only the sample plug-in has a hash, given here
                // in lowercase. The second path names no file and has no hash entry, and its
                // report entry carries the missing-hash load error.
                backend.Send(IpcMessageType.LoadInspectors, new LoadInspectorsMessage
                {
                    InspectorAssemblyPaths = { HostProcess.SamplePlugin, "/missing/Plugin.dll" },
                    InspectorAssemblyHashes = { [HostProcess.SamplePlugin] = HostProcess.Sha256(HostProcess.SamplePlugin).ToLowerInvariant() },
                    IsDark = true,
                    TopMost = true
                });
                List<LoadedInspectorInfo> report = backend.Expect<InspectorsLoadedMessage>(IpcMessageType.InspectorsLoaded).Inspectors;
                // Only entries without a LoadError are compared, and they are sorted by name, so
                // the order in which the host reports them does not matter.
                Assert.Equal(
                    new[] { "RequestTextInspector", "ResponseHexInspector", "ResponseTextInspector" },
                    report.Where(i => i.LoadError == null).Select(i => i.DisplayName).OrderBy(n => n));
                Assert.Contains("no approved SHA-256 hash", report.Single(i => i.AssemblyPath == "/missing/Plugin.dll").LoadError);

                // The response text inspector is the best tab for text/plain; it asks the host's
                // decoder for the gzip body, which the host routes over the pipe.
                backend.Send(IpcMessageType.ShowSession, new ShowSessionMessage
                {
                    SessionId = "1",
                    RequestHeadersRaw = "GET / HTTP/1.1",
                    ResponseHeadersRaw = "HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Encoding: gzip",
                    ResponseBodyBase64 = "H4sIAAAAAAAAA8tIzcnJV0ivyixQSMpPqQQArdbJTA8AAAA="
                });
                // Silent is true because ResponseTextInspector passes true as the decoder's last
                // argument. Answering with an Error makes the inspector's catch log its raw-body
                // line, which reaches the backend as HostLog.
                DecodeHttpBodyRequest decode = backend.Expect<DecodeHttpBodyRequest>(IpcMessageType.DecodeHttpBody);
                Assert.Equal("gzip", decode.ContentEncoding);
                Assert.True(decode.Silent);
                backend.Send(IpcMessageType.HttpBodyDecoded, new DecodeHttpBodyResponse { RequestId = decode.RequestId, Error = "corrupt" });
                backend.Expect<HostLogMessage>(IpcMessageType.HostLog, log => log.Message.Contains("shows the raw body: corrupt"));

                // An Error sent by the backend does not end the host; the host logs it back in the
                // "[code]: message" form.
                backend.Send(IpcMessageType.Error, new ErrorMessage { Code = "E42", Message = "backend trouble" });
                backend.Expect<HostLogMessage>(IpcMessageType.HostLog, log => log.Message == "Backend reported error [E42]: backend trouble");

                backend.Send(IpcMessageType.HostClosed, new HostClosedMessage());
                AssertExits(host);
            }
        }

        [Fact]
        public void AUserCloseSendsHostClosed()
        {
            using (var backend = new PipeBackend())
            using (Process host = HostProcess.Start("--pipe " + backend.Name))
            {
                backend.WaitForHost();
                Thread.Sleep(1000);
                // The one-second sleep lets the window appear before it is looked up by title over
                // X11. Close is expected to return 1, and the host then reports a user close.
                Assert.Equal(1, X11WindowCloser.Close("Fiddler Everywhere - Custom Inspectors"));

                Assert.Equal("User closed the inspector window.", backend.Expect<HostClosedMessage>(IpcMessageType.HostClosed).Reason);
                AssertExits(host);
            }
        }

        /// <summary>
        /// A Handshake sent to the host and a message of type 99 both count as violations, and
        /// either one must make the host exit.
        /// </summary>
        [Theory]
        [InlineData(IpcMessageType.Handshake)]
        [InlineData((IpcMessageType)99)]
        public void AProtocolViolationEndsTheHost(IpcMessageType type)
        {
            using (var backend = new PipeBackend())
            using (Process host = HostProcess.Start("--pipe " + backend.Name))
            {
                backend.WaitForHost();
                backend.Send(type, new ClearSessionMessage());
                AssertExits(host);
            }
        }
    }
}
