/*
 * Hosts the loaded inspector instances in a WinForms window with the request pane on top and the
 * response pane below, and one owner-drawn tab per inspector. SetInspectors builds the tabs and
 * collects content controls that still use default colors. ShowSession and ClearSession then
 * switch the shared currentSession, and each tab change, session change or finished decode pushes
 * that session into the selected tab's inspector through UpdateSelectedInspector. Banners above
 * each pane report truncated bodies and offer an asynchronous decode through BodyDecoder, whose
 * result is dropped if the session, body or headers changed in the meantime. ApplyTheme recolors
 * the chrome and the collected controls, and in System mode WndProc reapplies the theme when the
 * Windows app theme flips.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Fiddler.InspectorHost
{
    /// <summary>
    /// The host window. It hosts unmodified Fiddler Classic custom inspector assemblies on the .NET Framework CLR,
    /// showing each one's rendered tab page.
    /// </summary>
    internal sealed class InspectorHostWindow : Form
    {
        /// <summary>
        /// The decoder used to render an encoded body for display, supplied by the inspector backend.
        /// </summary>
        internal Func<string, string, byte[], Task<byte[]>> BodyDecoder { get; set; }

        /// <summary>
        /// Clickable banners docked above each pane. UpdateDecodeBanners shows one only while its
        /// body is encoded and disables it while that pane's decode runs.
        /// </summary>
        private readonly Button requestDecodeBanner;
        private readonly Button responseDecodeBanner;

        /// <summary>Set while a decode is in flight so it cannot overlap itself.</summary>
        private bool isDecodingRequest;
        /// <summary>
        /// Response counterpart of isDecodingRequest. Both flags are cleared in DecodeBodyAsync's
        /// finally block, so a failed or dropped decode cannot leave a banner disabled.
        /// </summary>
        private bool isDecodingResponse;

        /// <summary>
        /// The one session this window currently hosts; <c>null</c> when zero or several are selected.
        /// </summary>
        private Session currentSession;
        /// <summary>
        /// Dark flag of the last applied theme. WndProc compares the OS preference it reads against
        /// this flag, so a setting-change message without an actual flip does not reapply the
        /// theme.
        /// </summary>
        private bool lastObservedOsDark;
        /// <summary>
        /// Reset by SetInspectors and set by the first ShowSession. The tab choice by content type
        /// therefore happens once per inspector set, and later sessions keep whatever tab the user
        /// picked.
        /// </summary>
        private bool hasAutoSelectedInitialTab;
        /// <summary>
        /// Windows message sent when a system setting changes. WndProc reads its lParam as the name
        /// of the changed setting.
        /// </summary>
        private const int WM_SETTINGCHANGE = 0x001A;
        /// <summary>
        /// Setting name that accompanies WM_SETTINGCHANGE when the app color scheme changes.
        /// Messages carrying any other name are ignored.
        /// </summary>
        private const string ImmersiveColorSetSettingName = "ImmersiveColorSet";
        private const string WindowTitle = "Fiddler Everywhere - Custom Inspectors (Preview)";
        private readonly SplitContainer split;
        private readonly TabControl requestTabs;
        private readonly TabControl responseTabs;
        /// <summary>
        /// Kept in the same order as the tabs they were added with, so a list index is also a tab
        /// index. SelectBestTab relies on this when it turns the best-scoring list entry into
        /// SelectedIndex.
        /// </summary>
        private readonly List<InspectorLoader.LoadedInspector> requestInspectors = new List<InspectorLoader.LoadedInspector>();
        private readonly List<InspectorLoader.LoadedInspector> responseInspectors = new List<InspectorLoader.LoadedInspector>();
        /// <summary>
        /// Filled by DiscoverThemableContent and recolored by ApplyContentTheme on every theme
        /// change. SetInspectors clears it together with the tabs.
        /// </summary>
        private readonly List<Control> themedContentControls = new List<Control>();
        private readonly Label noSessionLabel;
        /// <summary>
        /// Label banners docked at the top of each pane, next to the decode banners. ClearSession
        /// hides them.
        /// </summary>
        private readonly Label requestBodyOmittedBanner;
        private readonly Label responseBodyOmittedBanner;
        /// <summary>
        /// Read at paint time by DrawTabItem and by ApplyContentTheme, so it must be set before
        /// either runs.
        /// </summary>
        private HostTheme currentTheme = HostTheme.Light;
        /// <summary>
        /// Normalized by ApplyTheme to exactly Dark, System or Light. Only System lets WndProc
        /// follow the OS.
        /// </summary>
        private string currentThemeMode = "Light";

        /// <summary>Colors a control wears when nobody themed it, so it still shows the system palette.</summary>
        private static readonly HashSet<Color> DefaultBackColorCandidates = new HashSet<Color>
        {
            SystemColors.Control,
            SystemColors.Window,
            SystemColors.ControlLightLight,
            Color.White,
            Color.Transparent,
            Color.Empty
        };

        /// <summary>
        /// Text colors treated the same way as the background set. A control matching either set is
        /// themed, except grids, which are judged only by their BackgroundColor.
        /// </summary>
        private static readonly HashSet<Color> DefaultForeColorCandidates = new HashSet<Color>
        {
            SystemColors.ControlText,
            SystemColors.WindowText,
            Color.Black,
            Color.Empty
        };

        /// <summary>
        /// Builds the control tree once. Later inspector sets only replace tab pages, so the split,
        /// the banners and the no-session label persist. ApplyTheme sets the title bar only once a
        /// handle exists, and OnHandleCreated covers the case where it does not yet.
        /// </summary>
        public InspectorHostWindow()
        {
            Text = WindowTitle;
            Width = 900;
            Height = 700;
            MinimumSize = new Size(300, 200);
            StartPosition = FormStartPosition.CenterScreen;
            SetWindowIcon();

            split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal // Stacked top/bottom: request inspectors on top, response below
            };

            // Owner-drawn so DrawTabItem can paint the tab strip in theme colors.
            requestTabs = new TabControl
            {
                Dock = DockStyle.Fill,
                DrawMode = TabDrawMode.OwnerDrawFixed,
                SizeMode = TabSizeMode.Normal
            };

            responseTabs = new TabControl
            {
                Dock = DockStyle.Fill,
                DrawMode = TabDrawMode.OwnerDrawFixed,
                SizeMode = TabSizeMode.Normal
            };

            split.Panel1.Controls.Add(requestTabs);
            split.Panel2.Controls.Add(responseTabs);

            // Added after the tab controls. The BringToFront calls below put each fill-docked tab
            // control in front, so it is laid out after the top-docked banners and takes the
            // remaining space.
            requestDecodeBanner = CreateDecodeBanner("Request");
            responseDecodeBanner = CreateDecodeBanner("Response");
            split.Panel1.Controls.Add(requestDecodeBanner);
            split.Panel2.Controls.Add(responseDecodeBanner);

            requestBodyOmittedBanner = CreateBodyOmittedBanner();
            responseBodyOmittedBanner = CreateBodyOmittedBanner();
            split.Panel1.Controls.Add(requestBodyOmittedBanner);
            split.Panel2.Controls.Add(responseBodyOmittedBanner);

            // The banners dock to the top; the filled tab controls take the rest of each pane.
            requestTabs.BringToFront();
            responseTabs.BringToFront();

            // Async lambdas on events run as fire-and-forget handlers. DecodeBodyAsync catches its
            // own exceptions so none escape from them.
            requestDecodeBanner.Click += async (_, _) => await DecodeBodyAsync(true);
            responseDecodeBanner.Click += async (_, _) => await DecodeBodyAsync(false);

            Controls.Add(split);

            // Shown when anything but exactly one session is selected, instead of leaving a blank window.
            noSessionLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(Font.FontFamily, CONFIG.flFontSize + 1.0f),
                Text = "No single session selected.\nSelect exactly one session in Fiddler Everywhere to inspect it here.",
                Visible = false
            };
            Controls.Add(noSessionLabel);
            noSessionLabel.BringToFront(); // Overlays the tab strips, which persist across selections.

            // Strip idiom to match Fiddler Everywhere's Inspectors tabs
            requestTabs.DrawItem += DrawTabItem;
            responseTabs.DrawItem += DrawTabItem;

            // Starts in Light mode, so WndProc ignores OS theme changes until ApplyTheme is called
            // with System.
            ApplyTheme(currentTheme, "Light");

            // Switching tabs hands the current session to the newly selected inspector. Inspectors
            // on unselected tabs are only updated once they are selected.
            requestTabs.SelectedIndexChanged += (_, _) => UpdateSelectedInspector(requestTabs);
            responseTabs.SelectedIndexChanged += (_, _) => UpdateSelectedInspector(responseTabs);
        }

        /// <summary>
        /// Reuses the executable's associated icon. A failure is only logged and the window keeps
        /// its default icon.
        /// </summary>
        private void SetWindowIcon()
        {
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch (Exception e)
            {
                FiddlerApplication.Log.LogFormat("Failed to set the custom inspector host window icon: {0}", e);
            }
        }

        /// <summary>
        /// Creates one tab page per inspector that can handle a request/response body, each hosting the inspector's
        /// <see cref="Inspector2.AddToTab"/> output. Any inspector whose rendering throws shows the error in its tab.
        /// </summary>
        public void SetInspectors(IEnumerable<InspectorLoader.LoadedInspector> inspectors)
        {
            // Everything tied to the previous set is dropped, including the one-time tab
            // auto-selection, so the next ShowSession picks tabs again for the new set.
            requestTabs.TabPages.Clear();
            responseTabs.TabPages.Clear();
            requestInspectors.Clear();
            responseInspectors.Clear();
            themedContentControls.Clear();
            hasAutoSelectedInitialTab = false;

            // Sorted by each inspector's GetOrder value, and OrderBy is stable, so equal orders
            // keep loader order. An inspector flagged as both request and response goes only to
            // the request pane, because IsRequestInspector is tested first.
            foreach (InspectorLoader.LoadedInspector loaded in inspectors.OrderBy(i => i.Order))
            {
                TabControl tabControl = loaded.IsRequestInspector ? requestTabs : responseTabs;
                List<InspectorLoader.LoadedInspector> list = loaded.IsRequestInspector ? requestInspectors : responseInspectors;

                // Tag holds the instance so UpdateSelectedInspector can find the inspector for the
                // selected tab.
                TabPage page = new TabPage(loaded.Type.Name)
                {
                    Font = new Font(Font.FontFamily, CONFIG.flFontSize),
                    Tag = loaded.Instance,
                    BackColor = currentTheme.WindowBackground,
                    ForeColor = currentTheme.Text
                };

                try
                {
                    // AddToTab lets the inspector build its UI inside the page. Content discovery
                    // runs only after AddToTab and SetFontSize succeed, so a throwing inspector's
                    // controls are not collected for theming.
                    loaded.Instance.AddToTab(page);
                    loaded.Instance.SetFontSize(CONFIG.flFontSize);
                    DiscoverThemableContent(page);
                }
                catch (Exception e)
                {
                    // The page is still added with the error label, so tab indices keep matching
                    // the inspector lists.
                    page.Controls.Add(new Label
                    {
                        Dock = DockStyle.Fill,
                        Text = "This inspector failed to render:\n" + e.Message,
                        AutoSize = false
                    });
                }

                tabControl.TabPages.Add(page);
                list.Add(loaded);
            }

            // Themes the newly collected controls with whatever theme is current.
            ApplyContentTheme();
        }

        /// <summary>
        /// Collects the inspector content controls still wearing the system default palette, so the host theme
        /// can be applied to them. Web browser controls are left alone.
        /// </summary>
        private void DiscoverThemableContent(Control root)
        {
            // ToList snapshots the child collection before recursing. A WebBrowser and all its
            // descendants are skipped, because continue bypasses the recursive call. Children of
            // other controls are visited even when their parent was not collected.
            foreach (Control control in root.Controls.Cast<Control>().ToList())
            {
                if (control is WebBrowser)
                {
                    continue;
                }

                // A grid's empty area is painted with BackgroundColor rather than BackColor, so
                // that color decides whether the grid is collected.
                if (control is DataGridView grid)
                {
                    if (DefaultBackColorCandidates.Contains(grid.BackgroundColor))
                    {
                        themedContentControls.Add(grid);
                    }
                }
                else if (DefaultBackColorCandidates.Contains(control.BackColor) || DefaultForeColorCandidates.Contains(control.ForeColor))
                {
                    themedContentControls.Add(control);
                }

                DiscoverThemableContent(control);
            }
        }

        /// <summary>
        /// Shows the session the inspector backend resolved. On the first session after the inspectors were set,
        /// the tab best suited to each body's content type is selected.
        /// </summary>
        public void ShowSession(Session session)
        {
            // Shared with the tab and decode handlers. DecodeBodyAsync compares against this
            // reference to detect that the selection moved on during its await.
            currentSession = session;
            Text = WindowTitle + " - " + session.fullUrl;
            noSessionLabel.Visible = false;

            UpdateBodyOmittedBanners(session);

            if (!hasAutoSelectedInitialTab)
            {
                hasAutoSelectedInitialTab = true;
                // Null-conditional access yields null when a message or its headers are absent,
                // and SelectBestTab turns null into an empty content type.
                SelectBestTab(requestTabs, requestInspectors, session.oRequest?.headers?["Content-Type"]);
                SelectBestTab(responseTabs, responseInspectors, session.oResponse?.headers?["Content-Type"]);
            }

            // Both panes receive the session explicitly, because SelectedIndexChanged fires only
            // when the index actually moves. For example, when the best tab is index 0 and index 0
            // is already selected, no event fires.
            UpdateSelectedInspector(requestTabs);
            UpdateSelectedInspector(responseTabs);
            UpdateDecodeBanners();
        }

        /// <summary>
        /// Shows a banner over each pane whose body was truncated before it reached this host.
        /// </summary>
        private void UpdateBodyOmittedBanners(Session session)
        {
            // The flag's value is itself the banner text. A missing or empty flag hides the
            // banner.
            string requestBanner = session.oFlags.ContainsKey("X-Fiddler-RequestBodyTruncated") ? session.oFlags["X-Fiddler-RequestBodyTruncated"] : null;
            string responseBanner = session.oFlags.ContainsKey("X-Fiddler-ResponseBodyTruncated") ? session.oFlags["X-Fiddler-ResponseBodyTruncated"] : null;

            requestBodyOmittedBanner.Text = requestBanner;
            requestBodyOmittedBanner.Visible = !string.IsNullOrEmpty(requestBanner);

            responseBodyOmittedBanner.Text = responseBanner;
            responseBodyOmittedBanner.Visible = !string.IsNullOrEmpty(responseBanner);
        }

        /// <summary>Clears the session while zero or several are selected, so the window does not show a stale one.</summary>
        public void ClearSession()
        {
            // Inspectors keep their last assigned session. The label in front covers them, and
            // UpdateSelectedInspector does nothing while currentSession is null.
            currentSession = null;
            Text = WindowTitle;
            noSessionLabel.Visible = true;
            noSessionLabel.BringToFront();
            requestBodyOmittedBanner.Visible = false;
            responseBodyOmittedBanner.Visible = false;
            // Re-evaluates both decode banners against the cleared session.
            UpdateDecodeBanners();
        }

        private static Label CreateBodyOmittedBanner()
        {
            return new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 24,
                Padding = new Padding(8, 0, 8, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                Visible = false
            };
        }

        /// <summary>
        /// UpdateDecodeBanners later overwrites this text with the same idle wording, or with the
        /// decoding wording while a decode runs.
        /// </summary>
        private static Button CreateDecodeBanner(string label)
        {
            return new Button
            {
                Dock = DockStyle.Top,
                Height = 24,
                Text = label + " body is encoded. Click to decode.",
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 8, 0),
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand,
                Visible = false
            };
        }

        /// <summary>
        /// Shows the decode call-to-action over each pane whose body is encoded, and reflects a decode in flight.
        /// </summary>
        private void UpdateDecodeBanners()
        {
            // Visibility follows the current session. Enabled and Text follow the per-pane flags,
            // so a decode started on an earlier session keeps the new session's banner disabled
            // until it finishes.
            requestDecodeBanner.Visible = InspectorBodyDecoding.IsEncoded(currentSession?.oRequest?.headers, currentSession?.requestBodyBytes);
            responseDecodeBanner.Visible = InspectorBodyDecoding.IsEncoded(currentSession?.oResponse?.headers, currentSession?.responseBodyBytes);

            requestDecodeBanner.Enabled = !isDecodingRequest;
            responseDecodeBanner.Enabled = !isDecodingResponse;

            requestDecodeBanner.Text = isDecodingRequest ? "Decoding request body..." : "Request body is encoded. Click to decode.";
            responseDecodeBanner.Text = isDecodingResponse ? "Decoding response body..." : "Response body is encoded. Click to decode.";
        }

        /// <summary>
        /// Decodes one pane's encoded body and hands the decoded copy to the hosted inspector.
        /// </summary>
        private async Task DecodeBodyAsync(bool isRequest)
        {
            // Captured once, because after the await currentSession may point elsewhere. The
            // decoded bytes may only be applied to the session, headers and body they were
            // produced from.
            Session session = currentSession;
            HTTPHeaders headers = isRequest ? session?.oRequest?.headers : session?.oResponse?.headers;
            byte[] body = isRequest ? session?.requestBodyBytes : session?.responseBodyBytes;

            // Stops stale clicks and a second decode of the same pane. A request decode and a
            // response decode can still run at the same time.
            if (session == null || headers == null || body == null || !InspectorBodyDecoding.IsEncoded(headers, body)
                || (isRequest ? isDecodingRequest : isDecodingResponse))
            {
                return;
            }

            // Set before the first await. Handlers run one at a time on the UI thread, so a second
            // click cannot get past the guard once the flag is set.
            if (isRequest)
            {
                isDecodingRequest = true;
            }
            else
            {
                isDecodingResponse = true;
            }

            // Disables the banner and shows the decoding text while the await runs.
            UpdateDecodeBanners();

            try
            {
                // Throwing here sends a missing decoder down the same log-and-message path as a
                // decode failure.
                if (BodyDecoder == null)
                {
                    throw new InvalidOperationException("The inspector backend has not configured body decoding.");
                }

                byte[] decoded = await InspectorBodyDecoding.DecodeAsync(headers, body, BodyDecoder);

                // A closed window, another session, or a replaced body or header set leaves this result without effect.
                if (IsDisposed || !ReferenceEquals(currentSession, session)
                    || !ReferenceEquals(body, isRequest ? session.requestBodyBytes : session.responseBodyBytes)
                    || !ReferenceEquals(headers, isRequest ? session.oRequest?.headers : session.oResponse?.headers))
                {
                    return;
                }

                // Receives the same header object that the reference check just confirmed is still
                // on the session. The body is swapped in afterwards, so a later click finds the
                // headers and body it compares against already replaced.
                InspectorBodyDecoding.ApplyDecodedBody(headers, decoded);
                if (isRequest)
                {
                    session.requestBodyBytes = decoded;
                }
                else
                {
                    session.responseBodyBytes = decoded;
                }

                // Reassigns the session so the selected inspector renders the decoded bytes. Other
                // tabs in the pane pick them up when they are selected.
                UpdateSelectedInspector(isRequest ? requestTabs : responseTabs);
            }
            catch (Exception e)
            {
                // This handler must not surface as an unhandled exception on the UI thread.
                string part = isRequest ? "request" : "response";
                HostDiagnostics.LogError("Failed to decode the custom inspector " + part + " body: " + e.Message);
                // The message box appears only while the window is alive and still shows the same
                // session. Otherwise the failure is only logged.
                if (!IsDisposed && ReferenceEquals(currentSession, session))
                {
                    MessageBox.Show(this, "The " + part + " body could not be decoded.\n" + e.Message,
                        "Body decoding failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally
            {
                // Runs on every path, including the early return for a stale result, so the pane
                // is never left marked as busy.
                if (isRequest)
                {
                    isDecodingRequest = false;
                }
                else
                {
                    isDecodingResponse = false;
                }

                if (!IsDisposed)
                {
                    UpdateDecodeBanners(); // restores the label for whatever session is now current
                }
            }
        }

        /// <summary>
        /// Pushes currentSession into the inspector on one pane's selected tab. It does nothing
        /// without a session or when the tab's Tag is not an inspector, and it ends by refreshing
        /// the decode banners.
        /// </summary>
        private void UpdateSelectedInspector(TabControl tabControl)
        {
            Session session = currentSession;
            if (session == null)
            {
                return;
            }

            Inspector2 inspector = tabControl.SelectedTab?.Tag as Inspector2;
            if (inspector == null)
            {
                return;
            }

            try
            {
                inspector.AssignSession(session);

                // The host offers no writing, so an editable control would invite edits that go nowhere.
                if (inspector is IBaseInspector2 baseInspector)
                {
                    baseInspector.bReadOnly = true;
                }
            }
            catch (Exception e)
            {
                // Logged and swallowed so one throwing inspector cannot take the window down.
                HostDiagnostics.LogError(
                    $"Inspector '{inspector.GetType().FullName}' threw while assigning the session (tab: '{tabControl.SelectedTab?.Text}'): {e}");
            }

            UpdateDecodeBanners();
        }

        /// <summary>
        /// Selects the tab whose inspector scores highest for the body's content type; ties go to the first tab.
        /// </summary>
        private void SelectBestTab(TabControl tabControl, List<InspectorLoader.LoadedInspector> inspectors, string mimeType)
        {
            // An empty pane has nothing to select.
            if (tabControl.TabPages.Count == 0)
            {
                return;
            }

            // Parameters after the first ';' are dropped, so "text/html; charset=utf-8" is scored
            // as "text/html".
            string contentType = Utilities.TrimAfter(mimeType ?? string.Empty, ';');
            int bestIndex = 0;
            // Starting at int.MinValue means the first inspector always replaces the initial
            // value, and the strict comparison keeps the earliest of equal scores. For example,
            // scores 0, 50 and 50 select index 1.
            int bestScore = int.MinValue;
            for (int index = 0; index < inspectors.Count; index++)
            {
                int score = SafeScoreForContentType(inspectors[index].Instance, contentType);
                if (score > bestScore)
                {
                    bestScore = score;
                    bestIndex = index;
                }
            }

            // Keeps SelectedIndex within the tab pages even if the list and the tabs disagree in
            // length.
            if (bestIndex < tabControl.TabPages.Count)
            {
                tabControl.SelectedIndex = bestIndex;
            }
        }

        /// <summary>
        /// A throwing scorer counts as 0, so it still competes and wins if every other inspector
        /// scores below 0.
        /// </summary>
        private static int SafeScoreForContentType(Inspector2 instance, string mimeType)
        {
            try
            {
                return instance.ScoreForContentType(mimeType);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Gives the host window Fiddler Everywhere's dark/light chrome. In "System" mode the window follows later
        /// changes of the Windows app theme.
        /// </summary>
        public void ApplyTheme(HostTheme theme, string themeMode = "Light")
        {
            currentTheme = theme;
            // Unknown or null modes fall back to Light, which also turns off OS following in
            // WndProc.
            currentThemeMode = string.Equals(themeMode, "Dark", StringComparison.OrdinalIgnoreCase) ? "Dark"
                : string.Equals(themeMode, "System", StringComparison.OrdinalIgnoreCase) ? "System"
                : "Light";
            // Taken from the theme itself, so WndProc reacts only when the OS preference differs
            // from what is on screen.
            lastObservedOsDark = theme.IsDark;

            BackColor = theme.WindowBackground;
            ForeColor = theme.Text;
            split.BackColor = theme.Border;
            split.Panel1.BackColor = theme.WindowBackground;
            split.Panel2.BackColor = theme.WindowBackground;

            foreach (TabControl tabControl in new[] { requestTabs, responseTabs })
            {
                tabControl.BackColor = theme.WindowBackground;
                tabControl.ForeColor = theme.Text;
                foreach (TabPage page in tabControl.TabPages)
                {
                    page.BackColor = theme.WindowBackground;
                    page.ForeColor = theme.Text;
                }
            }

            noSessionLabel.BackColor = theme.WindowBackground;
            noSessionLabel.ForeColor = theme.SubtleText;

            // The decode call-to-action shares the truncation banner's colors.
            foreach (Control banner in new Control[] { requestBodyOmittedBanner, responseBodyOmittedBanner, requestDecodeBanner, responseDecodeBanner })
            {
                banner.BackColor = theme.IsDark ? Color.FromArgb(0x5C, 0x47, 0x0E) : Color.FromArgb(0xFF, 0xF4, 0xCE);
                banner.ForeColor = theme.IsDark ? Color.FromArgb(0xFF, 0xD9, 0x7A) : Color.FromArgb(0x6B, 0x4A, 0x00);
            }
            foreach (Button decodeBanner in new[] { requestDecodeBanner, responseDecodeBanner })
            {
                // Flat buttons draw a border unless its size is zero. With no border, the decode
                // banners look like the label banners.
                decodeBanner.FlatAppearance.BorderSize = 0;
            }

            // Without this a dark theme leaves the title bar light.
            if (IsHandleCreated)
            {
                NativeMethods.TrySetImmersiveDarkMode(Handle, theme.IsDark);
            }

            // The tab strips are owner-drawn and pick up the new colors only when repainted.
            requestTabs.Invalidate();
            responseTabs.Invalidate();

            ApplyContentTheme();
        }

        /// <summary>
        /// Applies the host theme to the inspector content controls found wearing the system default palette.
        /// </summary>
        private void ApplyContentTheme()
        {
            // Iterates a snapshot. Disposed controls are skipped, but they stay in the list until
            // the next SetInspectors.
            foreach (Control control in themedContentControls.ToList())
            {
                if (control.IsDisposed)
                {
                    continue;
                }

                try
                {
                    if (control is DataGridView grid)
                    {
                        grid.BackgroundColor = currentTheme.WindowBackground;
                        grid.GridColor = currentTheme.Border;
                        // Header cells use the custom header colors only while visual styles for
                        // headers are off.
                        grid.EnableHeadersVisualStyles = false;
                        grid.DefaultCellStyle.BackColor = currentTheme.WindowBackground;
                        grid.DefaultCellStyle.ForeColor = currentTheme.Text;
                        grid.DefaultCellStyle.SelectionBackColor = currentTheme.SelectedTabBackground;
                        grid.DefaultCellStyle.SelectionForeColor = currentTheme.Text;
                        grid.ColumnHeadersDefaultCellStyle.BackColor = currentTheme.StripBackground;
                        grid.ColumnHeadersDefaultCellStyle.ForeColor = currentTheme.Text;
                    }
                    else
                    {
                        control.BackColor = currentTheme.WindowBackground;
                        control.ForeColor = currentTheme.Text;
                    }
                }
                catch (Exception e)
                {
                    // A control that throws is logged, and the remaining controls are still
                    // themed.
                    HostDiagnostics.LogError("Failed to theme a custom inspector content control (" + control.GetType().FullName + "): " + e.Message);
                }
            }
        }

        /// <summary>
        /// Paints one tab of either strip: a filled background, centered text with an ellipsis when
        /// it is too long, and a 2-pixel accent bar along the bottom of the selected tab. Colors
        /// are read from currentTheme at paint time, so an Invalidate is all a theme change needs.
        /// </summary>
        private void DrawTabItem(object sender, DrawItemEventArgs e)
        {
            TabControl tabControl = sender as TabControl;
            if (tabControl == null)
            {
                return;
            }

            TabPage page = tabControl.TabPages[e.Index];
            bool selected = e.Index == tabControl.SelectedIndex;
            HostTheme theme = currentTheme;

            Color background = selected ? theme.SelectedTabBackground : theme.StripBackground;
            Color textColor = selected ? theme.Text : theme.SubtleText;

            using (SolidBrush brush = new SolidBrush(background))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }

            TextRenderer.DrawText(
                e.Graphics,
                page.Text,
                page.Font ?? tabControl.Font,
                e.Bounds,
                textColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            // Accent-colored strip under the selected tab.
            if (selected)
            {
                Rectangle accent = new Rectangle(e.Bounds.Left, e.Bounds.Bottom - 2, e.Bounds.Width, 2);
                using (SolidBrush brush = new SolidBrush(theme.Accent))
                {
                    e.Graphics.FillRectangle(brush, accent);
                }
            }
        }

        /// <summary>
        /// The title bar color needs a window handle. This covers ApplyTheme calls made before the
        /// handle existed and any later recreation of the handle.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            NativeMethods.TrySetImmersiveDarkMode(Handle, currentTheme.IsDark);
        }

        protected override void WndProc(ref Message m)
        {
            // The message is processed normally first, and theme handling only follows it.
            base.WndProc(ref m);

            // Only "System" mode follows the Windows app theme.
            if (m.Msg != WM_SETTINGCHANGE || !string.Equals(currentThemeMode, "System", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // lParam may be zero. Otherwise it points to a UTF-16 setting name.
            string setting = m.LParam == IntPtr.Zero ? null : Marshal.PtrToStringUni(m.LParam);
            if (!string.Equals(setting, ImmersiveColorSetSettingName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Reads the registry preference. A read failure counts as light.
            bool isDark = TryReadOsDarkPreference();
            if (isDark == lastObservedOsDark)
            {
                return;
            }

            // Resolves a fresh theme for System mode and passes System back, so OS following stays
            // on.
            ApplyTheme(HostTheme.Resolve("System", isDark), "System");
        }

        /// <summary>
        /// Reads the per-user AppsUseLightTheme value, and only an explicit 0 means dark. A missing
        /// key, a missing or non-integer value, or any exception yields false.
        /// </summary>
        private static bool TryReadOsDarkPreference()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", false))
                {
                    int? appsUseLightTheme = key?.GetValue("AppsUseLightTheme") as int?;
                    return appsUseLightTheme == 0;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
