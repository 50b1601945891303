/*
 * Implements the game list's own window plumbing: it builds the hidden info panel, the art tooltip
 * and the toast timer, resizes the DirectX swap chain, turns wheel messages and keys into
 * scrolling and navigation, and shows the config and log as separate borderless windows. The
 * overlays exclude each other: each toggle flips its flag first, closes any other open overlay,
 * builds a new Form owned by the main window, and closes again when that Form loses activation.
 * Redraws are not done on Paint: InvalidateView sets _isDirty and queues a single Render call
 * through BeginInvoke, so repeated requests collapse into one render.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using IV_Play.Data.Models;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Drawing = System.Drawing;
using Timer = System.Windows.Forms.Timer;

namespace IV_Play
{
    public partial class GameList : UserControl
    {
        private string _currentInfoText = "";
        private string _filter = "";
        private List<Game> _mainGameList = new List<Game>();
        /// <summary>
        /// Favourites are kept apart from the main list. CopyFilteredListToClipboard emits
        /// favourites first and then the main list.
        /// </summary>
        private List<Game> _favoriteGameList = new List<Game>();
        private List<Game> _activeGameList = new List<Game>();
        private List<SoftlistIndexItem> _originalSoftwareList = new List<SoftlistIndexItem>();
        /// <summary>
        /// Set when the client size changes so that the next render recomputes layout for the new
        /// dimensions.
        /// </summary>
        private bool _layoutDirty = true;
        private int _lastArtTypeBeforeNone = 1;
        private List<Game> _favoritesLetterGames = new List<Game>();
        private List<Game> _mainLetterGames = new List<Game>();
        private List<Game> _softlistLetterGames = new List<Game>();
        private readonly Dictionary<string, InfoParser> _datParsers = new Dictionary<string, InfoParser>();
        private readonly List<string> _datViewPaths = new List<string>();
        /// <summary>
        /// Render-request flag for InvalidateView. While it is true, further requests return at
        /// once. It starts true, so nothing is queued until the flag is cleared for the first time.
        /// </summary>
        private bool _isDirty = true;
        private readonly Queue<double> _frameTimes = new Queue<double>();
        private readonly Stopwatch _frameStopwatch = new Stopwatch();
        private int _artTypeAtCycleStart = -1;
        private Color4 _scrollbarTrackColor = new Color4(0.3f, 0.3f, 0.3f, 0.3f);
        private int _multiLaunchCount = 1;
        private readonly Stack<Game> _viewStack = new Stack<Game>();

        /// <summary>
        /// Everything beyond focus and style setup is skipped when DesignMode is true, so the
        /// designer host creates no timers, panels or settings.
        /// </summary>
        public GameList()
        {
            InitializeComponent();
            this.TabStop = true;
            this.TabIndex = 0;
            // Selectable lets the control take keyboard focus for ProcessDialogKey. Opaque stops
            // WinForms from erasing the background, because the DirectX swap chain covers the
            // whole client area.
            SetStyle(ControlStyles.Selectable | ControlStyles.Opaque, true);
            // Scrolling is done by hand through ScrollBy from WndProc and the navigation keys, so
            // the built-in scrollbars stay off.
            this.AutoScroll = false;

            if (!DesignMode)
            {
                Disposed += OnDisposed;
                _search = new GameListSearch(this);

                // The info panel starts hidden and holds one read-only rich text box that fills
                // it. Its background matches the text box.
                _infoPanel = new Panel
                {
                    Visible = false,
                    Padding = new Padding(10, 5, 5, 5),
                    BorderStyle = BorderStyle.None,
                    BackColor = Drawing.Color.FromArgb(30, 30, 30)
                };

                _infoTextBox = new RichTextBox
                {
                    Visible = true,
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    BorderStyle = BorderStyle.None,
                    BackColor = Drawing.Color.FromArgb(30, 30, 30),
                    ForeColor = SettingsManager.info_font_color,
                    ScrollBars = RichTextBoxScrollBars.Vertical,
                    TabStop = false
                };

                _infoPanel.Controls.Add(_infoTextBox);
                this.Controls.Add(_infoPanel);

                // Clicks on the text box and on its panel both go to the same overlay handler, so
                // the inner control does not swallow them.
                _infoTextBox.MouseDown += Overlay_MouseDown;
                _infoPanel.MouseDown += Overlay_MouseDown;
                _infoTextBox.GotFocus += _infoTextBox_GotFocus;
                _infoTextBox.LostFocus += _infoTextBox_LostFocus;
                _infoTextBox.PreviewKeyDown += _infoTextBox_PreviewKeyDown;

                // The tooltip appears 300 ms after hover and hides itself after 15 s. The hide
                // timer waits 500 ms, and its Tick stops the timer, so each Start gives exactly
                // one hide.
                _artInfoTooltip = new ToolTip { AutoPopDelay = 15000, InitialDelay = 300 };
                _artTooltipHideTimer = new Timer { Interval = 500 };
                _artTooltipHideTimer.Tick += (s, e) =>
                {
                    _artInfoTooltip.Hide(this);
                    _isArtTooltipVisible = false;
                    _artTooltipHideTimer.Stop();
                };

                this.MouseMove += GameList_MouseMove;

                // Toasts last 3000 ms. When the interval elapses, ToastTimer_Tick runs.
                _toastTimer = new Timer();
                _toastTimer.Interval = 3000;
                _toastTimer.Tick += ToastTimer_Tick;

                // Settings are loaded last, after the panel, text box and timers they may
                // configure already exist.
                LoadSettings(true);
                Logger.LogDebug("[GL] Constructor finished.");
            }
        }
        /// <summary>
        /// Releases the overlay forms, timers and info panel when the control is disposed. DirectX
        /// resources are released last.
        /// </summary>
        private void OnDisposed(object sender, EventArgs e)
        {
            LogDebug("Gamelist disposed.");
            _iconFadeInTimer?.Dispose();
            _infoPanel?.Dispose();
            _logOverlayForm?.Dispose();
            _configOverlayForm?.Dispose();
            _mameErrorOverlayForm?.Dispose();
            _toastTimer?.Dispose();
            DisposeDirectX();
        }
        protected override void OnResize(EventArgs e)
        {
            // Nothing is resized before DirectX is ready or while the client area has zero width
            // or height, as happens when the window is minimized.
            if (_isDirectXReady && _swapChain != null && ClientSize.Width > 0 && ClientSize.Height > 0)
            {
                LogDebug($"OnResize: Resizing DirectX buffers to {ClientSize.Width}x{ClientSize.Height}.");

                // DXGI refuses ResizeBuffers while any reference to a back buffer is still held.
                // The Direct2D target is therefore detached from the context and its bitmap
                // disposed first.
                if (_d2dContext != null)
                {
                    _d2dContext.Target = null;
                }
                _d2dTargetBitmap?.Dispose();
                _d2dTargetBitmap = null;

                // Keeps two buffers in the BGRA format that Direct2D draws into, sized to the new
                // client area.
                var result = _swapChain.ResizeBuffers(2, (uint)ClientSize.Width, (uint)ClientSize.Height, Format.B8G8R8A8_UNorm, SwapChainFlags.None);
                // If the resize fails, the whole DirectX stack is rebuilt. The method then returns
                // after base.OnResize and skips the resource rebuild below.
                if (result.Failure)
                {
                    LogDebug("FATAL: SwapChain.ResizeBuffers failed. Reinitializing DirectX.");
                    InitializeDirectX();
                    base.OnResize(e);
                    return;
                }

                // Resources are recreated against the resized buffers, layout is flagged for
                // recalculation, and a render is requested.
                CreateDeviceDependentResources();
                _layoutDirty = true;
                InvalidateView();
            }
            base.OnResize(e);
        }
        protected override void WndProc(ref Message m)
        {
            // Handle Mouse Wheel and Pointer (touchpad) Wheel
            if (m.Msg == WM_MOUSEWHEEL || m.Msg == WM_POINTERWHEEL)
            {
                // Get the scroll delta (high-order word of wParam)
                int delta = (short)((m.WParam.ToInt64() & 0xFFFF0000) >> 16);

                // A zero delta is marked handled without scrolling.
                if (delta == 0)
                {
                    m.Result = IntPtr.Zero;
                    return;
                }

                int scrollAmount;
                // A touchpad scrolls in proportion to its delta, half a row per 120 units. With
                // RowHeight 40, a delta of 120 gives 20 px and a delta of 30 gives 5 px; the int
                // cast truncates. A mouse wheel moves exactly one row per message, whatever the
                // size of the delta.
                if (m.Msg == WM_POINTERWHEEL)
                    scrollAmount = (int)(delta / 120.0 * (RowHeight / 2.0));
                else
                    scrollAmount = Math.Sign(delta) * RowHeight;

                // Apply the new absolute scroll position
                ScrollBy(-scrollAmount);
                // A positive delta means scrolling up, so ScrollBy receives the negated amount.
                m.Result = IntPtr.Zero;
                return; // Don't call base.WndProc for this message, we've handled it.
            }

            // For any other message, let the base class handle it.
            base.WndProc(ref m);
        }
        /// <summary>
        /// Returning true marks a key handled, so the base class does no dialog processing such as
        /// moving focus. Keys not matched here fall through to base.
        /// </summary>
        protected override bool ProcessDialogKey(System.Windows.Forms.Keys keyData)
        {
            // In Softlist, Esc shoudld exit the Softlist View
            if (keyData == System.Windows.Forms.Keys.Escape && (IsInSoftlistView || !string.IsNullOrEmpty(Filter)))
            {
                ExitSoftlistView();
                return true;
            }

            // --- Keyboard & Gamepad Navigation ---
            if (keyData == System.Windows.Forms.Keys.Down) { if (HandleFavoritesBoundary(System.Windows.Forms.Keys.Down)) return true; NavigateDown(1); return true; }
            if (keyData == System.Windows.Forms.Keys.Up) { if (HandleFavoritesBoundary(System.Windows.Forms.Keys.Up)) return true; NavigateUp(1); return true; }
            // A page in grid mode is the number of grid rows that fit in the client height, for
            // example 900 / 180 = 5. In list mode a page is Rows.
            if (keyData == System.Windows.Forms.Keys.PageDown) { NavigateDown(GridViewMode ? this.ClientRectangle.Height / _gridScrollRowHeight : Rows); return true; }
            if (keyData == System.Windows.Forms.Keys.PageUp) { NavigateUp(GridViewMode ? this.ClientRectangle.Height / _gridScrollRowHeight : Rows); return true; }
            if (keyData == System.Windows.Forms.Keys.Home) { NavigateTo(0); return true; }
            if (keyData == System.Windows.Forms.Keys.End) { NavigateTo(Count - 1); return true; }
            // Left and Right move one cell only in grid mode. In list mode they reach the base
            // class.
            if (keyData == System.Windows.Forms.Keys.Left && GridViewMode) { NavigateTo(SelectedRow - 1); return true; }
            if (keyData == System.Windows.Forms.Keys.Right && GridViewMode) { NavigateTo(SelectedRow + 1); return true; }
            if (keyData == System.Windows.Forms.Keys.Enter) { StartGame(1); return true; }

            return base.ProcessDialogKey(keyData);
        }
        /// <summary>
        /// Writes only when _debugMode is on. The "[GL]" prefix is the tag that
        /// PopulateColorizedLog colours light green.
        /// </summary>
        private void LogDebug(string message)
        {
            if (_debugMode)
            {
                Logger.LogDebug("[GL] " + message);
            }
        }
        /// <summary>
        /// Builds a message for this control's handle and runs it straight through WndProc,
        /// bypassing the message queue, so a caller can inject wheel messages. Reading Handle
        /// creates the window if it does not exist yet.
        /// </summary>
        public void SendMessage(int msg, IntPtr wParam, IntPtr lParam)
        {
            Message m = Message.Create(Handle, msg, wParam, lParam);
            WndProc(ref m);
        }
        /// <summary>
        /// Each toggle is called only while its flag is set, so every call here closes and none
        /// opens. The MAME error form has no flag and is closed and cleared directly.
        /// </summary>
        public void DismissAllOverlays()
        {
            if (_isDatOverlayActive)
            {
                ToggleDatOverlay();
            }
            if (_isLogOverlayActive)
            {
                ToggleLogOverlay();
            }
            if (_isConfigOverlayActive)
            {
                ToggleConfigOverlay();
            }
            if (_mameErrorOverlayForm != null)
            {
                _mameErrorOverlayForm.Close();
                _mameErrorOverlayForm = null;
            }
        }
        public void ToggleConfigOverlay()
        {
            // The flag is flipped before any form is closed. A Deactivate raised while closing
            // then sees false and does not toggle again.
            _isConfigOverlayActive = !_isConfigOverlayActive;
            LogDebug($"Config Overlay Toggled. Active: {_isConfigOverlayActive}");

            if (_isConfigOverlayActive)
            {
                _configOverlayForm?.Close(); // Close any existing one

                // Turn off other overlays
                if (_isDatOverlayActive)
                {
                    ToggleDatOverlay();
                }
                if (_isLogOverlayActive)
                {
                    ToggleLogOverlay();
                }
                if (_mameErrorOverlayForm != null)
                {
                    _mameErrorOverlayForm.Close();
                    _mameErrorOverlayForm = null;
                }

                // Owner keeps the overlay above the main window and out of the taskbar. The Form
                // is built anew on every open.
                _configOverlayForm = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual,
                    BackColor = Drawing.Color.FromArgb(45, 45, 48),
                    Owner = this.FindForm(),
                    Padding = new Padding(20)
                };

                // Activating any other window closes the overlay.
                _configOverlayForm.Deactivate += (s, args) => { if (_isConfigOverlayActive) ToggleConfigOverlay(); };

                Screen currentScreen = Screen.FromControl(this);
                // The window takes a third of the working-area width and its full height, centred
                // horizontally. For a 1920×1040 working area at the origin this gives a 640×1040
                // window at x = 640.
                int formWidth = currentScreen.WorkingArea.Width / 3;
                int formHeight = currentScreen.WorkingArea.Height;
                _configOverlayForm.Bounds = new Drawing.Rectangle(
                    currentScreen.WorkingArea.Left + (currentScreen.WorkingArea.Width - formWidth) / 2,
                    currentScreen.WorkingArea.Top,
                    formWidth,
                    formHeight
                );

                RichTextBox rtb = new RichTextBox
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    BackColor = Drawing.Color.FromArgb(20, 20, 20),
                    ForeColor = SettingsManager.info_font_color,
                    BorderStyle = BorderStyle.None,
                    Font = SettingsManager.info_font,
                    Padding = new Padding(5)
                };
                _configOverlayForm.Controls.Add(rtb);

                // --- KEY HANDLER ---
                rtb.KeyDown += (s, e) => {
                    RichTextBox rtbInstance = s as RichTextBox;
                    if (rtbInstance == null) return;
                    // F3, Escape and the tilde key close the overlay. The navigation keys are
                    // passed to ScrollOverlayText with the text box handle. SuppressKeyPress keeps
                    // the read-only box from handling them as well.
                    switch (e.KeyCode)
                    {
                        case System.Windows.Forms.Keys.F3:
                        case System.Windows.Forms.Keys.Escape:
                        case System.Windows.Forms.Keys.Oemtilde:
                            ToggleConfigOverlay();
                            e.Handled = true;
                            e.SuppressKeyPress = true;
                            break;
                        case System.Windows.Forms.Keys.PageUp:
                        case System.Windows.Forms.Keys.PageDown:
                        case System.Windows.Forms.Keys.Home:
                        case System.Windows.Forms.Keys.End:
                        case System.Windows.Forms.Keys.Up:
                        case System.Windows.Forms.Keys.Down:
                            ScrollOverlayText(rtbInstance.Handle, e.KeyCode);
                            e.Handled = true;
                            e.SuppressKeyPress = true;
                            break;
                    }
                };

                string content = "Could not read config file.";
                // A read failure shows its message in place of the file contents, so the overlay
                // still opens.
                try
                {
                    content = File.ReadAllText(SettingsManager.ConfigPath);
                }
                catch (Exception ex)
                {
                    content = "Error reading config file: " + ex.Message;
                }

                rtb.Text = content;
                // Puts the caret at the start so the config opens scrolled to the top.
                rtb.SelectionStart = 0;
                rtb.ScrollToCaret();

                // Activate gives the form focus, so keys reach the text box's handler and a later
                // click elsewhere raises Deactivate.
                _configOverlayForm.Show();
                _configOverlayForm.Activate();
            }
            else
            {
                _configOverlayForm?.Close();
                _configOverlayForm = null;
                this.SetFocus();
            }
        }
        public static void SuspendDrawing(Control control)
        {
            // WM_SETREDRAW with 0 stops the control from repainting until ResumeDrawing sends 1.
            // These calls go to the static four-argument SendMessage, not the instance overload
            // above.
            SendMessage(control.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
        }
        public static void ResumeDrawing(Control control)
        {
            SendMessage(control.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
            // Changes made while redraw was off were never painted, so Refresh forces one full
            // repaint.
            control.Refresh();
        }
        /// <summary>
        /// Rebuilds the text box one log line at a time. Each piece gets a colour by setting
        /// SelectionColor just before AppendText, which colours the text appended at the caret.
        /// </summary>
        private void PopulateColorizedLog(RichTextBox rtb, string content)
        {
            rtb.Clear();
            SuspendDrawing(rtb);

            // Define color palette
            var logContextColors = new Dictionary<string, Drawing.Color>
            {
                { "[SM]", Drawing.Color.Cyan },
                { "[GL]", Drawing.Color.LightGreen },
                { "[Main]", Drawing.Color.White },
                { "[PV]", Drawing.Color.LightYellow },
                { "[DBM]", Drawing.Color.Plum },
                { "[SLP]", Drawing.Color.MediumPurple },
                { "[XP]", Drawing.Color.CornflowerBlue },
                { "[ProcMgr]", Drawing.Color.Salmon },
                { "[AssetAudit]", Drawing.Color.Khaki },
                { "[AssetCache]", Drawing.Color.BurlyWood },
                { "[ArchiveProvider]", Drawing.Color.Pink },
                { "[ImageLoader]", Drawing.Color.Gold }
            };

            var timestampColor = Drawing.Color.Gray;
            var defaultColor = Drawing.Color.LightSkyBlue;
            var specialDefaultColor = SettingsManager.info_font_color;
            var errorColor = Drawing.Color.LightCoral;
            var warningColor = Drawing.Color.Orange;
            var successColor = Drawing.Color.LightGreen;

            // All three line-ending styles are split on, so mixed endings in the file still give
            // one entry per line.
            string[] lines = content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

            foreach (string line in lines)
            {
                // Blank or whitespace-only lines are kept as empty lines.
                if (string.IsNullOrWhiteSpace(line))
                {
                    rtb.AppendText(Environment.NewLine);
                    continue;
                }

                // Determine line color first
                Drawing.Color messageColor = specialDefaultColor;
                // The message colour is chosen in priority order: "FATAL" or "Error:"
                // (case-insensitive) first, then "Warning:", then "Success". Only the "Error:"
                // test ignores case.
                if (line.Contains("FATAL") || line.Contains("Error:", StringComparison.OrdinalIgnoreCase)) messageColor = errorColor;
                else if (line.Contains("Warning:")) messageColor = warningColor;
                else if (line.Contains("Success")) messageColor = successColor;

                // Regex to match the timestamp, optional context, and message
                var match = System.Text.RegularExpressions.Regex.Match(line, @"^(\d{2}:\d{2}:\d{2}\.\d{3}\s[AP]M:)\s*(\[[^\]]+\])?(.*)$");
                if (match.Success)
                {
                    // 1. Color the Timestamp
                    rtb.SelectionColor = timestampColor;
                    rtb.AppendText(match.Groups[1].Value + " ");

                    // 2. Color the Context Tag (if it exists)
                    if (match.Groups[2].Success)
                    {
                        string context = match.Groups[2].Value;
                        if (logContextColors.TryGetValue(context, out var contextColor))
                        {
                            rtb.SelectionColor = contextColor;
                        }
                        else
                        {
                            rtb.SelectionColor = defaultColor; // Color for unknown contexts
                        }
                        rtb.AppendText(context + " ");
                    }

                    // 3. Color the rest of the message
                    rtb.SelectionColor = messageColor;
                    rtb.AppendText(match.Groups[3].Value);
                }
                else
                {
                    // Fallback for lines without a timestamp or context format
                    rtb.SelectionColor = messageColor;
                    rtb.AppendText(line);
                }

                rtb.AppendText(Environment.NewLine);
            }

            ResumeDrawing(rtb);
        }
        public void ToggleLogOverlay()
        {
            // As with the config overlay, the flag is flipped before any form is closed, so the
            // Deactivate handler cannot re-enter.
            _isLogOverlayActive = !_isLogOverlayActive;
            LogDebug($"Log Overlay Toggled. Active: {_isLogOverlayActive}");

            if (_isLogOverlayActive)
            {
                _logOverlayForm?.Close(); // Close any existing overlay first

                // Turn off DAT overlay if it is open
                if (_isDatOverlayActive)
                {
                    ToggleDatOverlay();
                }
                // Configm
                if (_isConfigOverlayActive)
                {
                    ToggleConfigOverlay();
                }
                // MameError
                if (_mameErrorOverlayForm != null)
                {
                    _mameErrorOverlayForm.Close();
                    _mameErrorOverlayForm = null;
                }

                // The log is flushed before the file is read.
                Logger.FlushNow();
                // Read the log file's contents
                string content = "Could not read log file.";
                try
                {
                    content = File.ReadAllText(Logger.LogFilePath);
                }
                catch (Exception ex)
                {
                    content = "Error reading log file: " + ex.Message;
                }
        
                // Window width from the widest log line
                int textContentWidth = 0;
                string[] lines = content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                Font logFont = SettingsManager.info_font;
                var lineWidths = new List<int>();

                // Each non-empty line is measured with the font the text box will use, so the
                // widths match what is drawn.
                foreach (var line in lines)
                {
                    if (line.Length > 0)
                    {
                        // Use TextRenderer.MeasureText
                        Drawing.Size textSize = TextRenderer.MeasureText(line, logFont);
                        lineWidths.Add(textSize.Width);
                    }
                }

                if (lineWidths.Count > 0)
                {
                    lineWidths.Sort();
                    // Use the 93rd percentile to prevent long lines from stretching the window
                    int index = (int)(lineWidths.Count * 0.93);
                    index = Math.Clamp(index, 0, lineWidths.Count - 1);
                    textContentWidth = lineWidths[index];
                }

                // --- DYNAMIC FORM WIDTH ---
                Screen currentScreen = Screen.FromControl(this);
                int scrollbarWidth = SystemInformation.VerticalScrollBarWidth;
                int padding = 20;

                // The final width is the text width + margin + scrollbar width + control padding,
                // clamped between a third of the screen and 95% of the screen
                int dynamicWidth = textContentWidth + 50 + scrollbarWidth + padding;
                // The width is clamped between a third and 95% of the working area. On a 1920 px
                // screen a 1500 px text width gives 1500 + 50 + 17 + 20 = 1587 px, while a 300 px
                // text width is raised to 640 px.
                dynamicWidth = Math.Max(currentScreen.WorkingArea.Width / 3, Math.Min(dynamicWidth, (int)(currentScreen.WorkingArea.Width * 0.95)));

                // --- CREATE AND SHOW THE NEW INDEPENDENT FORM ---
                _logOverlayForm = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual,
                    BackColor = Drawing.Color.FromArgb(45, 45, 48),
                    Owner = this.FindForm(),
                    Padding = new Padding(20)
                };

                _logOverlayForm.Deactivate += (s, args) =>
                {
                    if (_isLogOverlayActive)
                    {
                        ToggleLogOverlay();
                    }
                };

                // Position it in the center of the app's screen
                // Use the calculated dynamicWidth for the initial bounds
                int formHeight = currentScreen.WorkingArea.Height;
                _logOverlayForm.Bounds = new Drawing.Rectangle(
                    currentScreen.WorkingArea.Left + (currentScreen.WorkingArea.Width - dynamicWidth) / 2,
                    currentScreen.WorkingArea.Top,
                    dynamicWidth, // Use dynamic width
                    formHeight
                );

                // With WordWrap off and both scrollbars on, lines wider than the window scroll
                // horizontally instead of wrapping.
                RichTextBox rtb = new RichTextBox
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    BackColor = Drawing.Color.FromArgb(20, 20, 20),
                    ForeColor = SettingsManager.info_font_color,
                    BorderStyle = BorderStyle.None,
                    Font = SettingsManager.info_font,
                    Padding = new Padding(5),
                    WordWrap = false // Ensure this is false for horizontal scrolling
                };
                rtb.ScrollBars = RichTextBoxScrollBars.Both;

                _logOverlayForm.Controls.Add(rtb);

                // Add key handler to the *new* textbox
                rtb.KeyDown += (s, e) =>
                {
                    var rtbInstance = s as RichTextBox;
                    if (rtbInstance == null) return;
                    // F2, Escape and the tilde key close the log. The navigation keys are
                    // forwarded to ScrollOverlayText as in the config overlay.
                    switch (e.KeyCode)
                    {
                        case System.Windows.Forms.Keys.F2:
                        case System.Windows.Forms.Keys.Escape:
                        case System.Windows.Forms.Keys.Oemtilde:
                            ToggleLogOverlay();
                            e.Handled = true;
                            e.SuppressKeyPress = true;
                            break;
                        case System.Windows.Forms.Keys.PageUp:
                        case System.Windows.Forms.Keys.PageDown:
                        case System.Windows.Forms.Keys.Home:
                        case System.Windows.Forms.Keys.End:
                        case System.Windows.Forms.Keys.Up:
                        case System.Windows.Forms.Keys.Down:
                            ScrollOverlayText(rtbInstance.Handle, e.KeyCode);
                            e.Handled = true;
                            e.SuppressKeyPress = true;
                            break;
                    }
                };

                PopulateColorizedLog(rtb, content);
                // The caret goes to the last character so the overlay opens at the newest entries.
                // PopulateColorizedLog ends every line with a newline.
                rtb.SelectionStart = rtb.Text.Length > 0 ? rtb.Text.Length - 1 : 0;
                rtb.ScrollToCaret();

                _logOverlayForm.Show();
                _logOverlayForm.Activate(); // Give it focus
            }
            else
            {
                _logOverlayForm?.Close();
                _logOverlayForm = null;
                this.SetFocus(); // Return focus to the game list
            }
        }
        public void CopyFilteredListToClipboard()
        {
            // What is copied is the favourites list followed by the main list: the rows shown,
            // as GetNodeAtRow reads them.
            if (this.Count == 0)
            {
                LogDebug("Copy to clipboard aborted: List is empty.");
                return;
            }

            try
            {
                StringBuilder sb = new StringBuilder();

                // Add a header row
                sb.AppendLine("Name\tDescription\tYear\tManufacturer");

                // Combine the lists
                var allGames = _favoriteGameList.Concat(_mainGameList);

                foreach (var game in allGames)
                {
                    sb.AppendLine($"{game.Name}\t{game.Description}\t{game.Year}\t{game.Manufacturer}");
                }

                Clipboard.SetText(sb.ToString());
                // Concat is lazy, so Count() walks both lists again. The count excludes the header
                // row.
                LogDebug($"Copied {allGames.Count()} games to the clipboard.");
            }
            catch (Exception ex)
            {
                LogDebug("Error copying to clipboard: " + ex.Message);
            }
        }
        public void SuppressArtUpdate(bool suppress)
        {
            _suppressArtUpdate = suppress;
        }
        public void TogglePerformanceOverlay()
        {
            // A render is requested even when nothing is dirty. The queued callback in
            // InvalidateView renders while _showPerfOverlay is on.
            _showPerfOverlay = !_showPerfOverlay;
            LogDebug("Performance overlay toggled " + (_showPerfOverlay ? "ON" : "OFF") + ".");
            InvalidateView();
        }
        public void InvalidateView()
        {
            // If there is no window handle yet, the flag is still set but nothing is queued, so
            // later calls return here until the flag is cleared.
            if (_isDirty) return;

            _isDirty = true;
            if (IsHandleCreated && !IsDisposed)
            {
                // We don't need to call the synchronous Invalidate() anymore.
                // Instead, we just schedule our Render() method to be called on the UI thread.
                this.BeginInvoke(new System.Action(() =>
                {
                    // The conditions are checked again when the queued call runs. A pending
                    // request renders only if the view is still dirty or the performance overlay
                    // or a toast needs redrawing.
                    if (_isDirty || _showPerfOverlay || _toastActive)
                    {
                        Render();
                    }
                }));
            }
        }
    }
}
