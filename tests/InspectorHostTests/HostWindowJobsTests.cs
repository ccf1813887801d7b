/*
 * Tests the inspector window inside this process instead of as a separate host. Each test's
 * constructor shows the window and loads the sample plug-in, and the test then sends session,
 * clear, theme, top-most and decode messages over the pipe. Every read of a control runs on the
 * window's thread through Invoke. Because messages arrive asynchronously, Eventually repeats such
 * reads every 50 ms for up to 15 seconds.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Fiddler.InspectorHost;
using Fiddler.InspectorHost.Contracts;
using Xunit;

namespace InspectorHostTests
{
    /// <summary>
    /// BackendConnection and InspectorHostWindow joined as Program joins them, on a UI thread of the
    /// test's own, with the test playing the backend. One UI thread serves the collection, made
    /// before any test in it uses WinForms, since Mono's WinForms posts async continuations to the
    /// thread that first used it; closing the pipe ends it.
    /// </summary>
    public sealed class HostWindowFixture : IDisposable
    {
        internal readonly PipeBackend Backend = new PipeBackend();
        internal InspectorHostWindow Window;
        private readonly Thread uiThread;

        public HostWindowFixture()
        {
            // The constructor waits on this event until the window and the connection exist on the
            // UI thread, so Backend.WaitForHost never runs before the connection has started.
            var ready = new ManualResetEventSlim();
            uiThread = new Thread(() =>
            {
                Window = new InspectorHostWindow();
                // Reading Handle creates the window's native handle now, on this thread, so Invoke
                // and BeginInvoke from test threads work before the window is ever shown.
                _ = Window.Handle;
                new BackendConnection(Backend.Name, Window).Start();
                ready.Set();
                // Application.Run returns only when the window closes, and that ends the thread
                // that Dispose joins.
                Application.Run(Window);
            });
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            ready.Wait();
            Backend.WaitForHost();
        }

        public void Dispose()
        {
            Backend.Dispose();
            // Dispose fails the run if closing the pipe has not closed the window and ended the UI
            // thread within 20 seconds.
            Assert.True(uiThread.Join(20000), "the host window did not close");
        }
    }

    /// <summary>
    /// The tests that use WinForms in this process, all after the fixture's UI thread exists.
    /// </summary>
    [CollectionDefinition(Name)]
    public sealed class HostWindowCollection : ICollectionFixture<HostWindowFixture>
    {
        public const string Name = "Host window";
    }

    [Collection(HostWindowCollection.Name)]
    public sealed class HostWindowJobsTests
    {
        private readonly PipeBackend backend;
        private readonly InspectorHostWindow window;

        public HostWindowJobsTests(HostWindowFixture host)
        {
            backend = host.Backend;
            window = host.Window;
            // Every test starts from a shown window. Show has to run on the UI thread, so it goes
            // through Invoke.
            window.Invoke(new Action(window.Show));
            // Each test loads the sample plug-in again and waits for InspectorsLoaded, so the tabs
            // exist before any session is sent. Here the hash is in the uppercase form that Sha256
            // returns, while the process test sends it lowercased.
            backend.Send(IpcMessageType.LoadInspectors, new LoadInspectorsMessage
            {
                InspectorAssemblyPaths = { HostProcess.SamplePlugin },
                InspectorAssemblyHashes = { [HostProcess.SamplePlugin] = HostProcess.Sha256(HostProcess.SamplePlugin) }
            });
            backend.Expect<InspectorsLoadedMessage>(IpcMessageType.InspectorsLoaded);
        }

        /// <summary>
        /// Invoke runs the read on the UI thread and returns its result as object, which is cast
        /// back to T.
        /// </summary>
        private T OnUi<T>(Func<T> read)
        {
            return (T)window.Invoke(read);
        }

        /// <summary>
        /// Polls the condition on the UI thread until it holds, sleeping 50 ms between tries, and
        /// fails once 15 seconds have passed.
        /// </summary>
        private void Eventually(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!OnUi(condition))
            {
                Assert.True(clock.ElapsedMilliseconds < 15000, "the window did not change as expected");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The one control of the type in the request or response pane: its tabs or a banner.
        /// </summary>
        private T Pane<T>(bool request) where T : Control
        {
            // Single throws unless the window holds exactly one SplitContainer and the chosen pane
            // holds exactly one control of type T. Panel1 is the request side and Panel2 the
            // response side.
            SplitContainer split = window.Controls.OfType<SplitContainer>().Single();
            return (request ? split.Panel1 : split.Panel2).Controls.OfType<T>().Single();
        }

        private TabControl Tabs(bool request)
        {
            return Pane<TabControl>(request);
        }

        private TextBox SelectedView(bool request)
        {
            return Tabs(request).SelectedTab.Controls.OfType<TextBox>().Single();
        }

        /// <summary>
        /// Later asserts expect the request body to show as "{}" and the response hex view to begin
        /// with 89 50 4E 47.
        /// </summary>
        private static ShowSessionMessage Session(string id, string responseType, bool activate = true)
        {
            return new ShowSessionMessage
            {
                SessionId = id,
                Url = "http://example.test/" + id,
                RequestHeadersRaw = "POST /" + id + " HTTP/1.1\r\nContent-Type: application/json",
                RequestBodyBase64 = "e30=",
                ResponseHeadersRaw = "HTTP/1.1 200 OK\r\nContent-Type: " + responseType,
                ResponseBodyBase64 = "iVBORw==",
                Activate = activate
            };
        }

        [Fact]
        public void ShowSessionPicksTheBestTabOnceShowsItReadOnlyWithBannersAndActivates()
        {
            // "image/png; q=1" still starts with "image/", so the hex inspector scores 90 against
            // the text inspector's 10 and becomes the selected response tab.
            ShowSessionMessage first = Session("1", "image/png; q=1");
            first.ResponseBodyTruncatedReason = "Response body over the limit";
            // The window is hidden first, so the later wait for Visible shows that Activate
            // brought it back.
            window.Invoke(new Action(window.Hide));
            backend.Send(IpcMessageType.ShowSession, first);
            Eventually(() => window.Visible);

            Assert.Equal("ResponseHexInspector", OnUi(() => Tabs(false).SelectedTab.Text));
            Assert.StartsWith("00000000  89 50 4E 47", OnUi(() => SelectedView(false).Text));
            // ReadOnly on each TextBox is what the inspector's bReadOnly sets, so both views must
            // have been made read-only.
            Assert.True(OnUi(() => SelectedView(false).ReadOnly && SelectedView(true).ReadOnly));
            Assert.Contains("{}", OnUi(() => SelectedView(true).Text));
            // The truncation reason appears in the response pane's label, while the request pane's
            // label stays hidden.
            Assert.Equal("Response body over the limit", OnUi(() => Pane<Label>(false).Visible ? Pane<Label>(false).Text : null));
            Assert.False(OnUi(() => Pane<Label>(true).Visible));

            window.Invoke(new Action(window.Hide));
            // Activate is false, so after the hidden window shows the new URL in its title it must
            // stay hidden until ActivateHost arrives.
            backend.Send(IpcMessageType.ShowSession, Session("2", "text/plain", activate: false));
            Eventually(() => window.Text.EndsWith("http://example.test/2"));
            Assert.False(OnUi(() => window.Visible));
            backend.Send(IpcMessageType.ActivateHost, new ActivateHostMessage());
            Eventually(() => window.Visible);
            // For text/plain the text inspector would score 80 against the hex inspector's 5, yet
            // the hex tab stays selected: the best tab is picked once, for the first session only.
            Assert.Equal("ResponseHexInspector", OnUi(() => Tabs(false).SelectedTab.Text));
            // Session 2 has no truncation reason, so the response banner is hidden again.
            Assert.False(OnUi(() => Pane<Label>(false).Visible));
        }

        [Fact]
        public void ClearThemeAndTopMostActOnTheWindow()
        {
            backend.Send(IpcMessageType.ShowSession, Session("1", "text/plain", activate: false));
            // After the clear, the window's own label shows and the previous session's URL leaves
            // the title.
            backend.Send(IpcMessageType.ClearSession, new ClearSessionMessage());
            Eventually(() => window.Controls.OfType<Label>().Single().Visible);
            Assert.DoesNotContain("example.test", OnUi(() => window.Text));

            backend.Send(IpcMessageType.SetTheme, new SetThemeMessage { IsDark = true, ThemeMode = "Dark" });
            // The dark theme is checked through the window background matching
            // HostTheme.Dark.WindowBackground.
            Eventually(() => window.BackColor == HostTheme.Dark.WindowBackground);
            backend.Send(IpcMessageType.SetTopMost, new SetTopMostMessage { TopMost = true });
            Eventually(() => window.TopMost);
        }

        [Fact]
        public void TheDecodeBannerDecodesThroughTheBackendAndReportsAFailure()
        {
            ShowSessionMessage session = Session("1", "text/plain", activate: false);
            // A gzip Content-Encoding on the request makes the request pane show its decode
            // button, whose click the test performs below.
            session.RequestHeadersRaw += "\r\nContent-Encoding: gzip";
            backend.Send(IpcMessageType.ShowSession, session);
            Eventually(() => Pane<Button>(true).Visible);

            // BeginInvoke queues the click without waiting for it, so this thread stays free to
            // answer the decode request that the click sends.
            window.BeginInvoke(new Action(() => Pane<Button>(true).PerformClick()));
            DecodeHttpBodyRequest decode = backend.Expect<DecodeHttpBodyRequest>(IpcMessageType.DecodeHttpBody);
            Assert.False(decode.Silent);
            // The request body goes out for decoding exactly as received, the two bytes '{' and
            // '}'.
            Assert.Equal(new byte[] { (byte)'{', (byte)'}' }, decode.Body);
            backend.Send(IpcMessageType.HttpBodyDecoded, new DecodeHttpBodyResponse { RequestId = decode.RequestId, Body = new byte[] { (byte)'o', (byte)'k' } });
            Eventually(() => !Pane<Button>(true).Visible);
            // After decoding, the view shows the new two-byte body, with a Content-Length of 2
            // following the existing Content-Type header.
            Assert.EndsWith("Content-Type: application/json\r\nContent-Length: 2\r\n\r\nok", OnUi(() => SelectedView(true).Text));

            // Sending the same session again brings back the encoded body and the button. The wait
            // also checks that the view no longer ends in "ok".
            backend.Send(IpcMessageType.ShowSession, session);
            Eventually(() => Pane<Button>(true).Visible && !SelectedView(true).Text.EndsWith("ok"));
            window.BeginInvoke(new Action(() => Pane<Button>(true).PerformClick()));
            decode = backend.Expect<DecodeHttpBodyRequest>(IpcMessageType.DecodeHttpBody);
            backend.Send(IpcMessageType.HttpBodyDecoded, new DecodeHttpBodyResponse { RequestId = decode.RequestId, Error = "Unsupported content encoding" });
            // A decode error is logged at Error level, naming the request body and the backend's
            // message.
            backend.Expect<HostLogMessage>(IpcMessageType.HostLog, log => log.Level == "Error" && log.Message.EndsWith("request body: Unsupported content encoding"));
            // The failure also opens a second form, which is closed on the UI thread so that later
            // tests find only the host window open.
            Eventually(() => Application.OpenForms.Count > 1);
            window.Invoke(new Action(() => Application.OpenForms.Cast<Form>().Single(form => form != window).Close()));
        }
    }
}
