/*
 * Builds a small, pinnable WPF window from an inline XAML string, binds two provider cards to its
 * named elements, and keeps those cards filled with usage readings. A one-second timer redraws the
 * reset countdowns and the "Updated" label. A one-minute timer, the refresh button and the first
 * render all call RefreshLiveAsync, which runs both readers off the UI thread and applies either a
 * reading or an error to each panel. Each panel keeps its own check interval and rate-limit
 * backoff. Successful readings are written as JSON under the local application data folder, and
 * window size, position and pin state persist to a separate state file. A layout transform scales
 * all content to the window and switches the cards between stacked and side-by-side layouts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Windows.Markup;
using System.Web.Script.Serialization;

namespace UsageGlance
{
    /// <summary>
    /// Owns the window and every piece of UI state. The constructor parses XAML and starts
    /// DispatcherTimers, so it has to run on the UI thread.
    /// </summary>
    internal sealed class UsageWindowController
    {
        public Window Window { get; private set; }
        /// <summary>
        /// Design width of one card column at scale 1. It is used both when measuring cards and
        /// when computing the fit scale.
        /// </summary>
        private const double CardWidth = 360;
        /// <summary>
        /// Horizontal padding allowance for the scale fit, and also the inset from the screen
        /// corner when no position has been saved.
        /// </summary>
        private const double SideMargins = 24;
        /// <summary>
        /// Fixed vertical space taken by the header and footer at scale 1, added to the card
        /// heights when fitting.
        /// </summary>
        private const double HeaderFooterHeight = 82;
        /// <summary>
        /// Matches the 44-unit header grid and the WindowChrome caption height in the XAML, so the
        /// drag area can be rescaled to the header's scaled height.
        /// </summary>
        private const double CaptionHeight = 44;
        /// <summary>
        /// Indexed by button order (small, medium, large). Stacked presets are portrait and are
        /// used while the cards sit one above the other.
        /// </summary>
        private static readonly Size[] StackedPresets = new[] { new Size(300, 380), new Size(380, 480), new Size(500, 630) };
        /// <summary>
        /// Landscape counterparts of the stacked presets, chosen instead while the layout is side
        /// by side.
        /// </summary>
        private static readonly Size[] WidePresets = new[] { new Size(640, 264), new Size(800, 330), new Size(1040, 430) };
        private const double MinScale = 0.55, MaxScale = 2.5;
        private ScaleTransform _scale;
        private Grid _providers;
        /// <summary>
        /// True while a scale update is queued on the dispatcher, so repeated requests collapse
        /// into one pass.
        /// </summary>
        private bool _scalePending;
        private Button[] _sizeButtons;
        private Button _fullButton;
        private TextBlock _fullIcon;
        /// <summary>
        /// Non-null only while the window fills the work area. It holds the bounds to return to and
        /// is what SaveState persists in that mode.
        /// </summary>
        private Rect? _restoreBounds;
        private readonly RotateTransform _refreshSpin = new RotateTransform();
        private readonly ProviderPanel _codex;
        private readonly ProviderPanel _claude;
        private readonly TextBlock _updatedLabel;
        private readonly Button _pinButton;
        private readonly TextBlock _pinIcon;
        private readonly Button _refreshButton;
        private readonly Brush _amber = BrushFrom("#FFF2B75B");
        private readonly Brush _red = BrushFrom("#FFF2727F");
        private readonly Brush _muted = BrushFrom("#FF8D96A8");
        private readonly Brush _primary = BrushFrom("#FFF2F4F8");
        private readonly string _stateDirectory;
        private readonly string _statePath;
        /// <summary>
        /// SaveState returns early while this is true; the constructor clears it as its last step.
        /// </summary>
        private bool _loading = true;
        private bool _refreshing;
        /// <summary>
        /// Null until the first UpdateScale, so ApplyLayoutMode always applies the first layout it
        /// is given.
        /// </summary>
        private bool? _wide;
        /// <summary>
        /// Time of the last refresh that produced at least one fresh live reading; drives the
        /// "Updated ... ago" label.
        /// </summary>
        private DateTime? _lastRefresh;

        /// <summary>
        /// Order matters here. The window must be parsed before any Find, panels must be bound
        /// before a saved reading is loaded, and RestoreState runs before handlers are attached so
        /// the initial sizing triggers none of them.
        /// </summary>
        public UsageWindowController()
        {
            _stateDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UsageGlance");
            _statePath = System.IO.Path.Combine(_stateDirectory, "native-state.json");
            Window = (Window)XamlReader.Parse(WindowXaml);
            // The refresh timer ticks every minute. With a one-minute interval this panel is
            // checked on every tick, while the three-minute panel below is skipped until its
            // NextCheck passes.
            _codex = BindPanel("Gpt", "ChatGPT", "native-last-live-reading.json", "#FF2BC48A", TimeSpan.FromMinutes(1));
            _claude = BindPanel("Claude", "Claude", "native-last-claude-reading.json", "#FFE0886A", TimeSpan.FromMinutes(3));
            _updatedLabel = Find<TextBlock>("UpdatedLabel");
            _pinButton = Find<Button>("PinButton");
            _pinIcon = Find<TextBlock>("PinIcon");
            _refreshButton = Find<Button>("RefreshButton");
            // The spin animation rotates this transform; the XAML centres it with
            // RenderTransformOrigin.
            Find<TextBlock>("RefreshIcon").RenderTransform = _refreshSpin;
            _scale = Find<ScaleTransform>("RootScale");
            _providers = Find<Grid>("Providers");
            _sizeButtons = new[] { Find<Button>("SizeSmallButton"), Find<Button>("SizeMediumButton"), Find<Button>("SizeLargeButton") };
            _fullButton = Find<Button>("FullButton");
            _fullIcon = Find<TextBlock>("FullIcon");
            // Only the second panel is seeded from a saved reading at startup. The first starts as
            // "Connecting" until its first check completes.
            LoadSavedReading(_claude);
            RestoreState();
            AttachEvents();
            StartTimers();
            _loading = false;
        }
        /// <summary>
        /// Returns null when no element has that name or it is not of type T.
        /// </summary>
        private T Find<T>(string name) where T : class { return Window.FindName(name) as T; }

        /// <summary>
        /// Looks up the card's elements by prefix plus a fixed suffix. These names must match the
        /// ids generated in CardXaml and MetricXaml: prefix "Gpt" with kind "Short" yields
        /// "GptShortPercent".
        /// </summary>
        private ProviderPanel BindPanel(string prefix, string name, string diagnosticFile, string accent, TimeSpan interval)
        {
            var panel = new ProviderPanel
            {
                Name = name, DiagnosticFile = diagnosticFile, Interval = interval, Accent = BrushFrom(accent),
                Card = Find<Border>(prefix + "Card"), StatusDot = Find<Ellipse>(prefix + "StatusDot"), StatusText = Find<TextBlock>(prefix + "StatusText"),
                Account = Find<TextBlock>(prefix + "Account"), Error = Find<TextBlock>(prefix + "Error"), ShortPercent = Find<TextBlock>(prefix + "ShortPercent"),
                ShortProgress = Find<ProgressBar>(prefix + "ShortProgress"), ShortResetLabel = Find<TextBlock>(prefix + "ShortResetLabel"), WeeklyPercent = Find<TextBlock>(prefix + "WeeklyPercent"),
                WeeklyProgress = Find<ProgressBar>(prefix + "WeeklyProgress"), WeeklyResetLabel = Find<TextBlock>(prefix + "WeeklyResetLabel")
            };
            // The logo is a Rectangle in the XAML; the Shape cast lets it be tinted with the
            // panel's accent brush.
            Find<Shape>(prefix + "Logo").Fill = panel.Accent;
            return panel;
        }

        private void AttachEvents()
        {
            // Saves before closing so the final bounds and pin state are written while the window
            // is still in its normal state.
            Find<Button>("CloseButton").Click += delegate { SaveState(); Window.Close(); };
            Find<Button>("MinimizeButton").Click += delegate { Window.WindowState = WindowState.Minimized; };
            // Toggles Topmost, then redraws the pin button and persists the new setting.
            _pinButton.Click += delegate { Window.Topmost = !Window.Topmost; UpdatePinButton(); SaveState(); };
            _refreshButton.Click += async delegate { await RefreshLiveAsync(true); };
            Find<Button>("GptOpenButton").Click += delegate { OpenUrl("https://chatgpt.com/settings/usage"); };
            Find<Button>("ClaudeOpenButton").Click += delegate { OpenUrl("https://claude.ai/settings/usage"); };
            // SourceInitialized is the point at which the native window handle exists, so
            // NativeWindow receives the window and the fill-screen toggle there.
            Window.SourceInitialized += delegate { NativeWindow.Attach(Window, ToggleFullScreen); };

            for (var i = 0; i < _sizeButtons.Length; i++)
            {
                // A for loop shares one variable across iterations. Without this copy, every
                // handler would see the final value 3 and index past the three presets.
                var preset = i;
                _sizeButtons[i].Click += delegate { ApplyPreset(preset); };
            }
            _fullButton.Click += delegate { ToggleFullScreen(); };
            // Maximize is undone immediately; filling the screen goes through ToggleFullScreen
            // instead, so _restoreBounds stays accurate.
            Window.StateChanged += delegate { if (Window.WindowState == WindowState.Maximized) Window.WindowState = WindowState.Normal; };
            // Each resize rescales the content, re-highlights the preset buttons and persists the
            // new size, in that order.
            Window.SizeChanged += delegate { UpdateScale(); UpdateSizeButtons(); SaveState(); };
            Window.LocationChanged += delegate { SaveState(); };
            Window.Closing += delegate { SaveState(); };
            // The first live check starts once the window has rendered, so the window appears
            // before any reader work begins.
            Window.ContentRendered += async delegate { await RefreshLiveAsync(true); };
        }

        /// <summary>
        /// UseShellExecute hands the URL to the shell, which opens it in the default handler.
        /// </summary>
        private static void OpenUrl(string url) { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }

        /// <summary>
        /// Brings the pin icon, colours and tooltip in line with the current Topmost value.
        /// </summary>
        private void UpdatePinButton()
        {
            _pinIcon.Text = Window.Topmost ? "\uE840" : "\uE718"; _pinIcon.Foreground = Window.Topmost ? _primary : _muted;
            _pinButton.Background = Window.Topmost ? BrushFrom("#22FFFFFF") : Brushes.Transparent;
            _pinButton.ToolTip = Window.Topmost ? "Always on top (click to unpin)" : "Keep on top of other windows";
        }

        /// <summary>
        /// Fits the content to the window by comparing the two layouts. At 380x480 with 160-unit
        /// cards, stacked = min(380/384, 480/402) = 0.99 and side = min(380/744, 480/242) = 0.51,
        /// so the layout stays stacked. At 800x330, stacked = 0.82 and side = 1.075; since 1.075
        /// &gt; 0.82 × 1.06, the layout switches to wide.
        /// </summary>
        private void UpdateScale()
        {
            double width = Window.ActualWidth, height = Window.ActualHeight;
            // Returns before the first layout pass, when the actual size is still zero.
            if (width <= 0 || height <= 0 || _scale == null) return;
            // Both pair cards are remeasured at the real 360px grid column: the designed card
            // heights are only an approximation and can fall just short.
            var cardHeight = Math.Max(NaturalHeight(_codex.Card), NaturalHeight(_claude.Card));
            var stackedScale = Math.Min(width / (CardWidth + SideMargins), height / (HeaderFooterHeight + 2 * cardHeight));
            var sideScale = Math.Min(width / (2 * CardWidth + SideMargins), height / (HeaderFooterHeight + cardHeight));
            // A 6% hysteresis band. Entering wide needs side to beat stacked by 6%, and staying
            // wide only needs side × 1.06 to reach stacked, so resizing near the boundary does not
            // flip the layout back and forth.
            var wide = _wide.HasValue && _wide.Value ? sideScale * 1.06 >= stackedScale : sideScale > stackedScale * 1.06;
            ApplyLayoutMode(wide);
            var next = Math.Max(MinScale, Math.Min(MaxScale, wide ? sideScale : stackedScale));
            // Skips negligible changes, so a rescale that slightly alters the measured size cannot
            // trigger an endless chain of layout updates.
            if (Math.Abs(next - _scale.ScaleX) < 0.002) return;
            _scale.ScaleX = next; _scale.ScaleY = next;
            // Scales the drag region with the header so the caption area keeps covering the scaled
            // header row.
            WindowChrome.GetWindowChrome(Window).CaptionHeight = CaptionHeight * next;
        }

        // Natural (unscaled) height of a card laid out at its full grid column width.
        private static double NaturalHeight(FrameworkElement card)
        {
            // Infinite height lets DesiredSize report the content's own height instead of a
            // constrained one.
            card.Measure(new Size(CardWidth, double.PositiveInfinity));
            var height = card.DesiredSize.Height;
            // Drop the layout cache so later scaled layout passes measure this card fresh
            // rather than reusing the 360px-wide result.
            card.InvalidateMeasure();
            return height;
        }

        /// <summary>
        /// Queues one UpdateScale at Loaded priority, which runs after pending layout work. Text
        /// changed by a refresh is then measured with its new content.
        /// </summary>
        private void ScheduleScaleUpdate()
        {
            if (_scalePending) return;
            _scalePending = true;
            Window.Dispatcher.BeginInvoke(new Action(() => { _scalePending = false; UpdateScale(); }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Wide puts the second card in row 0, column 1 and collapses row 1 to zero height. Stacked
        /// spans both cards across both columns in rows 0 and 1.
        /// </summary>
        private void ApplyLayoutMode(bool wide)
        {
            if (_wide.HasValue && _wide.Value == wide) return;
            _wide = wide;
            Grid.SetColumnSpan(_codex.Card, wide ? 1 : 2);
            Grid.SetRow(_claude.Card, wide ? 0 : 1); Grid.SetColumn(_claude.Card, wide ? 1 : 0); Grid.SetColumnSpan(_claude.Card, wide ? 1 : 2);
            _providers.RowDefinitions[1].Height = wide ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        }

        /// <summary>
        /// Resizes to the preset for the current layout and leaves fill-screen mode. If the
        /// window's centre lies right of the work area's centre, the right edge stays put. Example:
        /// a 1920-wide work area with Left 1500 and Width 380 has its centre at 1690, so the large
        /// stacked preset gives Left 1500 + 380 − 500 = 1380.
        /// </summary>
        private void ApplyPreset(int index)
        {
            _restoreBounds = null;
            var size = (_wide.HasValue && _wide.Value ? WidePresets : StackedPresets)[index];
            var work = NativeWindow.WorkArea(Window);
            var right = Window.Left + Window.Width / 2 > work.Left + work.Width / 2;
            var left = right ? Window.Left + Window.Width - size.Width : Window.Left;
            // Clamps horizontally so the new width stays inside the work area.
            left = Math.Max(work.Left, Math.Min(left, work.Right - size.Width));
            // Keeps the current top but moves it up if the new height would run past the work
            // area's bottom.
            var top = Math.Max(work.Top, Math.Min(Window.Top, work.Bottom - size.Height));
            NativeWindow.SetBounds(Window, new Rect(left, top, size.Width, size.Height));
            UpdateSizeButtons();
        }

        private void ToggleFullScreen()
        {
            // A second call returns to the saved bounds. The first call records the current bounds
            // before filling the work area, so the two calls alternate.
            if (_restoreBounds.HasValue) { var r = _restoreBounds.Value; _restoreBounds = null; NativeWindow.SetBounds(Window, r); }
            else { _restoreBounds = new Rect(Window.Left, Window.Top, Window.Width, Window.Height); NativeWindow.SetBounds(Window, NativeWindow.WorkArea(Window)); }
            UpdateSizeButtons();
        }

        private void UpdateSizeButtons()
        {
            // Guards calls that arrive before the buttons have been bound.
            if (_sizeButtons == null) return;
            var sizes = _wide.HasValue && _wide.Value ? WidePresets : StackedPresets;
            for (var i = 0; i < _sizeButtons.Length; i++)
            {
                // A preset counts as active only outside fill-screen mode, and only when width and
                // height are each within 2 units of it, which allows for rounding in the reported
                // size.
                var active = !_restoreBounds.HasValue && Math.Abs(Window.Width - sizes[i].Width) < 2 && Math.Abs(Window.Height - sizes[i].Height) < 2;
                HighlightButton(_sizeButtons[i], active);
            }
            var full = _restoreBounds.HasValue;
            HighlightButton(_fullButton, full);
            _fullIcon.Text = full ? "\uE73F" : "\uE740";
            _fullButton.ToolTip = full ? "Restore previous size" : "Fill screen";
        }

        private void HighlightButton(Button button, bool active)
        {
            button.Background = active ? BrushFrom("#22FFFFFF") : Brushes.Transparent;
            button.Foreground = active ? _primary : _muted;
        }

        /// <summary>
        /// The clock timer only redraws text. The refresh timer fires a check every minute, but
        /// RefreshPanelAsync skips any panel whose NextCheck has not arrived.
        /// </summary>
        private void StartTimers()
        {
            var clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            clock.Tick += delegate { UpdateCountdowns(); };
            clock.Start();
            var refresh = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            refresh.Tick += async delegate { await RefreshLiveAsync(false); };
            refresh.Start();
        }

        private async Task RefreshLiveAsync(bool manual)
        {
            // Drops overlapping calls, for example a timer tick that lands during a manual
            // refresh.
            if (_refreshing) return;
            _refreshing = true;
            _refreshButton.IsEnabled = false;
            // Spins the refresh icon indefinitely. The finally block stops it by clearing the
            // animation with null.
            _refreshSpin.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever });
            // Captured before either reader runs, so a LastReading at or after this moment proves
            // the reading is fresh.
            var started = DateTime.Now;
            try
            {
                // Both panels are checked in parallel. RefreshPanelAsync catches each reader's
                // failure itself, so one provider failing does not stop the other.
                await Task.WhenAll(
                    RefreshPanelAsync(_codex, CodexUsageReader.Read, manual),
                    RefreshPanelAsync(_claude, ClaudeUsageReader.Read, manual));
                // The "Updated" time moves only when at least one provider produced a live
                // reading in this refresh. A panel still live from an earlier or saved reading
                // does not count.
                if (_codex.LastReading >= started || _claude.LastReading >= started) _lastRefresh = DateTime.Now;
                UpdateCountdowns();
                // Refreshed text can change card heights, so the scale is recomputed after layout.
                ScheduleScaleUpdate();
            }
            finally
            {
                _refreshSpin.BeginAnimation(RotateTransform.AngleProperty, null);
                _refreshButton.IsEnabled = true;
                _refreshing = false;
            }
        }

        // Reader reports usage *used*; the UI shows what is *left*.
        private async Task RefreshPanelAsync(ProviderPanel panel, Func<UsageReading> reader, bool manual)
        {
            // Skips a panel whose NextCheck is still in the future. A manual refresh overrides
            // this only when no backoff is active, so clicking refresh cannot cut a rate-limit
            // cooldown short.
            if ((DateTime.Now < panel.NextCheck) && !(manual && panel.Backoff == TimeSpan.Zero)) return;
            // A live panel keeps its current status while the check runs; only a panel that is not
            // live shows "Connecting".
            if (!panel.Live) SetStatus(panel, "Connecting", _amber);
            // The next check is timed from the start of this one, so a slow reader does not push
            // it past the next minute tick.
            var started = DateTime.Now;
            try
            {
                // The reader runs on a pool thread. The await resumes on the UI thread, so the
                // panel updates after it are made on the dispatcher.
                var reading = await Task.Run(reader);
                // Any success clears the backoff, so the next rate limit starts again at 5
                // minutes.
                panel.Backoff = TimeSpan.Zero;
                panel.NextCheck = started + panel.Interval;
                panel.LastReading = DateTime.Now;
                ApplyLiveReading(panel, reading, true);
            }
            catch (Exception ex)
            {
                // Flattens an AggregateException so a RateLimitedException thrown inside it is
                // still recognised.
                var actual = Unwrap(ex);
                if (actual is RateLimitedException limited)
                {
                    // Prefer the server's stated delay, and otherwise let the cooldown escalate
                    // across attempts up to the 30-minute ceiling.
                    var next = panel.Backoff == TimeSpan.Zero ? TimeSpan.FromMinutes(5) : TimeSpan.FromTicks(panel.Backoff.Ticks * 2);
                    if (limited.RetryAfter > next) next = limited.RetryAfter;
                    panel.Backoff = next > TimeSpan.FromMinutes(30) ? TimeSpan.FromMinutes(30) : next;
                    panel.NextCheck = DateTime.Now + panel.Backoff;
                    // An honest "paused" beats a harsh "offline" when live readings already exist.
                    if (panel.Live && panel.LastReading.HasValue)
                    {
                        SetStatus(panel, "Paused", _amber);
                        // The times use the local HH:mm format.
                        panel.StatusText.ToolTip = panel.Name + " limits how often usage can be checked. Showing the reading from " + panel.LastReading.Value.ToString("HH:mm") + "; next check at " + panel.NextCheck.ToString("HH:mm") + ".";
                    }
                    else SetDisconnected(panel, panel.Name + " asked for a pause between usage checks. Trying again at " + panel.NextCheck.ToString("HH:mm") + ".");
                }
                else
                {
                    // Other failures wait out the normal interval and do not escalate.
                    panel.NextCheck = started + panel.Interval;
                    SetDisconnected(panel, actual.Message);
                }
            }
        }

        /// <summary>
        /// GetBaseException returns the innermost exception; anything that is not aggregate is
        /// returned unchanged.
        /// </summary>
        private static Exception Unwrap(Exception ex) { var aggregate = ex as AggregateException; return aggregate != null ? aggregate.GetBaseException() : ex; }

        /// <summary>
        /// Sets the status text and dot to the same brush.
        /// </summary>
        private void SetStatus(ProviderPanel panel, string text, Brush brush)
        {
            panel.StatusText.Text = text; panel.StatusText.Foreground = brush; panel.StatusDot.Fill = brush;
        }

        /// <summary>
        /// Shows the last saved reading at startup as "Paused". If the file is missing, too old or
        /// unreadable, the method does nothing and the XAML's "Connecting" state remains.
        /// </summary>
        private void LoadSavedReading(ProviderPanel panel)
        {
            try
            {
                var path = System.IO.Path.Combine(_stateDirectory, panel.DiagnosticFile);
                if (!File.Exists(path)) return;
                // The file is the diagnostic that ApplyLiveReading writes after every live reading
                // for this panel.
                var saved = new JavaScriptSerializer().Deserialize<ReadingDiagnostic>(File.ReadAllText(path));
                // RoundtripKind keeps the offset or kind written by the "o" format, so ToLocalTime
                // converts correctly.
                var fetched = DateTime.Parse(saved.FetchedAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
                // Only show a saved reading that is plausibly still current.
                if (DateTime.Now - fetched > TimeSpan.FromMinutes(30)) return;
                // Passes false for save so the file is not rewritten with a new FetchedAt. A new
                // timestamp would make an old reading look fresh on the next start.
                ApplyLiveReading(panel, new UsageReading
                {
                    ShortUsed = saved.ShortUsedPercent,
                    WeeklyUsed = saved.WeeklyUsedPercent,
                    ShortReset = ParseSavedTime(saved.ShortResetsAt),
                    WeeklyReset = ParseSavedTime(saved.WeeklyResetsAt),
                    Account = saved.Account
                }, false);
                // Set after ApplyLiveReading and before any refresh begins. Its value is then
                // older than the refresh start time, so it never counts as fresh, yet it still
                // lets a rate limit show "Paused" rather than "Offline".
                panel.LastReading = fetched;
                SetStatus(panel, "Paused", _amber);
                panel.StatusText.ToolTip = "Showing the reading from " + fetched.ToString("HH:mm") + " until a fresh one arrives.";
            }
            catch { }
        }

        /// <summary>
        /// A null or empty string yields null; anything else is parsed the same way as FetchedAt.
        /// </summary>
        private static DateTime? ParseSavedTime(string value)
        {
            return string.IsNullOrEmpty(value) ? (DateTime?)null : DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
        }

        /// <summary>
        /// Converts used percentages into percentages left, for example ShortUsed 83.6 gives 16.4
        /// left, shown as "16" with the amber brush. With save true, it also writes the reading to
        /// the panel's diagnostic file.
        /// </summary>
        private void ApplyLiveReading(ProviderPanel panel, UsageReading reading, bool save)
        {
            // Clamping keeps out-of-range readings on the bar: 120% used becomes 0 left, and −5%
            // used becomes 100.
            double shortLeft = Clamp(100 - reading.ShortUsed), weeklyLeft = Clamp(100 - reading.WeeklyUsed);
            panel.ShortPercent.Text = Math.Round(shortLeft).ToString(System.Globalization.CultureInfo.InvariantCulture);
            panel.ShortProgress.Value = shortLeft; panel.ShortProgress.Foreground = UsageBrush(panel, shortLeft);
            panel.WeeklyPercent.Text = Math.Round(weeklyLeft).ToString(System.Globalization.CultureInfo.InvariantCulture);
            panel.WeeklyProgress.Value = weeklyLeft; panel.WeeklyProgress.Foreground = UsageBrush(panel, weeklyLeft);
            panel.ShortReset = reading.ShortReset; panel.WeeklyReset = reading.WeeklyReset;
            // The account text sits inside a Border, per CardXaml; that Border collapses when
            // there is no account, so no empty pill is shown.
            panel.Account.Text = reading.Account; ((FrameworkElement)panel.Account.Parent).Visibility = string.IsNullOrEmpty(reading.Account) ? Visibility.Collapsed : Visibility.Visible;
            panel.Live = true; panel.Error.Visibility = Visibility.Collapsed;
            SetStatus(panel, "Live", panel.Accent);
            panel.StatusText.ToolTip = null;
            if (!save) return;
            // FetchedAt uses the round-trip "o" format that LoadSavedReading parses back.
            WriteJson(panel.DiagnosticFile, new ReadingDiagnostic
            {
                Source = panel.Name,
                Account = reading.Account,
                FetchedAt = DateTime.Now.ToString("o"),
                ShortUsedPercent = reading.ShortUsed,
                WeeklyUsedPercent = reading.WeeklyUsed,
                ShortRemainingPercent = shortLeft,
                WeeklyRemainingPercent = weeklyLeft,
                ShortResetsAt = reading.ShortReset.HasValue ? reading.ShortReset.Value.ToString("o") : null,
                WeeklyResetsAt = reading.WeeklyReset.HasValue ? reading.WeeklyReset.Value.ToString("o") : null
            });
        }

        /// <summary>
        /// Clears every value so nothing stale is shown, then records the message both on the card
        /// and in the shared error file.
        /// </summary>
        private void SetDisconnected(ProviderPanel panel, string message)
        {
            SetStatus(panel, "Offline", _red);
            panel.Live = false;
            panel.ShortReset = null; panel.WeeklyReset = null;
            panel.ShortPercent.Text = "--"; panel.WeeklyPercent.Text = "--";
            panel.ShortProgress.Value = 0; panel.WeeklyProgress.Value = 0;
            panel.ShortResetLabel.Text = "No live reading";
            panel.WeeklyResetLabel.Text = "No live reading";
            panel.Error.Text = message; panel.Error.Visibility = Visibility.Visible;
            // Both panels write to this one file, so it holds only the most recent failure from
            // either of them.
            WriteJson("native-last-error.json", new ErrorDiagnostic { OccurredAt = DateTime.Now.ToString("o"), Message = panel.Name + ": " + message });
        }

        /// <summary>
        /// Reads as (neither panel live) or (no fresh refresh yet), because &amp;&amp; binds
        /// tighter than ||.
        /// </summary>
        private void UpdateCountdowns()
        {
            UpdatePanelCountdowns(_codex); UpdatePanelCountdowns(_claude);
            if (!_codex.Live && !_claude.Live || !_lastRefresh.HasValue) { _updatedLabel.Text = _refreshing ? "Checking usage..." : "No live readings - not showing cached or estimated values"; return; }
            var seconds = Math.Max(0, (int)(DateTime.Now - _lastRefresh.Value).TotalSeconds);
            // Example: 4 s gives "Updated just now", 42 s gives "Updated 42s ago", and 75 s gives
            // "Updated 1m ago", since minutes use integer division.
            _updatedLabel.Text = seconds < 5 ? "Updated just now" : seconds < 60 ? "Updated " + seconds + "s ago" : "Updated " + (seconds / 60) + "m ago";
        }

        private static void UpdatePanelCountdowns(ProviderPanel panel)
        {
            // A panel that is not live keeps the "No live reading" labels set by SetDisconnected.
            if (!panel.Live) return;
            panel.ShortResetLabel.Text = panel.ShortReset.HasValue ? FormatCountdown(panel.ShortReset.Value) : "Starts with your next message";
            panel.WeeklyResetLabel.Text = panel.WeeklyReset.HasValue ? FormatCountdown(panel.WeeklyReset.Value) : "Starts with your next message";
        }

        /// <summary>
        /// Example: 45.2 minutes left rounds up to "Resets in 46m". Anything under a minute still
        /// shows 1m, and zero or less shows "Resetting now".
        /// </summary>
        private static string FormatCountdown(DateTime reset)
        {
            var delta = reset - DateTime.Now;
            if (delta.TotalSeconds <= 0) return "Resetting now";
            // Whole days are floored and paired with the hours component. At one day or more, the
            // weekday is added because the reset falls on a later day.
            if (delta.TotalDays >= 1) return string.Format("Resets in {0}d {1}h  ·  {2}", Math.Floor(delta.TotalDays), delta.Hours, reset.ToString("ddd HH:mm"));
            if (delta.TotalHours >= 1) return string.Format("Resets in {0}h {1}m  ·  {2}", Math.Floor(delta.TotalHours), delta.Minutes, reset.ToString("HH:mm"));
            return string.Format("Resets in {0}m  ·  {1}", Math.Max(1, Math.Ceiling(delta.TotalMinutes)), reset.ToString("HH:mm"));
        }

        private Brush UsageBrush(ProviderPanel panel, double remaining)
        {
            // 10% left or less shows red, up to 25% shows amber, and anything higher uses the
            // panel's accent colour.
            if (remaining <= 10) return _red;
            if (remaining <= 25) return _amber;
            return panel.Accent;
        }
        /// <summary>
        /// Limits a percentage to the range 0 to 100.
        /// </summary>
        private static double Clamp(double value) { return Math.Max(0, Math.Min(100, value)); }

        /// <summary>
        /// Creates the state folder if needed. Write failures are ignored, so the diagnostic files
        /// never interrupt the UI.
        /// </summary>
        private void WriteJson(string fileName, object value)
        {
            try { Directory.CreateDirectory(_stateDirectory); File.WriteAllText(System.IO.Path.Combine(_stateDirectory, fileName), new JavaScriptSerializer().Serialize(value)); } catch { }
        }

        /// <summary>
        /// Falls back to pinned at 380x480 when the file is missing or unreadable. A stored width
        /// or height of zero or less also falls back, and neither may go below the window's
        /// minimums.
        /// </summary>
        private void RestoreState()
        {
            var state = new AppState { Topmost = true, Width = 380, Height = 480 };
            try { if (File.Exists(_statePath)) state = new JavaScriptSerializer().Deserialize<AppState>(File.ReadAllText(_statePath)); } catch { }
            Window.Topmost = state.Topmost; Window.Width = Math.Max(Window.MinWidth, state.Width > 0 ? state.Width : 380); Window.Height = Math.Max(Window.MinHeight, state.Height > 0 ? state.Height : 480);
            UpdatePinButton();
            if (state.HasPosition)
            {
                // Keeps the full window width inside the virtual screen.
                Window.Left = Math.Max(SystemParameters.VirtualScreenLeft, Math.Min(state.Left, SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - Window.Width));
                // Allows the window to hang below the screen's bottom edge but keeps at least 200
                // units of height on screen.
                Window.Top = Math.Max(SystemParameters.VirtualScreenTop, Math.Min(state.Top, SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 200));
            }
            else { var area = SystemParameters.WorkArea; Window.Left = area.Right - Window.Width - SideMargins; Window.Top = area.Top + SideMargins; }
        }

        /// <summary>
        /// Persists pin state and bounds. Minimized or maximized states are skipped, and so is the
        /// startup phase, so those bounds are never stored.
        /// </summary>
        private void SaveState()
        {
            if (_loading || Window.WindowState != WindowState.Normal) return;
            try
            {
                Directory.CreateDirectory(_stateDirectory);
                // While the screen is filled, the bounds to return to are saved instead, so the
                // next launch opens at the user's chosen size.
                var bounds = _restoreBounds.HasValue ? _restoreBounds.Value : new Rect(Window.Left, Window.Top, Window.Width, Window.Height);
                var state = new AppState { Topmost = Window.Topmost, Left = bounds.Left, Top = bounds.Top, Width = bounds.Width, Height = bounds.Height, HasPosition = true };
                File.WriteAllText(_statePath, new JavaScriptSerializer().Serialize(state));
            }
            catch { }
        }

        /// <summary>
        /// Parses a colour string into a brush.
        /// </summary>
        private static Brush BrushFrom(string value) { return (Brush)new BrushConverter().ConvertFromString(value); }

        /// <summary>
        /// Produces one metric block: title, percent left, bar and reset label. The ids prefix +
        /// kind + "Percent"/"Progress"/"ResetLabel" must match what BindPanel looks up. The title
        /// is placed raw inside a single-quoted attribute.
        /// </summary>
        private static string MetricXaml(string prefix, string kind, string title, int row)
        {
            var id = prefix + kind;
            return "<Grid Grid.Row='" + row + "' VerticalAlignment='Center' Margin='0,4,4,4'><Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='Auto'/><RowDefinition Height='Auto'/></Grid.RowDefinitions><Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>" +
              "<TextBlock Text='" + title + "' Foreground='{StaticResource Muted}' FontSize='12' VerticalAlignment='Bottom' Margin='0,0,0,3'/>" +
              "<StackPanel Grid.Column='1' Orientation='Horizontal'><TextBlock x:Name='" + id + "Percent' Text='--' Foreground='{StaticResource Primary}' FontSize='22' FontWeight='SemiBold'/><TextBlock Text='% left' Foreground='{StaticResource Muted}' FontSize='11' VerticalAlignment='Bottom' Margin='3,0,0,4'/></StackPanel>" +
              "<ProgressBar x:Name='" + id + "Progress' Grid.Row='1' Grid.ColumnSpan='2' Minimum='0' Maximum='100' Style='{StaticResource ThinProgress}' Margin='0,5,0,6'/>" +
              "<TextBlock x:Name='" + id + "ResetLabel' Grid.Row='2' Grid.ColumnSpan='2' Text='Waiting for a live reading...' Foreground='{StaticResource Subtle}' FontSize='11' TextTrimming='CharacterEllipsis'/>" +
             "</Grid>";
        }

        /// <summary>
        /// Produces one card Border with four rows: the header, a collapsed error line, then the
        /// short and weekly metrics. The named parts carry the prefix that BindPanel expects, and
        /// the row and column set only the initial placement, which ApplyLayoutMode later adjusts.
        /// </summary>
        private static string CardXaml(string prefix, string name, string tooltip, int row, int column)
        {
            return "<Border x:Name='" + prefix + "Card' Grid.Row='" + row + "' Grid.Column='" + column + "' Background='{StaticResource Raised}' BorderBrush='{StaticResource Stroke}' BorderThickness='1' CornerRadius='10' Padding='14,10,10,12' Margin='4'>" +
                "<Grid><Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='Auto'/><RowDefinition Height='*'/><RowDefinition Height='*'/></Grid.RowDefinitions>" +
                 "<Grid Margin='0,0,0,6'><Grid.ColumnDefinitions><ColumnDefinition Width='Auto'/><ColumnDefinition Width='Auto'/><ColumnDefinition/><ColumnDefinition Width='Auto'/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>" +
                  "<Rectangle x:Name='" + prefix + "Logo' Width='10' Height='10' RadiusX='3' RadiusY='3' VerticalAlignment='Center' Margin='0,0,9,0'/>" +
                  "<TextBlock Grid.Column='1' Text='" + name + "' Foreground='{StaticResource Primary}' FontSize='14' FontWeight='SemiBold' VerticalAlignment='Center'/>" +
                  "<Border Grid.Column='2' HorizontalAlignment='Left' VerticalAlignment='Center' Margin='8,1,0,0' Background='#14FFFFFF' CornerRadius='4' Padding='6,1'><TextBlock x:Name='" + prefix + "Account' Foreground='{StaticResource Muted}' FontSize='10.5' Text='' /></Border>" +
                  "<StackPanel Grid.Column='3' Orientation='Horizontal' VerticalAlignment='Center' Margin='0,0,4,0'><Ellipse x:Name='" + prefix + "StatusDot' Width='6' Height='6' Fill='#FFF2B75B' VerticalAlignment='Center' Margin='0,1,5,0'/><TextBlock x:Name='" + prefix + "StatusText' Text='Connecting' Foreground='#FFF2B75B' FontSize='11'/></StackPanel>" +
                  "<Button x:Name='" + prefix + "OpenButton' Grid.Column='4' Style='{StaticResource IconButton}' Width='28' Height='26' ToolTip='" + tooltip + "'><TextBlock Text='&#xE8A7;' FontFamily='{StaticResource Icons}' FontSize='12'/></Button>" +
                 "</Grid>" +
                 "<TextBlock x:Name='" + prefix + "Error' Grid.Row='1' Visibility='Collapsed' Foreground='#FFF2A0A8' FontSize='11' TextWrapping='Wrap' Margin='0,0,4,6'/>" +
                 MetricXaml(prefix, "Short", "5-hour limit", 2) +
                 MetricXaml(prefix, "Weekly", "Weekly limit", 3) +
                "</Grid>" +
               "</Border>";
        }

        /// <summary>
        /// The static resources used by the card strings are defined in Window.Resources. RootScale
        /// is the layout transform that UpdateScale sets, and the two-by-two Providers grid is the
        /// one ApplyLayoutMode rearranges. Both cards start in column 0.
        /// </summary>
        private static readonly string WindowXaml =
@"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
 Title='Usage Glance' Width='380' Height='480' MinWidth='300' MinHeight='260' WindowStyle='SingleBorderWindow' ResizeMode='CanResize' ShowInTaskbar='True' Topmost='True'
 Background='#FF14171D' FontFamily='Segoe UI Variable Text, Segoe UI' UseLayoutRounding='True' TextOptions.TextFormattingMode='Ideal'>
 <WindowChrome.WindowChrome><WindowChrome CaptionHeight='44' ResizeBorderThickness='7' GlassFrameThickness='0,0,0,1' CornerRadius='0' UseAeroCaptionButtons='False'/></WindowChrome.WindowChrome>
 <Window.Resources>
  <SolidColorBrush x:Key='Surface' Color='#FF14171D'/><SolidColorBrush x:Key='Raised' Color='#FF1C2028'/><SolidColorBrush x:Key='Stroke' Color='#FF262B35'/><SolidColorBrush x:Key='Primary' Color='#FFF2F4F8'/><SolidColorBrush x:Key='Muted' Color='#FF8D96A8'/><SolidColorBrush x:Key='Subtle' Color='#FF6B7385'/><SolidColorBrush x:Key='Track' Color='#FF2A303B'/>
  <FontFamily x:Key='Icons'>Segoe Fluent Icons, Segoe MDL2 Assets</FontFamily>
  <Style x:Key='IconButton' TargetType='Button'>
   <Setter Property='WindowChrome.IsHitTestVisibleInChrome' Value='True'/><Setter Property='Foreground' Value='{StaticResource Muted}'/><Setter Property='Background' Value='Transparent'/><Setter Property='Width' Value='30'/><Setter Property='Height' Value='30'/><Setter Property='Cursor' Value='Hand'/><Setter Property='Focusable' Value='False'/>
   <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border x:Name='Bd' Background='{TemplateBinding Background}' CornerRadius='6'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>
    <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Bd' Property='Background' Value='#1AFFFFFF'/><Setter Property='Foreground' Value='{StaticResource Primary}'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='Bd' Property='Background' Value='#0FFFFFFF'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.6'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='CloseButton' TargetType='Button' BasedOn='{StaticResource IconButton}'>
   <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border x:Name='Bd' Background='{TemplateBinding Background}' CornerRadius='6'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>
    <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Bd' Property='Background' Value='#FFC42B1C'/><Setter Property='Foreground' Value='White'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='Bd' Property='Background' Value='#FFA32416'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='SizeButton' TargetType='Button' BasedOn='{StaticResource IconButton}'><Setter Property='Width' Value='24'/><Setter Property='Height' Value='24'/><Setter Property='FontSize' Value='11'/><Setter Property='FontWeight' Value='SemiBold'/></Style>
  <Style x:Key='ThinProgress' TargetType='ProgressBar'><Setter Property='Height' Value='6'/><Setter Property='Background' Value='{StaticResource Track}'/><Setter Property='BorderThickness' Value='0'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ProgressBar'><Grid><Border Background='{TemplateBinding Background}' CornerRadius='3'/><Grid x:Name='PART_Track' ClipToBounds='True'><Border x:Name='PART_Indicator' HorizontalAlignment='Left' Background='{TemplateBinding Foreground}' CornerRadius='3'/></Grid></Grid></ControlTemplate></Setter.Value></Setter></Style>
 </Window.Resources>
 <DockPanel x:Name='Root'><DockPanel.LayoutTransform><ScaleTransform x:Name='RootScale' ScaleX='1' ScaleY='1'/></DockPanel.LayoutTransform>
  <Grid DockPanel.Dock='Top' Height='44' Margin='16,0,8,0'><Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>
   <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
    <Grid Width='16' Height='16' Margin='0,0,9,0'><Ellipse Stroke='{StaticResource Track}' StrokeThickness='3'/><Path Data='M8,1.5 A6.5,6.5 0 1 1 1.5,8' Stroke='#FF2BC48A' StrokeThickness='3' StrokeStartLineCap='Round' StrokeEndLineCap='Round'/></Grid>
    <TextBlock Text='Usage Glance' Foreground='{StaticResource Primary}' FontSize='13' FontWeight='SemiBold' VerticalAlignment='Center'/>
   </StackPanel>
   <StackPanel Grid.Column='1' Orientation='Horizontal' VerticalAlignment='Center'>
    <Border Background='#0DFFFFFF' CornerRadius='8' Padding='2' Margin='0,0,4,0' VerticalAlignment='Center'><StackPanel Orientation='Horizontal'>
     <Button x:Name='SizeSmallButton' Style='{StaticResource SizeButton}' Content='S' ToolTip='Small'/>
     <Button x:Name='SizeMediumButton' Style='{StaticResource SizeButton}' Content='M' ToolTip='Medium'/>
     <Button x:Name='SizeLargeButton' Style='{StaticResource SizeButton}' Content='L' ToolTip='Large'/>
    </StackPanel></Border>
    <Button x:Name='FullButton' Style='{StaticResource IconButton}' ToolTip='Fill screen'><TextBlock x:Name='FullIcon' Text='&#xE740;' FontFamily='{StaticResource Icons}' FontSize='12'/></Button>
    <Button x:Name='RefreshButton' Style='{StaticResource IconButton}' ToolTip='Refresh now'><TextBlock x:Name='RefreshIcon' Text='&#xE72C;' FontFamily='{StaticResource Icons}' FontSize='13' RenderTransformOrigin='0.5,0.5'/></Button>
    <Button x:Name='PinButton' Style='{StaticResource IconButton}'><TextBlock x:Name='PinIcon' Text='&#xE840;' FontFamily='{StaticResource Icons}' FontSize='13'/></Button>
    <Button x:Name='MinimizeButton' Style='{StaticResource IconButton}' ToolTip='Minimise'><TextBlock Text='&#xE921;' FontFamily='{StaticResource Icons}' FontSize='10'/></Button>
    <Button x:Name='CloseButton' Style='{StaticResource CloseButton}' ToolTip='Close'><TextBlock Text='&#xE8BB;' FontFamily='{StaticResource Icons}' FontSize='10'/></Button>
   </StackPanel>
  </Grid>
  <TextBlock x:Name='UpdatedLabel' DockPanel.Dock='Bottom' Text='Checking usage...' Foreground='{StaticResource Subtle}' FontSize='11' Margin='16,2,16,12' TextTrimming='CharacterEllipsis'/>
  <Grid x:Name='Providers' Margin='12,0,12,4'><Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition/></Grid.ColumnDefinitions><Grid.RowDefinitions><RowDefinition Height='*'/><RowDefinition Height='*'/></Grid.RowDefinitions>
   " + CardXaml("Gpt", "ChatGPT", "Open ChatGPT usage page", 0, 0) + @"
   " + CardXaml("Claude", "Claude", "Open Claude usage page", 1, 0) + @"
  </Grid>
 </DockPanel>
</Window>";
    }
}
