/*
 * Runs a WPF game launcher that keeps a game client updated, checks its files and servers, and
 * hands control over to the game. Main picks helper, preview, smoke-test or normal mode, claims a
 * per-session mutex and builds the window from embedded XAML. CreateWindow wires the buttons and
 * timers and defers the first readiness check until the window has rendered. RefreshAsync runs the
 * update engine and LauncherChecks and stores the results in the shared fields updateResult,
 * lastCheck and lastUpdateError, which RenderDownload, UpdatePlayState and Status read to draw the
 * UI. The busy flag stops a second refresh, a settings save or a launch from starting while one is
 * running. PlayAsync refreshes once more, starts the game, then closes the launcher; a carousel
 * and overlay panels show slides from a local file or a remote content store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Xml;
using System.Xml.XPath;
namespace FenroRio
{
    /// <summary>
    /// Created once in Main. It holds the window, the update engine, and the state fields shared by
    /// the refresh, render and launch methods.
    /// </summary>
    public sealed class Program
    {
        /// <summary>
        /// Taken from the engine's constant, so the version label in the window and the version
        /// written into smoke-test evidence always match UpdateEngine.LauncherVersion.
        /// </summary>
        private const string Version = UpdateEngine.LauncherVersion;
        /// <summary>
        /// These three portal links are opened through OpenWebsite by the header buttons wired in
        /// CreateWindow.
        /// </summary>
        private const string WebsiteUrl = "https://launcher-portal.example";
        private const string TopupUrl = "https://launcher-portal.example/go/topup";
        private const string RegisterUrl = "https://launcher-portal.example/#register";
        /// <summary>
        /// Called once from the SourceInitialized handler to request rounded corners. That handler
        /// catches DllNotFoundException and EntryPointNotFoundException, so the call is skipped on
        /// systems without the attribute.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int size);
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);
        private Window window;
        private CheckResult lastCheck;
        /// <summary>
        /// busy is true for the whole of a refresh or launch, and most handlers return early while
        /// it is set. playRetryChecked makes the second Play press on a failed state run a full
        /// verify. autoVerifyDecided limits the automatic full-verify decision to the first
        /// eligible refresh of the run.
        /// </summary>
        private bool busy, playRetryChecked, autoVerifyDecided;
        private string autoVerifyReason;
        /// <summary>
        /// refreshingVulkanToggle stops VulkanToggleChanged from reacting while RefreshVulkanToggle
        /// sets IsChecked itself. vulkanProbeRefreshQueued limits the probe-completion refresh to a
        /// single queued continuation.
        /// </summary>
        private bool launching, refreshingVulkanToggle, vulkanProbeRefreshQueued;
        private string vulkanToggleError;
        /// <summary>
        /// The save button is shared XAML. The handler attached for the open settings overlay is
        /// kept so ShowInfo can detach it before another overlay opens, which keeps old handlers
        /// from stacking on the same button.
        /// </summary>
        private Button gameSettingsSave; private RoutedEventHandler gameSettingsSaveHandler;
        /// <summary>
        /// hadGame lets the status reset once after the last game window closes. launchPaused is
        /// preview mode, which disables Play and skips background updating.
        /// </summary>
        private bool hadGame, launchPaused;
        private string launchOutput; private int? gamePid;
        /// <summary>
        /// A non-null smokePath turns on smoke-test mode. In that mode captureTimer debounces
        /// screenshot and JSON evidence captures, and slideIndex always indexes into slides.
        /// </summary>
        private string smokePath; private DispatcherTimer gameTimer, captureTimer, slideTimer; private bool autoSlide = true; private LauncherSlide[] slides; private int slideIndex;
        /// <summary>
        /// updateResult is the latest engine outcome and installedUpdate the last ready one.
        /// updateErrors decides retry delays, and updateCancellation is cancelled when a close is
        /// requested mid-update. quietCheck hides the download card during background checks of a
        /// game that is already ready.
        /// </summary>
        private UpdateEngine updater; private UpdateResult updateResult; private UpdateResult installedUpdate; private Exception lastUpdateError; private readonly ErrorBackoff updateErrors = new ErrorBackoff(); private readonly ErrorNotice errorNotice = new ErrorNotice(); private readonly CancellationTokenSource updateCancellation = new CancellationTokenSource(); private readonly CancellationTokenSource contentCancellation = new CancellationTokenSource(); private bool quietCheck; private string statusDetails; private DispatcherTimer updateTimer, contentTimer; private LauncherContentStore remoteContent; private string contentImageDirectory; private bool contentBusy, contentClosed, contentShown;
        private bool closeAfterUpdate; private string selfUpdateHealth;
        /// <summary>
        /// Holds the latest engine progress report and the UTC time it arrived. RenderDownload
        /// shows a speed only if that report is at most 2 seconds old.
        /// </summary>
        private UpdateProgress downloadProgress; private DateTime lastDownloadProgress; private DispatcherTimer downloadTimer;
        /// <summary>
        /// nextAutoSlide is the earliest UTC time the carousel may advance by itself. lastCardKey
        /// names the last rendered download-card state, so the fade plays only when that state
        /// changes.
        /// </summary>
        private DateTime nextAutoSlide; private string lastCardKey;
        /// <summary>
        /// Static cache used by every AssetSource call, keyed by full path plus trim mode.
        /// ApplyContent empties it whenever remote content replaces the slides.
        /// </summary>
        private static readonly Dictionary<string, BitmapSource> assetCache = new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// ToString is the text the resolution combo box shows for each item, for example 1920 and
        /// 1080 render as "1920 × 1080".
        /// </summary>
        private sealed class GameResolution { public int Width, Height; public override string ToString() { return Width + " × " + Height; } }
        /// <summary>
        /// WPF windows need the single-threaded apartment that STAThread sets. Main returns 0 on a
        /// normal exit or when another instance already holds the mutex, 1 on startup failure, and
        /// the helper's own code in helper mode.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            LauncherLog.Event(LauncherChecks.ClientRoot, "launcher-open");
            // Helper mode needs exactly two arguments with the flag first. Any other use of the
            // flag falls through to the argument loop below, which rejects it as unknown.
            if (args.Length == 2 && args[0] == "--self-update-helper")
            {
                ClientReport.Enabled = true;
                try { return LauncherSelfUpdate.HelperMain(args[1]); }
                catch (Exception ex) { LauncherSelfUpdate.Report(LauncherChecks.ClientRoot, "helper", "helper-failed", ex, true); return 1; }
            }
            // Both warm-up calls run before the mutex is checked, so they also run in a second
            // instance that exits straight away.
            GpuPreference.WarmAdapters();
            DxvkMode.Warm();
            // Reconcile the previous run's video mode before the singleton check.
            if (!args.Contains("--preview-only"))
            {
                // AfterPreviousRun is told only whether any game process is found now. The Process
                // objects are disposed in finally even if that call throws.
                var detected = LauncherChecks.FindGames();
                try { DxvkMode.AfterPreviousRun(LauncherChecks.ClientRoot, detected.Length > 0); }
                finally { foreach (var found in detected) found.Dispose(); }
            }
            // Preview runs use a different mutex name, so one preview and one normal launcher can
            // be open together, but never two of the same kind. The Local\ prefix limits each
            // mutex to the current session.
            using (var instance = new Mutex(true, args.Contains("--preview-only") ? @"Local\FenroRio_Preview_Player_0_1" : @"Local\FenroRio_Player_0_1", out bool created))
            {
                if (!created) { MessageBox.Show("Launcher เปิดอยู่แล้วครับ", "SOLBELOR"); return 0; }
                // Automatic updating and client reporting are both off for preview and smoke-test
                // runs, and on otherwise.
                bool autoUpdate = !args.Contains("--preview-only") && !args.Contains("--smoke-test");
                ClientReport.Enabled = autoUpdate;
                try
                {
                    // A pending launcher self-update is resumed unless this is a health-check or
                    // preview run. When Optional returns true, Main exits with 0 before any window
                    // is built.
                    if (!args.Contains("--self-update-health") && !args.Contains("--preview-only") && LauncherSelfUpdate.Optional(
                            () => new LauncherSelfUpdate(Assembly.GetExecutingAssembly().Location, LauncherChecks.EmbeddedTrust()).Resume(),
                            Log, LauncherChecks.ClientRoot))
                        return 0;
                    var app = new Program();
                    // Value-taking flags consume the next argument with ++i, so "--smoke-test
                    // out\run.json" stores the full path of out\run.json and skips it. A flag at
                    // the end without its value, or any unknown argument, throws; the catch below
                    // logs it, reports it and returns 1.
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (args[i] == "--smoke-test" && i + 1 < args.Length) app.smokePath = Path.GetFullPath(args[++i]);
                        else if (args[i] == "--enable-manual-launch") app.launchPaused = false;
                        else if (args[i] == "--preview-only") app.launchPaused = true;
                        else if (args[i] == "--self-update-health" && i + 1 < args.Length) app.selfUpdateHealth = args[++i];
                        else throw new ArgumentException("Unknown launcher argument");
                    }
                    // Software-only rendering is set process-wide before the Application exists.
                    // Run blocks until the window closes, and only then does Main return 0.
                    RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly; var application = new Application(); app.CreateWindow(); application.Run(app.window); return 0;
                }
                catch (Exception ex) {
                    LauncherLog.Error(LauncherChecks.ClientRoot, "startup-error", ex);
                    ClientReport.Send(null, "startup-error", LauncherLog.Types(ex).Trim(), true);
                    // Health-check runs return 1 here without a message box. Every other startup
                    // failure shows the exception message first.
                    if (args.Contains("--self-update-health")) return 1;
                    MessageBox.Show(ex.Message, "SOLBELOR — เปิด Launcher ไม่สำเร็จ", MessageBoxButton.OK, MessageBoxImage.Error); return 1; }
                finally { instance.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Looks up a control by its x:Name in the loaded XAML. It returns null when nothing has
        /// that name, and the cast throws InvalidCastException when the element is a different
        /// type.
        /// </summary>
        private T Part<T>(string name) where T : class
        {
            return (T)window.FindName(name);
        }
        /// <summary>
        /// Runs on the thread pool, so a slow shell start never blocks the UI. It first passes the
        /// quoted URL to explorer.exe, then falls back to shell-executing the URL itself, and only
        /// logs when both fail.
        /// </summary>
        private static void OpenWebsite(string url)
        {
            Task.Run(() =>
            {
                try
                {
                    // Use explorer.exe so the URL opens in the user's default browser.
                    using (Process.Start(new ProcessStartInfo("explorer.exe", "\"" + url + "\"")
                    {
                        UseShellExecute = true
                    })) { }
                }
                catch (Exception)
                {
                    try { using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { } }
                    catch (Exception ex) { LauncherLog.Error(LauncherChecks.ClientRoot, "open-website", ex); }
                }
            });
        }
        /// <summary>
        /// Every Part call reads from window, so the XAML must be loaded first. Fonts, trust
        /// settings, assets, handlers and timers are set up next, and the first refresh is left to
        /// ContentRendered.
        /// </summary>
        private void CreateWindow()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Launcher.Window.xaml"))
                window = (Window)XamlReader.Load(stream);
            LoadFonts();
            Part<SmoothText>("LauncherVersionText").Text = "Launcher " + Version;
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Launcher.UpdateTrust.json"))
            using (var reader = new StreamReader(resource, new UTF8Encoding(false)))
            {
                var trust = new JavaScriptSerializer().Deserialize<UpdateTrust>(reader.ReadToEnd());
                // The embedded trust settings must be enabled and carry this exact profile id.
                // Otherwise construction throws, and Main turns that into a startup error with
                // exit code 1.
                if (!trust.enabled || trust.profile_id != "ep9-vm-test-v1") throw new InvalidDataException("ชุดตั้งค่าอัปเดตไม่ตรงกับลันเชอร์");
                // The engine gets GameIsRunning as a callback, so it can check whether the game is
                // running each time it needs to, rather than once at construction.
                updater = new UpdateEngine(LauncherChecks.ClientRoot, trust, () => GameIsRunning());
                remoteContent = new LauncherContentStore(LauncherChecks.ClientRoot, trust);
            }
            // A caption height of 0 removes the system drag area; dragging is handled by the
            // DragArea handler below instead. The 6-pixel border keeps the window resizable from
            // its edges.
            WindowChrome.SetWindowChrome(window, new WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0)
            });
            // The window handle needed for the DWM call exists only from SourceInitialized onward.
            window.SourceInitialized += delegate
            {
                try
                {
                    var handle = new WindowInteropHelper(window).Handle;
                    int round = 2; // Windows 11 corner preference 2 = ROUND
                    DwmSetWindowAttribute(handle, 33, ref round, sizeof(int));
                }
                catch (DllNotFoundException) { /* Windows 7 keeps its native frame and WindowChrome radius. */ }
                catch (EntryPointNotFoundException) { }
            };
            var root = Part<Grid>("Root");
            // The clip is rebuilt on every size change because RectangleGeometry has a fixed size.
            // It rounds the root's corners with a 7-pixel radius.
            root.SizeChanged += delegate
            {
                root.Clip = new RectangleGeometry(new Rect(0, 0, root.ActualWidth, root.ActualHeight), 7, 7);
            };
            // LoadAsset crops every file except hero.png to its opaque area, so the hero picture
            // keeps its full frame while the logos and thumbnails lose their transparent margins.
            LoadAsset("HeroImage", "hero.png");
            LoadAsset("LogoImage", "rp-shield.png");
            LoadAsset("BannerLogoImage", "rp-shield.png");
            LoadAsset("NewsThumbnail", "split-news.png");
            LoadAsset("EventsThumbnail", "split-events.png");
            LoadIcons();
            SetupCarousel();
            // The window icon is read straight from the assets folder and does not go through the
            // asset cache.
            string icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "rp-shield.png");
            window.Icon = new BitmapImage(new Uri(icon));
            // Walks from the clicked element up the visual tree and gives up as soon as it meets a
            // Button.
            Part<Grid>("DragArea").MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
            {
                // Buttons own their clicks; starting DragMove here would
                // cancel Button.Click.
                for (DependencyObject source = e.OriginalSource as DependencyObject; source != null; source = VisualTreeHelper.GetParent(source))
                    if (source is Button) return;
                if (!e.LeftButton.Equals(MouseButtonState.Pressed)) return;
                // DragMove throws InvalidOperationException when the left button is no longer
                // down; the handler ignores that case.
                try { window.DragMove(); } catch (InvalidOperationException) { }
            };
            Part<Button>("MinimizeButton").Click += delegate { window.WindowState = WindowState.Minimized; };
            Part<Button>("CloseButton").Click += delegate { window.Close(); };
            Part<Button>("FolderButton").Click += delegate
            {
                try
                {
                    // The log folder is created first, so Explorer never opens a missing path.
                    // Failures show the exception text in a message box.
                    string folder = Path.Combine(LauncherChecks.ClientRoot, ".ran-update", "launcher-logs");
                    Directory.CreateDirectory(folder);
                    using (Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true })) { }
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "เปิดโฟลเดอร์ไม่ได้"); }
            };
            Part<Button>("WebsiteButton").Click += delegate { OpenWebsite(WebsiteUrl); };
            Part<Button>("TopupButton").Click += delegate { OpenWebsite(TopupUrl); };
            Part<Button>("RegisterButton").Click += delegate { OpenWebsite(RegisterUrl); };
            // Recheck asks for a full verify, but the button is collapsed on the next line and
            // stays so unless something else shows it.
            Part<Button>("RecheckButton").Click += async delegate { await RefreshAsync(true); };
            Part<Button>("RecheckButton").Visibility = Visibility.Collapsed;
            // Row 8 of the launch panel is given zero height, which hides whatever the XAML places
            // in that row.
            Part<Grid>("LaunchPanel").RowDefinitions[8].Height=new GridLength(0);
            // Clicking the status detail opens the overlay with the full title and detail text
            // that Status last stored.
            Part<SmoothText>("StatusDetail").MouseLeftButtonUp += delegate { ShowInfo("รายละเอียดความพร้อม", statusDetails, "HomeTab"); };
            Part<Button>("PlayButton").Click += async delegate { await PlayAsync(); };
            var vulkanToggle = Part<CheckBox>("VulkanToggle");
            // Checked and Unchecked share one handler, which reads IsChecked to decide the new
            // mode.
            vulkanToggle.Checked += VulkanToggleChanged;
            vulkanToggle.Unchecked += VulkanToggleChanged;
            // The mode buttons set the checkbox only when it differs, so the toggle handler, and
            // the mode change it makes, run only on a real switch.
            Part<Button>("VulkanModeStandard").Click += delegate { if (vulkanToggle.IsChecked == true) vulkanToggle.IsChecked = false; };
            Part<Button>("VulkanModeVulkan").Click += delegate { if (vulkanToggle.IsChecked != true) vulkanToggle.IsChecked = true; };
            // Disabled Play is drawn at 0.38 opacity. The next line sets the starting opacity,
            // because IsEnabledChanged fires only when the state changes.
            Part<Button>("PlayButton").IsEnabledChanged += delegate(object sender, DependencyPropertyChangedEventArgs e)
            { var button = (Button)sender; button.Opacity = button.IsEnabled ? 1 : .38; };
            Part<Button>("PlayButton").Opacity = Part<Button>("PlayButton").IsEnabled ? 1 : .38;
            Part<Button>("DownloadPauseButton").Click += delegate
            {
                // The button flips the pause state and redraws at once instead of waiting for the
                // next 250 ms tick.
                updater.Downloads.TogglePause(); RenderDownload();
            };
            Part<ComboBox>("DownloadLimit").SelectionChanged += delegate
            {
                // The selected index maps into this KiB table, so index 3 gives a 2048 KiB limit.
                // With nothing selected, SelectedIndex is -1, Math.Max makes it 0, and the limit
                // is 0.
                int[] values = new int[] { 0, 512, 1024, 2048, 5120, 10240 };
                updater.Downloads.LimitKiB = values[Math.Max(0, Part<ComboBox>("DownloadLimit").SelectedIndex)];
            };
            // Redraws the card every 250 ms, so the stale-speed check in RenderDownload takes
            // effect even when no new progress arrives.
            downloadTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            downloadTimer.Tick += delegate { RenderDownload(); };
            downloadTimer.Start();
            gameTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // Every 2 seconds, and only while not busy, this handler either retries a refresh that
            // is blocked on something or just refreshes the Play state.
            gameTimer.Tick += async delegate
            {
                if (busy) return;
                // A refresh waiting on the update lock is retried in the same verify mode as the
                // last run, so a pending full verify is not turned into a quick one. A refresh
                // waiting for the game is retried only once no game process remains.
                if (updateResult != null && updateResult.WaitingForUpdateLock)
                    await RefreshAsync(updater.FullVerify);
                else if (updateResult != null && updateResult.WaitingForGame && !GameIsRunning())
                    await RefreshAsync(false);
                else UpdatePlayState();
            };
            // The first interval is 60 plus 0 to 14 seconds, so 60 to 74 s. A successful refresh
            // resets it to 60 s, and a failure replaces it with the backoff delay from
            // updateErrors.
            updateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60 + new Random().Next(15)) };
            updateTimer.Tick += async delegate
            {
                // Background checks run as timer checks with full set to false. They are skipped
                // in preview mode, while the update lock is held elsewhere, and until the error
                // backoff allows another attempt.
                if (!busy && !launchPaused && (updateResult == null || !updateResult.WaitingForUpdateLock) &&
                    updateErrors.CanAttempt(DateTime.UtcNow))
                    await RefreshAsync(false, false, true);
            };
            captureTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            // Fires once per start: it stops itself, then saves evidence only if no refresh or
            // launch is running.
            captureTimer.Tick += delegate { captureTimer.Stop(); if (!busy && smokePath != null) SaveEvidence(smokePath); };
            window.SizeChanged += delegate { if (smokePath != null) { captureTimer.Stop(); captureTimer.Start(); } };
            // Closing is refused while a launch is in progress. During an update it sets
            // closeAfterUpdate and cancels the update, and the finally block of RefreshAsync
            // closes the window later.
            window.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e)
            {
                if (launching) { e.Cancel = true; return; }
                // An update may be writing files. Stay until it reaches a
                // safe boundary.
                if (busy) { closeAfterUpdate = true; updateCancellation.Cancel(); e.Cancel = true; return; }
                // The timers are stopped only on the path where the close actually goes ahead.
                gameTimer.Stop(); downloadTimer.Stop(); updateTimer.Stop();
                captureTimer.Stop(); slideTimer.Stop();
            };
            contentTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            contentTimer.Tick += async delegate { await RefreshContentAsync(false); };
            // RefreshContentAsync checks contentClosed after each await, so content that arrives
            // after closing is never applied to the window.
            window.Closed += delegate
            {
                // Stop refreshing remote content once the window has closed.
                contentClosed = true;
                contentTimer.Stop();
                contentCancellation.Cancel();
            };
            // WPF raises ContentRendered handlers in the order they were added. This one starts
            // remote content right away, except in preview or health-check runs, where the next
            // handler deals with it.
            window.ContentRendered += async delegate
            {
                if (!launchPaused && selfUpdateHealth == null)
                {
                    contentTimer.Start();
                    await RefreshContentAsync(true);
                }
            };
            window.ContentRendered += async delegate
            {
                // The carousel and chrome are painted before the first
                // readiness check.
                if (selfUpdateHealth != null)
                {
                    // matched records whether the health transaction belongs to this launcher. A
                    // failure after a match closes the window; a failure before any match is only
                    // reported, and startup continues.
                    bool matched = false;
                    try
                    {
                        var self = new LauncherSelfUpdate(Assembly.GetExecutingAssembly().Location, LauncherChecks.EmbeddedTrust());
                        matched = self.IsHealthCheck(selfUpdateHealth);
                        if (matched) self.Acknowledge(selfUpdateHealth);
                        else LauncherSelfUpdate.Report(LauncherChecks.ClientRoot, "skip",
                            "no-matching-health-transaction", null, false);
                    }
                    catch (Exception ex) { LauncherSelfUpdate.Report(LauncherChecks.ClientRoot, "health", "acknowledgement-failed", ex, matched); if (matched) { window.Close(); return; } }
                    // Cleared once handled, so the content refresh that the first handler skipped
                    // can start here. That refresh is not awaited, so it runs alongside the
                    // readiness check.
                    selfUpdateHealth = null;
                    if (!launchPaused) { contentTimer.Start(); _ = RefreshContentAsync(true); }
                }
                // The game poll and update poll start only after this first awaited refresh, so
                // neither timer can begin a refresh ahead of it.
                await RefreshAsync(startupCheck: true);
                // Start the game poll and the update poll only after the
                // first readable state.
                gameTimer.Start();
                if (!launchPaused) updateTimer.Start();
                if (smokePath != null)
                {
                    // Smoke-test runs wait 1.2 seconds after the first refresh so animations can
                    // settle before the capture.
                    await Task.Delay(1200);
                    SaveEvidence(smokePath);
                }
            };
        }
        /// <summary>
        /// Startup fails if any of the five bundled font files is missing, if the Thai family lacks
        /// glyphs for the two Thai characters tested, or if the brand family cannot produce a glyph
        /// typeface.
        /// </summary>
        private void LoadFonts()
        {
            // The trailing separator makes the Uri treat the fonts folder as a directory. Without
            // it, resolving the "./#Family" references would drop the last path segment.
            string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "fonts") + System.IO.Path.DirectorySeparatorChar;
            foreach (string file in new string[] { "Kanit-Regular.ttf", "Kanit-Medium.ttf", "Kanit-SemiBold.ttf", "Kanit-Bold.ttf", "RussoOne-Regular.ttf" })
                if (!File.Exists(Path.Combine(directory, file))) throw new FileNotFoundException("Missing bundled Launcher font", file);
            var baseUri = new Uri(directory, UriKind.Absolute);
            var family = new FontFamily(baseUri, "./#Kanit");
            GlyphTypeface glyphs;
            // The check uses two Thai characters, one written as a literal and one given by its
            // code point. It passes only if the glyph map of the loaded typeface contains both.
            if (!new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal).TryGetGlyphTypeface(out glyphs)
                || !glyphs.CharacterToGlyphMap.ContainsKey('ก') || !glyphs.CharacterToGlyphMap.ContainsKey('\u0e48'))
                throw new InvalidDataException("Bundled Thai font could not be loaded");
            window.FontFamily = family;
            var brand = new FontFamily(baseUri, "./#Russo One");
            if (!new Typeface(brand, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal).TryGetGlyphTypeface(out glyphs))
                throw new InvalidDataException("Bundled brand font could not be loaded");
            Part<SmoothText>("BrandWordmark").FontFamily = brand;
        }
        /// <summary>
        /// Crops every file to its opaque area except hero.png, which is shown in full.
        /// </summary>
        private void LoadAsset(string control, string file)
        {
            Part<Image>(control).Source = AssetSource(file, file != "hero.png");
        }
        /// <summary>
        /// Stores the picture as a stretched ImageBrush in the window resources under the given
        /// key, where XAML styles can refer to it.
        /// </summary>
        private void LoadSkin(string name, string file)
        {
            window.Resources[name] = new ImageBrush(AssetSource(file, true)) { Stretch = Stretch.Fill };
        }
        /// <summary>
        /// With no imageDirectory, the file is read from the assets folder next to the executable.
        /// Each result is frozen and cached, so later calls for the same path and trim mode return
        /// the same object.
        /// </summary>
        private static BitmapSource AssetSource(string file, bool trimTransparentViewport, string imageDirectory = null)
        {
            string path = Path.Combine(imageDirectory ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets"), file);
            // Trim mode is part of the key, so "...\assets\rp-shield.png|trim" and
            // "...\assets\rp-shield.png|full" are cached as separate bitmaps.
            string key = path + (trimTransparentViewport ? "|trim" : "|full");
            BitmapSource cached;
            if (assetCache.TryGetValue(key, out cached)) return cached;
            var source = new BitmapImage();
            source.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not kept open and the
            // bitmap can be frozen.
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.UriSource = new Uri(path);
            source.EndInit();
            if (!trimTransparentViewport) { source.Freeze(); assetCache[key] = source; return source; }
            // Converting to Bgra32 gives four bytes per pixel with alpha in every fourth byte. A
            // 256×128 image therefore needs a 131072-byte buffer with a stride of 1024.
            var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int width = converted.PixelWidth, height = converted.PixelHeight;
            var pixels = new byte[width * height * 4];
            converted.CopyPixels(pixels, width * 4, 0);
            int[] bounds = LauncherChecks.AlphaViewport(pixels, width, height);
            // The four values from AlphaViewport are used as x, y, width and height. The crop is
            // taken from the original decoded source, not from the converted copy.
            var cropped = new CroppedBitmap(source, new Int32Rect(bounds[0], bounds[1], bounds[2], bounds[3]));
            cropped.Freeze(); assetCache[key] = cropped; return cropped;
        }
        /// <summary>
        /// Reads each icon from assets\fluent\&lt;name&gt;.svg and uses only the d and fill-rule
        /// attributes of its path elements. The result is stored as a frozen DrawingImage in the
        /// window resources under the control's key, for the XAML to use.
        /// </summary>
        private void LoadIcons()
        {
            Dictionary<string, string> icons = new Dictionary<string, string>
            {
                { "SettingsIcon", "settings" },
                { "MinimizeIcon", "subtract" },
                { "CloseIcon", "dismiss" },
                { "NextIcon", "chevron_right" },
                { "AccentNextIcon", "chevron_right" },
                { "PreviousIcon", "chevron_left" },
                { "NewsIcon", "news" },
                { "PromoIcon", "tag" },
                { "EventsIcon", "calendar_ltr" },
                { "HelpIcon", "question_circle" },
                { "ContactIcon", "mail" },
                { "FolderIcon", "folder" },
                { "RecheckIcon", "arrow_clockwise" }
            };
            foreach (KeyValuePair<string, string> entry in icons)
            {
                // With DTDs prohibited and both resolvers null, parsing never loads external
                // entities or DTDs.
                var document = new XmlDocument { XmlResolver = null };
                using (var svg = XmlReader.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "fluent", entry.Value + ".svg"), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) document.Load(svg);
                var group = new DrawingGroup();
                // Reserve Fluent's own 24×24 viewBox. Monochrome icons use
                // near-white; only the accent chevron uses the accent colour.
                group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 24, 24))));
                foreach (XmlElement pathNode in document.GetElementsByTagName("path"))
                {
                    // In the WPF path mini-language the prefix sets the fill rule: F0 is even-odd
                    // and F1 is nonzero. The prefix follows each path's own fill-rule attribute.
                    Geometry geometry = Geometry.Parse((pathNode.GetAttribute("fill-rule") == "evenodd" ? "F0 " : "F1 ") + pathNode.GetAttribute("d"));
                    // Only the AccentNextIcon entry gets the accent red. Every other icon's paths
                    // use the near-white colour.
                    group.Children.Add(new GeometryDrawing(new SolidColorBrush(entry.Key == "AccentNextIcon" ? Color.FromRgb(255, 23, 67) : Color.FromRgb(239, 243, 248)), null, geometry));
                }
                group.Freeze();
                var image = new DrawingImage(group); image.Freeze();
                window.Resources[entry.Key] = image;
            }
            var registerGroup = new DrawingGroup();
            registerGroup.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 24, 24))));
            // Even-odd fill lets the inner circle, radius 2.5 around (9,7), cut a hole in the
            // outer circle of radius 4, which leaves a ring for the head. Each arc ends 0.01 away
            // from its start, because an arc whose endpoints coincide draws nothing.
            registerGroup.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(239, 243, 248)), null, Geometry.Parse(
                "F0 " +
                // A person with a plus sign, drawn on the same 24x24 viewport.
                "M9,3 A4,4 0 1 1 8.99,3 Z M9,4.5 A2.5,2.5 0 1 0 9.01,4.5 Z " +
                "M2,20 C2,15.6 5.4,13 9,13 C12.6,13 16,15.6 16,20 L14.5,20 C14.5,16.5 12,14.5 9,14.5 C6,14.5 3.5,16.5 3.5,20 Z " +
                "M18.25,5 L19.75,5 L19.75,8.25 L23,8.25 L23,9.75 L19.75,9.75 L19.75,13 L18.25,13 L18.25,9.75 L15,9.75 L15,8.25 L18.25,8.25 Z")));
            registerGroup.Freeze(); var registerImage = new DrawingImage(registerGroup); registerImage.Freeze();
            window.Resources["RegisterIcon"] = registerImage;
        }
        /// <summary>
        /// Builds one dot button per slide, in slide order. It must run whenever slides is
        /// replaced, because ShowSlide styles each dot by its position in this panel.
        /// </summary>
        private void BuildSlideDots()
        {
            StackPanel dots = Part<StackPanel>("SlideDots");
            dots.Children.Clear();
            for (int i = 0; i < slides.Length; i++)
            {
                // Each handler needs its own copy of the index; a for-loop variable is shared
                // across iterations, so every closure would otherwise see the final value.
                int target = i;
                var dot = new SmoothButton
                {
                    Width = 24, Height = 26, Padding = new Thickness(0),
                    Style = (Style)window.Resources["SlideDotStyle"], ToolTip = slides[i].Title.Replace('\n', ' '),
                    Content = new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3), IsHitTestVisible = false }
                };
                AutomationProperties.SetAutomationId(dot, "SlideDot" + i);
                AutomationProperties.SetName(dot, "สไลด์ " + (i + 1));
                dot.Click += delegate { ShowSlide(target, true); };
                dots.Children.Add(dot);
            }
        }
        /// <summary>
        /// contentBusy stops the startup call and the 5-minute timer from overlapping. Cached
        /// content is applied first when asked for, then a network refresh replaces it. All
        /// exceptions are swallowed, and finally always clears contentBusy.
        /// </summary>
        private async Task RefreshContentAsync(bool loadCache)
        {
            if (contentBusy || contentClosed) return;
            contentBusy = true;
            try
            {
                if (loadCache)
                {
                    // Store access runs on the thread pool. The await returns to the dispatcher
                    // before ApplyContent touches any controls.
                    var cached = await Task.Run(() => remoteContent.Cached());
                    if (cached != null && !contentClosed) { ApplyContent(cached); contentShown = true; }
                }
                var refreshed = await Task.Run(() => remoteContent.Refresh(contentCancellation.Token));
                if (refreshed != null && !contentClosed) ApplyContent(refreshed);
                // A successful refresh restores the 5-minute interval. A failure before any
                // content was ever shown shortens it to 15 seconds; a failure after that leaves
                // the interval as it was.
                if (refreshed != null)
                {
                    contentShown = true;
                    if (contentTimer != null) contentTimer.Interval = TimeSpan.FromMinutes(5);
                }
                else if (!contentShown && contentTimer != null)
                {
                    // Retry sooner until content has been shown once.
                    contentTimer.Interval = TimeSpan.FromSeconds(15);
                    Log("launcher-content refresh failed; retry in 15 s");
                }
            }
            catch { }
            finally { contentBusy = false; }
        }
        /// <summary>
        /// The slides, image directory and cache are replaced together, so images load from the new
        /// directory. The dots are rebuilt, and the first slide is shown with the shorter automatic
        /// delay.
        /// </summary>
        private void ApplyContent(LauncherSlide[] current)
        {
            slides = current;
            contentImageDirectory = remoteContent.ImageDirectory;
            assetCache.Clear();
            BuildSlideDots();
            ShowSlide(0, false);
        }
        private void SetupCarousel()
        {
            // If slides.json cannot be loaded, a single built-in welcome slide is used instead.
            // That keeps slides non-empty for every index used later. The error is logged.
            try
            {
                slides = CarouselContent.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "content", "slides.json"));
            }
            catch (Exception ex)
            {
                Log("slide-content", ex);
                slides = new[] { new LauncherSlide {
                    Id = "welcome", Kicker = "SOLBELOR · EPISODE 09",
                    Title = "ยินดีต้อนรับสู่ SOLBELOR",
                    Description = "ติดตามข่าวสารและโปรโมชั่นได้ที่นี่",
                    Image = "hero.png", ActionLabel = "อ่านรายละเอียด", Detail = "ยังไม่มีประกาศใหม่"
                } };
            }
            BuildSlideDots();
            // These buttons pass slideIndex - 1 or slideIndex + 1 unchecked; ShowSlide wraps those
            // indices into range.
            Part<Button>("PreviousSlideButton").Click += delegate { ShowSlide(slideIndex - 1, true); };
            Part<Button>("NextSlideButton").Click += delegate { ShowSlide(slideIndex + 1, true); };
            Part<Button>("SlideDetailsButton").Click += delegate { ShowInfo(slides[slideIndex].Title.Replace('\n', ' '), slides[slideIndex].Detail, "NewsTab"); };
            Part<Button>("HomeTab").Click += delegate { CloseOverlay(); ShowSlide(0, true); };
            // Jumps to the first slide whose Id is "events", or to slide 0 when there is none.
            Part<Button>("EventsTab").Click += delegate { CloseOverlay(); var index = Array.FindIndex(slides, delegate(LauncherSlide item) { return item.Id == "events"; }); ShowSlide(index < 0 ? 0 : index, true); };
            Part<Button>("HelpTab").Click += delegate { ShowHelp(); };
            Part<Button>("QuickNewsButton").Click += delegate { ShowNews(); };
            // The schedule text is fixed, and the smoke-test evidence describes it as example
            // rows.
            Part<Button>("QuickEventsButton").Click += delegate { ShowInfo("ตารางกิจกรรม", "EXP พิเศษ — รอกำหนด\nสงครามสถาบัน — รอกำหนด\nบอสกิจกรรม — รอกำหนด\n\nรายการตัวอย่าง ยังไม่ใช่กำหนดการจริง", "HomeTab"); };
            Part<Button>("SettingsButton").Click += delegate { ShowGameSettings(); };
            Part<Button>("OverlayCloseButton").Click += delegate { CloseOverlay(); };
            // Escape always closes the overlay. Left and Right change slides only while the
            // overlay is hidden, so the keys never move the carousel behind an open panel.
            window.PreviewKeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Escape)
                {
                    CloseOverlay(); e.Handled = true;
                    return;
                }
                if (Part<Border>("ContentOverlay").Visibility != Visibility.Visible)
                {
                    if (e.Key == Key.Left) { ShowSlide(slideIndex - 1, true); e.Handled = true; }
                    else if (e.Key == Key.Right) { ShowSlide(slideIndex + 1, true); e.Handled = true; }
                }
            };
            ShowSlide(0, false);
            // The timer ticks every second, but the real pace comes from nextAutoSlide: 7 s after
            // an automatic change and 12 s after a manual one.
            slideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            slideTimer.Tick += delegate
            {
                // Auto-advance also waits while the window is minimised, while the pointer is over
                // the banner, while the overlay is open, and when there is only one slide.
                if (autoSlide && slides.Length > 1 && DateTime.UtcNow >= nextAutoSlide && window.WindowState != WindowState.Minimized &&
                    !Part<Border>("BannerPanel").IsMouseOver &&
                    Part<Border>("ContentOverlay").Visibility != Visibility.Visible)
                {
                    ShowSlide(slideIndex + 1, false);
                }
            };
            slideTimer.Start();
        }
        /// <summary>
        /// Reads the settings from the client root. A read failure is shown as text in the overlay
        /// instead of the editor.
        /// </summary>
        private void ShowGameSettings()
        {
            string root = LauncherChecks.ClientRoot;
            try { ShowGameSettings(GameSettings.Load(root), root); }
            catch (Exception ex) { ShowInfo("ตั้งค่าเกม", "อ่านตั้งค่าเกมไม่ได้: " + ex.Message, "HomeTab"); }
        }
        /// <summary>
        /// Places controls two per row, adding a new row at every even count. The controls at
        /// counts 0, 1 and 2 go to (row 0, col 0), (row 0, col 1) and (row 1, col 0).
        /// </summary>
        private static void AddGameSetting(Grid grid, FrameworkElement control)
        {
            int index = grid.Children.Count;
            if (index % 2 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(control, index / 2); Grid.SetColumn(control, index % 2);
            control.Margin = new Thickness(0, 4, 12, 4);
            grid.Children.Add(control);
        }
        /// <summary>
        /// Builds a two-tab editor in the overlay. Only settings present in the snapshot get a
        /// control, and only keys the user actually changes go into changes, which Save applies on
        /// top of original.
        /// </summary>
        private void ShowGameSettings(GameSettingsSnapshot original, string settingsRoot)
        {
            ShowInfo("ตั้งค่าเกม", "เลือกหมวดด้านล่าง · บันทึกแล้วเปิดเกมใหม่เพื่อใช้ค่า", "HomeTab");
            var body = Part<StackPanel>("OverlayBody");
            var changes = new Dictionary<string, int>();
            // Any picture-quality edit also sets dwVideoLevel to 0, but only when the file has
            // that key.
            Action manualGraphics = delegate { if (original.Has("dwVideoLevel")) changes["dwVideoLevel"] = 0; };
            var message = new SmoothText { Text = GameIsRunning() ? "เกมกำลังเปิดอยู่ · ปิดเกมก่อนบันทึก" : "เลือกค่าที่ต้องการ แล้วกดบันทึกด้านล่าง", FontSize = 14, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightGray, Margin = new Thickness(0, 8, 0, 4) };
            body.Children.Add(message);
            var tabs = new Grid { Margin = new Thickness(0, 4, 0, 8) };
            // Both tab panels share one grid cell, and the tab handlers collapse every panel
            // except the chosen one.
            var groups = new StackPanel[] { new StackPanel(), new StackPanel() };
            var buttons = new List<Button>();
            var content = new Grid();
            foreach (StackPanel group in groups) content.Children.Add(group);
            for (int i = 0; i < groups.Length; i++)
            {
                tabs.ColumnDefinitions.Add(new ColumnDefinition());
                int index = i;
                var tab = new SmoothButton { Content = (new string[] { "ภาพ", "เสียง" })[i], MinHeight = 36, FontSize = 15, Margin = new Thickness(0, 0, 5, 0) };
                AutomationProperties.SetAutomationId(tab, "SettingsTab" + i);
                Grid.SetColumn(tab, i); tabs.Children.Add(tab); buttons.Add(tab);
                tab.Click += delegate
                {
                    for (int j = 0; j < groups.Length; j++)
                    {
                        groups[j].Visibility = j == index ? Visibility.Visible : Visibility.Collapsed;
                        buttons[j].BorderBrush = j == index ? Brushes.IndianRed : Brushes.Gray;
                    }
                    QueueCapture();
                };
            }
            body.Children.Add(tabs); body.Children.Add(content);
            // The editor opens on the first tab, with the second panel collapsed and the first
            // tab's border highlighted.
            groups[1].Visibility = Visibility.Collapsed;
            buttons[0].BorderBrush = Brushes.IndianRed;
            // Each checkbox starts checked when the stored value is non-zero, and writes 1 or 0
            // into changes whenever it is toggled.
            Func<string, string, CheckBox> check = delegate(string label, string key)
            {
                var box = new CheckBox { Content = new SmoothText { Text = label, TextWrapping = TextWrapping.Wrap }, IsChecked = original.Get(key) != 0, Foreground = Brushes.White, FontSize = 15 };
                AutomationProperties.SetAutomationId(box, "GameSetting_" + key);
                AutomationProperties.SetName(box, label);
                RoutedEventHandler update = delegate
                {
                    changes[key] = box.IsChecked == true ? 1 : 0;
                };
                box.Checked += update; box.Unchecked += update;
                return box;
            };
            Func<Grid> twoColumns = delegate { return new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition() } }; };
            Grid display = twoColumns();
            if (original.Has("dwScrWidth") && original.Has("dwScrHeight"))
            {
                var panel = new StackPanel();
                panel.Children.Add(new SmoothText { Text = "ขนาดหน้าจอ", FontSize = 15, Margin = new Thickness(0, 0, 0, 3) });
                var resolution = new ComboBox { MinHeight = 36, FontSize = 15, Style = (Style)window.FindResource("DarkSelect") };
                AutomationProperties.SetAutomationId(resolution, "GameSetting_dwScrWidth");
                AutomationProperties.SetName(resolution, "ขนาดหน้าจอ");
                AutomationProperties.SetHelpText(resolution, "dwScrWidth × dwScrHeight");
                // The supported modes are merged with the current file size, duplicates are
                // dropped by their "WxH" key, and the list is sorted by width then height. A
                // current 1366×768 that is not among the supported modes still appears and is
                // selected.
                foreach (int[] value in GameSettings.SupportedDisplayModes().Select(delegate(int[] x) { return new int[] { x[0], x[1] }; })
                    .Concat(new int[][] { new int[] { original.Get("dwScrWidth"), original.Get("dwScrHeight") } })
                    .GroupBy(delegate(int[] x) { return x[0] + "x" + x[1]; }).Select(delegate(IGrouping<string, int[]> x) { return x.First(); })
                    .OrderBy(delegate(int[] x) { return x[0]; }).ThenBy(delegate(int[] x) { return x[1]; }))
                {
                    var item = new GameResolution { Width = value[0], Height = value[1] };
                    resolution.Items.Add(item);
                    if (value[0] == original.Get("dwScrWidth") && value[1] == original.Get("dwScrHeight")) resolution.SelectedItem = item;
                }
                resolution.SelectionChanged += delegate
                {
                    var selected = resolution.SelectedItem as GameResolution;
                    if (selected != null) { changes["dwScrWidth"] = selected.Width; changes["dwScrHeight"] = selected.Height; }
                };
                panel.Children.Add(resolution); AddGameSetting(display, panel);
            }
            var windowPanel = new StackPanel();
            if (original.Has("bScrWindowed"))
            {
                CheckBox windowed = check("เล่นในหน้าต่าง", "bScrWindowed");
                windowed.Margin = new Thickness(0, 4, 0, 6); windowPanel.Children.Add(windowed);
                // Turning windowed mode either on or off also writes 0 for bScrWndFullSize, when
                // that key exists.
                if (original.Has("bScrWndFullSize")) { windowed.Checked += delegate { changes["bScrWndFullSize"] = 0; }; windowed.Unchecked += delegate { changes["bScrWndFullSize"] = 0; }; }
            }
            if (original.Has("bFrameLimit")) windowPanel.Children.Add(check("ซิงก์ภาพตามจอ (VSync)", "bFrameLimit"));
            AddGameSetting(display, windowPanel);
            groups[0].Children.Add(display);

            Grid pictures = twoColumns();
            // Each quality combo is skipped when its key is absent. Its items are listed in
            // stored-value order, so the stored number is used directly as SelectedIndex.
            Action<string, string, string[]> combo = delegate(string label, string key, string[] values)
            {
                if (!original.Has(key)) return;
                var panel = new StackPanel();
                panel.Children.Add(new SmoothText { Text = label, FontSize = 15, Margin = new Thickness(0, 0, 0, 3) });
                var box = new ComboBox { MinHeight = 36, FontSize = 15, Style = (Style)window.FindResource("DarkSelect") };
                AutomationProperties.SetAutomationId(box, "GameSetting_" + key);
                AutomationProperties.SetName(box, label);
                foreach (string value in values) box.Items.Add(value);
                box.SelectedIndex = original.Get(key);
                // The new index is stored as the value, so picking the fourth entry saves 3. Every
                // change also triggers the dwVideoLevel reset.
                box.SelectionChanged += delegate { if (box.SelectedIndex >= 0) { changes[key] = box.SelectedIndex; manualGraphics(); } };
                panel.Children.Add(box); AddGameSetting(pictures, panel);
            };
            combo("คุณภาพฉาก", "dwShadowChar", new string[] { "ต่ำมาก", "ต่ำ", "ปานกลาง", "สูง", "ระดับสูงสุด" });
            combo("คุณภาพตัวละคร", "dwSkinDetail", new string[] { "ต่ำ", "ปานกลาง", "สูง" });
            combo("การมองเห็น", "dwFogRange", new string[] { "ไม่มี (ลดการใช้กราฟฟิค)", "ใกล้", "ปานกลาง", "ไกล" });
            combo("คุณภาพของภาพ", "dwTexFilter", new string[] { "ปกติ", "คมชัด x2", "คมชัด x4", "คมชัด x8", "คมชัด x16" });
            // labels and keys are parallel arrays, and position i pairs label i with key i. Adding
            // a setting means adding to both at the same position.
            string[] labels = new string[] { "เอฟเฟกต์", "แสงสะท้อน", "แสงหักเห", "เรืองแสง", "เพิ่มความสว่าง", "ไฮไลต์ NPC ที่เลือก", "เอฟเฟกต์ไอเทม", "แสดงเป้าหมายบนพื้น", "พื้นผิวนูน (Normal Map)" };
            string[] keys = new string[] { "bBuff", "bRealReflect", "bRefract", "bGlow", "bPost", "bTargetEffect", "bMineEffect", "bClickEffect", "bUseNormalMap" };
            for (int i = 0; i < keys.Length; i++)
                if (original.Has(keys[i]))
                {
                    CheckBox graphics = check(labels[i], keys[i]);
                    graphics.Checked += delegate { manualGraphics(); };
                    graphics.Unchecked += delegate { manualGraphics(); };
                    AddGameSetting(pictures, graphics);
                }
            groups[0].Children.Add(pictures);

            // Each row holds a label, a volume key and a mute key. A row is built only when at
            // least one of the two keys exists.
            foreach (string[] audioItem in new string[][] {
                new string[] { "เสียงเอฟเฟค", "nSndSfx", "bSndMuteSfx" },
                new string[] { "เสียงบรรยากาศ", "nSndMap", "bSndMuteMap" },
                new string[] { "เสียงเพลง", "nSndMusic", "bSndMuteMusic" } })
            {
                string key = audioItem[1], label = audioItem[0];
                if (!original.Has(key) && !original.Has(audioItem[2])) continue;
                Grid row = twoColumns();
                if (original.Has(key))
                {
                    var panel = new StackPanel();
                    var percent = new SmoothText { Text = label + " " + Math.Round(GameSettings.SoundPercent(original.Get(key))) + "%", FontSize = 14 };
                    // The slider runs 0 to 100 in steps of 1. Its whole-number percent is
                    // converted back through SoundValue before it is stored in changes.
                    var slider = new Slider { Minimum = 0, Maximum = 100, Value = GameSettings.SoundPercent(original.Get(key)), TickFrequency = 1, IsSnapToTickEnabled = true, MinHeight = 30 };
                    AutomationProperties.SetAutomationId(slider, "GameSetting_" + key);
                    AutomationProperties.SetName(slider, label);
                    slider.ValueChanged += delegate
                    {
                        int value = (int)Math.Round(slider.Value);
                        changes[key] = GameSettings.SoundValue(value);
                        percent.Text = label + " " + value + "%";
                    };
                    panel.Children.Add(percent); panel.Children.Add(slider); Grid.SetColumn(panel, 0); row.Children.Add(panel);
                }
                if (original.Has(audioItem[2]))
                {
                    CheckBox mute = check("ปิดเสียง", audioItem[2]);
                    Grid.SetColumn(mute, 1); mute.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(mute);
                }
                row.Margin = new Thickness(0, 6, 0, 6); groups[1].Children.Add(row);
            }
            var reload = new SmoothButton { Content = "โหลดค่าจากเกมใหม่", MinHeight = 34, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            AutomationProperties.SetAutomationId(reload, "ReloadGameSettingsButton");
            // Reload rebuilds the whole overlay from a fresh read of the file and discards any
            // unsaved edits. A read failure is shown in red in the message line.
            reload.Click += delegate
            {
                try { ShowGameSettings(GameSettings.Load(settingsRoot), settingsRoot); }
                catch (Exception ex) { message.Text = ex.Message; message.Foreground = Brushes.Salmon; }
            };
            body.Children.Add(reload);

            // The save button is shared XAML. The handler below is detached by the next ShowInfo
            // call, including the one that a reload makes.
            Button save = Part<Button>("GameSettingsSaveButton");
            gameSettingsSave = save;
            save.Visibility = Visibility.Visible;
            AutomationProperties.SetAutomationId(save, "SaveGameSettingsButton");
            gameSettingsSaveHandler = delegate
            {
                // Saving is refused while a refresh or launch runs. Save also receives
                // GameIsRunning as a callback.
                if (busy) return;
                try
                {
                    GameSettingsSnapshot saved = GameSettings.Save(settingsRoot, original, changes, GameIsRunning);
                    // Comparing hashes tells whether the file really changed. original becomes the
                    // saved snapshot and changes is cleared, so a later save compares against what
                    // is now on disk.
                    bool changed = saved.Sha256 != original.Sha256;
                    original = saved; changes.Clear();
                    message.Text = changed ? "บันทึกแล้ว · เปิดเกมใหม่เพื่อใช้ค่า" : "ค่าที่เลือกบันทึกไว้อยู่แล้ว";
                    message.Foreground = Brushes.LightGreen;
                }
                catch (Exception ex) { message.Text = ex.Message; message.Foreground = Brushes.Salmon; Log("game-settings", ex); }
                QueueCapture();
            };
            save.Click += gameSettingsSaveHandler;
            // Sets the button's starting enabled state and tooltip for the current busy and game
            // state.
            UpdateGameSettingsSave();
            QueueCapture();
        }
        /// <summary>
        /// Called from SetBusy and UpdatePlayState, so the save button follows busy, launch and
        /// game state. It does nothing when no settings overlay is open.
        /// </summary>
        private void UpdateGameSettingsSave()
        {
            if (gameSettingsSave == null) return;
            bool running = GameIsRunning();
            gameSettingsSave.IsEnabled = !busy && !launching && !running;
            // The tooltip gives priority to a running game, then to a busy refresh.
            gameSettingsSave.ToolTip = running ? "ปิดเกมก่อนบันทึก" : busy ? "รออัปเดตให้เสร็จก่อนบันทึก" : "บันทึกให้ตัวเกมใช้ในรอบถัดไป";
        }

        /// <summary>
        /// Cross-fades the hero picture, animates the caption and dots, and sets the next
        /// auto-advance time. ApplyContent, the buttons, the keyboard and the timer all call it.
        /// </summary>
        private void ShowSlide(int index, bool manual)
        {
            // Buttons and keys may pass -1 or slides.Length; CarouselContent.Wrap maps the index
            // into range before it is used.
            slideIndex = CarouselContent.Wrap(index, slides.Length);
            LauncherSlide s = slides[slideIndex];
            // Only the first line of a multi-line title is shown on the banner. Tooltips and
            // overlays use the full title with line breaks replaced by spaces.
            Part<SmoothText>("SlideTitle").Text = s.Title.Split('\n')[0];
            Part<Button>("SlideDetailsButton").Content = s.ActionLabel;
            // Two-digit counter, for example index 2 of 5 slides shows "03 / 05".
            Part<SmoothText>("SlideCounter").Text = (slideIndex + 1).ToString("00") + " / " + slides.Length.ToString("00");
            var hero = Part<Image>("HeroImage");
            var back = Part<Image>("HeroImageBack");
            // The back image takes over the previous picture and its transform, so the old picture
            // stays visible while the new one fades in on top.
            back.Source = hero.Source;
            back.RenderTransform = hero.RenderTransform; back.Opacity = 1;
            // Slide images come from the remote content directory when one is set. A load failure
            // is logged, and the bundled hero.png is shown instead.
            try { hero.Source = AssetSource(s.Image, false, contentImageDirectory); }
            catch (Exception ex) { Log("slide-image", ex); hero.Source = AssetSource("hero.png", false); }
            // MirrorImage flips the picture with a negative X scale. Both axes then ease from 1.06
            // to 1 over 1.4 seconds, with X keeping its sign.
            double direction = s.MirrorImage ? -1 : 1;
            var zoom = new ScaleTransform(direction * 1.06, 1.06);
            hero.RenderTransform = zoom;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var time = TimeSpan.FromMilliseconds(1400);
            zoom.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(direction, time) { EasingFunction = ease });
            zoom.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, time) { EasingFunction = ease });
            var photoFade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(650)) { EasingFunction = ease };
            // After the 650 ms fade, the back image drops its source unless it is the same picture
            // as the front.
            photoFade.Completed += delegate { if (!ReferenceEquals(back.Source, hero.Source)) back.Source = null; };
            hero.BeginAnimation(UIElement.OpacityProperty, photoFade);
            var caption = Part<Border>("SlideCaption");
            var move = new TranslateTransform(-24, 0);
            caption.RenderTransform = move;
            move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(520)) { EasingFunction = ease });
            caption.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(520)) { EasingFunction = ease });
            var dots = Part<StackPanel>("SlideDots");
            for (int i = 0; i < dots.Children.Count; i++)
            {
                var dot = (Button)dots.Children[i]; var line = (Border)dot.Content;
                // The current slide's dot widens to 16 pixels and turns pink; the others stay 6
                // pixels wide and grey.
                line.Width = i == slideIndex ? 16 : 6;
                line.Background = new SolidColorBrush(i == slideIndex ? Color.FromRgb(255, 148, 168) : Color.FromRgb(153, 150, 163));
                AutomationProperties.SetHelpText(dot, i == slideIndex ? "สไลด์ปัจจุบัน" : "เลือกสไลด์นี้");
            }
            // A manual change holds the slide for 12 seconds, an automatic one for 7.
            nextAutoSlide = DateTime.UtcNow.AddSeconds(manual ? 12 : 7);
            // The tab highlight follows the slide only while the overlay is hidden, so an open
            // panel keeps its own tab.
            if (Part<Border>("ContentOverlay").Visibility != Visibility.Visible) SetActiveTab(s.Id == "events" ? "EventsTab" : "HomeTab");
            QueueCapture();
        }
        private void SetActiveTab(string id)
        {
            string[] tabs = new string[] { "HomeTab", "EventsTab" };
            foreach (string tab in tabs)
            {
                var button = Part<Button>(tab);
                bool active = id == tab;
                button.Background = Brushes.Transparent;
                button.BorderBrush = active ? new SolidColorBrush(Color.FromRgb(255, 23, 67)) : Brushes.Transparent;
                button.Foreground = active ? Brushes.White : new SolidColorBrush(Color.FromRgb(196, 203, 213));
            }
        }
        /// <summary>
        /// Every overlay opener goes through here. It hides the save button, detaches its handler,
        /// clears the body and shows a single text block, which callers may then replace or extend.
        /// </summary>
        private void ShowInfo(string title, string body, string tab)
        {
            var save = Part<Button>("GameSettingsSaveButton"); save.Visibility = Visibility.Collapsed;
            if (gameSettingsSaveHandler != null) { save.Click -= gameSettingsSaveHandler; gameSettingsSaveHandler = null; }
            gameSettingsSave = null;
            SetActiveTab(tab);
            Part<SmoothText>("OverlayTitle").Text = title;
            var panel = Part<StackPanel>("OverlayBody");
            panel.Children.Clear();
            panel.Children.Add(new SmoothText { Text = body, FontSize = 15, TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(225,219,221))});
            Part<Border>("ContentOverlay").Visibility = Visibility.Visible;
            QueueCapture();
        }
        /// <summary>
        /// Adds one button per slide under the intro text, and each button opens that slide's
        /// detail.
        /// </summary>
        private void ShowNews()
        {
            ShowInfo("ข่าวสารและโปรโมชั่น", "เลือกประกาศที่ต้องการอ่าน", "NewsTab");
            foreach (LauncherSlide s in slides)
            {
                LauncherSlide item = s;
                var button = new SmoothButton { Content = s.Title.Replace('\n', ' '), HorizontalContentAlignment = HorizontalAlignment.Left,
                    FontSize = 14, Margin = new Thickness(0,10,0,0), MinHeight = 42 };
                button.Click += delegate { ShowInfo(item.Title.Replace('\n', ' '), item.Detail, "NewsTab"); };
                Part<StackPanel>("OverlayBody").Children.Add(button);
            }
        }
        /// <summary>
        /// A failure is a not-ready result that is not waiting for the game or the update lock. A
        /// clean state with a ready check resets errorNotice. Otherwise the notice is shown and
        /// reported only when ErrorNotice.ShouldShow accepts this version, error type and
        /// diagnostics.
        /// </summary>
        private void ShowUpdateFailure()
        {
            bool failed = updateResult != null && !updateResult.Ready && !updateResult.WaitingForGame && !updateResult.WaitingForUpdateLock;
            if (!failed) { if (lastCheck != null && lastCheck.Ready) errorNotice.Reset(); return; }
            string version = updateResult.GameVersion ?? (installedUpdate == null ? null : installedUpdate.GameVersion);
            string diagnostics = LauncherLog.FailureDetails(LauncherChecks.ClientRoot);
            string type = lastUpdateError == null ? "ReadinessError" : lastUpdateError.GetType().FullName;
            string report = ErrorNotice.Report(DateTimeOffset.Now, version, type, diagnostics);
            if (!errorNotice.ShouldShow(version, type, diagnostics)) return;
            // The report is sent only for notices that pass ShouldShow. It combines the status
            // text, the exception type chain and the log diagnostics.
            ClientReport.Send(version, "update-failed " + type,
                statusDetails + "\n" + LauncherLog.Types(lastUpdateError).Trim() + "\n" + diagnostics, false);
            // ShowInfo gets an empty body and is used only for the title and tab. The body is then
            // replaced by a read-only report box and a copy button.
            ShowInfo("อัปเดตไม่สำเร็จ · Launcher จะลองใหม่อัตโนมัติ", "", "HomeTab");
            var body = Part<StackPanel>("OverlayBody");
            body.Children.Clear();
            body.Children.Add(new TextBox { Text = report, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontSize = 14, MinHeight = 200, Background = new SolidColorBrush(Color.FromRgb(20, 16, 20)), Foreground = new SolidColorBrush(Color.FromRgb(225, 219, 221)), BorderThickness = new Thickness(0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            var copy = new SmoothButton { Content = "คัดลอก", Height = 38, Margin = new Thickness(0, 12, 0, 0) };
            // TryCopy receives Clipboard.SetText, and the button text shows whether the copy
            // succeeded.
            copy.Click += delegate { copy.Content = ErrorNotice.TryCopy(report, Clipboard.SetText) ? "คัดลอกแล้ว" : "คัดลอกไม่สำเร็จ · ลองอีกครั้ง"; };
            body.Children.Add(copy);
        }
        private void ShowHelp()
        {
            string body = "Launcher ตรวจและอัปเดตเกมให้อัตโนมัติ\nถ้ากำลังเล่นอยู่ จะดาวน์โหลดเก็บไว้ แล้วติดตั้งเมื่อปิดเกม\n\nถ้าดาวน์โหลดขัดข้องหรือไฟล์เสีย กด ตรวจและซ่อมไฟล์\nเมื่ออัปเดตครบและเซิร์ฟเวอร์เปิดอยู่ ปุ่มเริ่มเกมจะกดได้";
            // The help text ends with the same diagnostic report that ShowUpdateFailure builds,
            // using the current version and error.
            body += "\n\n" + ErrorNotice.Report(DateTimeOffset.Now, updateResult == null ? null : updateResult.GameVersion,
                lastUpdateError == null ? "ReadinessError" : lastUpdateError.GetType().FullName, LauncherLog.FailureDetails(LauncherChecks.ClientRoot));
            ShowInfo("อัปเดตและเข้าเกม", body, "HomeTab");
            var copy = new SmoothButton { Content = "คัดลอกรายงาน", Height = 38, Margin = new Thickness(0, 14, 0, 0) };
            copy.Click += delegate
            {
                // The report is rebuilt at click time, so the copied text matches the state when
                // Copy is pressed, not when the panel opened.
                string report = ErrorNotice.Report(DateTimeOffset.Now, updateResult == null ? null : updateResult.GameVersion,
                    lastUpdateError == null ? "ReadinessError" : lastUpdateError.GetType().FullName, LauncherLog.FailureDetails(LauncherChecks.ClientRoot));
                copy.Content = ErrorNotice.TryCopy(report, Clipboard.SetText) ? "คัดลอกแล้ว" : "คัดลอกไม่สำเร็จ · ลองอีกครั้ง";
            };
            Part<StackPanel>("OverlayBody").Children.Add(copy);
        }
        /// <summary>
        /// Clears gameSettingsSave so UpdateGameSettingsSave stops touching the hidden button,
        /// restores the slide's tab, and holds auto-advance for 12 seconds.
        /// </summary>
        private void CloseOverlay()
        {
            gameSettingsSave = null;
            Part<Border>("ContentOverlay").Visibility = Visibility.Collapsed;
            SetActiveTab(slides[slideIndex].Id == "events" ? "EventsTab" : "HomeTab");
            nextAutoSlide = DateTime.UtcNow.AddSeconds(12);
            QueueCapture();
        }
        /// <summary>
        /// Restarting the 700 ms timer on every call turns a burst of UI changes into a single
        /// capture after the last one. It does nothing outside smoke-test mode.
        /// </summary>
        private void QueueCapture()
        {
            if (smokePath != null && captureTimer != null) {
                captureTimer.Stop();
                captureTimer.Start();
            }
        }
        /// <summary>
        /// statusDetails keeps the full title and detail text for the status click overlay and for
        /// the update failure report.
        /// </summary>
        private void Status(string title, string detail, string color)
        {
            statusDetails = title + "\n" + detail;
            Part<SmoothText>("StatusText").Text = title;
            Part<SmoothText>("StatusText").ToolTip = title + "\n" + detail;
            Part<SmoothText>("StatusDetail").Text = detail;
            Part<SmoothText>("StatusDetail").ToolTip = statusDetails + "\nคลิกเพื่ออ่านรายละเอียดทั้งหมด";
            // The colour string is parsed at runtime, for example "#19D47B".
            Part<Border>("StatusDot").Background = (Brush)new BrushConverter().ConvertFromString(color);
        }
        private void RenderServerState()
        {
            string state = LauncherChecks.ServerState(lastCheck);
            // Only "online" and "closed" get their own colour and text; any other state shows the
            // grey "cannot check" look.
            var color = (Brush)new BrushConverter().ConvertFromString(state == "online" ? "#19D47B" : state == "closed" ? "#FF465A" : "#9C9195");
            Part<Border>("ServerStatusDot").Background = color;
            Part<SmoothText>("ServerStatusText").Foreground = color;
            Part<SmoothText>("ServerStatusText").Text = state == "online" ? "เซิร์ฟเวอร์เปิดให้บริการ" : state == "closed" ? "เซิร์ฟเวอร์ปิดปรับปรุง" : "ตรวจสถานะเซิร์ฟเวอร์ไม่ได้";
        }
        /// <summary>
        /// Setting busy disables the Vulkan toggle right away, and only RefreshVulkanToggle enables
        /// it again. Clearing busy leaves it to the next UpdatePlayState.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            // Keep the Vulkan toggle disabled while busy; RefreshVulkanToggle
            // enables it again.
            if (value) Part<CheckBox>("VulkanToggle").IsEnabled = false;
            RenderDownload();
            UpdateGameSettingsSave();
            Part<Button>("RecheckButton").IsEnabled = !value;
            // Play is enabled only outside preview, when not busy, and when both the readiness
            // check and the update result say ready.
            Part<Button>("PlayButton").IsEnabled = !launchPaused && !value && lastCheck != null && lastCheck.Ready && updateResult != null && updateResult.Ready;
        }
        private static bool GameIsRunning()
        {
            return GameIsRunning(0);
        }
        /// <summary>
        /// Counts game processes other than exceptPid and disposes every Process found. The
        /// parameterless overload passes 0.
        /// </summary>
        private static bool GameIsRunning(int exceptPid)
        {
            Process[] found = LauncherChecks.FindGames();
            try { return found.Any(delegate(Process game) { return game.Id != exceptPid; }); }
            finally { foreach (Process game in found) game.Dispose(); }
        }
        /// <summary>
        /// Clears the installed-patch and identity lines and sets the title line to the given
        /// version.
        /// </summary>
        private void PatchInformation(string title, string version, string[] ids, string release, bool incoming)
        {
            Part<SmoothText>("InstalledPatchText").Text = "";
            Part<SmoothText>("PatchTitleText").Text = "เวอร์ชัน " + version;
            Part<SmoothText>("PatchTitleText").ToolTip = null;
            Part<SmoothText>("PatchIdentityText").Text = "";
        }
        /// <summary>
        /// Called from the 250 ms timer, progress reports, SetBusy and RefreshAsync. The card state
        /// is picked in this order: busy phase, update lock, waiting for the game, ready, failed,
        /// idle. Nothing is drawn during a quiet check.
        /// </summary>
        private void RenderDownload()
        {
            if (quietCheck) return;
            UpdateProgress progress = downloadProgress;
            // The phase is null when not busy or when no report has arrived yet. A report without
            // a Phase counts as "download" if it says Downloading, else as "check".
            string phase = !busy || progress == null ? null : progress.Phase ?? (progress.Downloading ? "download" : "check");
            bool downloading = phase == "download";
            bool ready = !busy && lastCheck != null && lastCheck.Ready && updateResult != null && updateResult.Ready;
            bool waitingForGame = !busy && updateResult != null && updateResult.WaitingForGame;
            bool locked = !busy && updateResult != null && updateResult.WaitingForUpdateLock;
            bool failed = !busy && updateResult != null && !updateResult.Ready && !waitingForGame && !locked;
            bool paused = downloading && updater.Downloads.Paused;
            Part<Border>("DownloadPanel").Visibility = Visibility.Visible;
            Part<Grid>("LaunchStatusPanel").Visibility = Visibility.Visible;
            Part<Grid>("NewsPanel").Visibility = Visibility.Collapsed;
            string heading, bytes;
            string speed = "", eta = "", fileName = "", percentText = "", headingColor = "#F2F5F8";
            double percent = -1;
            bool indeterminate = false;
            if (busy)
            {
                string version = progress != null && !string.IsNullOrEmpty(progress.GameVersion) ? progress.GameVersion : null;
                if (phase == "download")
                {
                    // Speed counts as 0 when the last report is more than 2 seconds old. The next
                    // line then leaves the time estimate empty.
                    double rate = (DateTime.UtcNow - lastDownloadProgress).TotalSeconds <= 2 ? progress.BytesPerSecond : 0;
                    heading = paused ? "พักการดาวน์โหลด" : version != null ? "กำลังอัปเดตเป็นเวอร์ชัน " + version : "กำลังดาวน์โหลดอัปเดต";
                    bytes = DownloadMeter.Size(progress.DownloadedBytes) + " จาก " + DownloadMeter.Size(progress.TotalBytes);
                    speed = paused ? "หยุดชั่วคราว · กดทำต่อเมื่อพร้อม" : DownloadMeter.Speed(rate);
                    // The time estimate uses bytes left divided by the current rate; it stays
                    // empty while paused or when the rate is 0.
                    eta = paused || rate <= 0 ? "" : "เหลือประมาณ " + DownloadMeter.Remaining(progress.TotalBytes - progress.DownloadedBytes, rate);
                    fileName = progress.FileName ?? "";
                    percent = progress.Percent;
                    percentText = progress.Percent.ToString("0") + "%";
                }
                else if (phase == "install")
                {
                    heading = "กำลังติดตั้งอัปเดต";
                    bytes = progress.Total > 0 ? "ติดตั้งแล้ว " + progress.Done.ToString("N0") + " จาก " + progress.Total.ToString("N0") + " ไฟล์" : "กำลังติดตั้งไฟล์";
                    speed = "อย่าปิด Launcher จนกว่าจะเสร็จ";
                    percent = progress.Percent;
                    percentText = progress.Percent.ToString("0") + "%";
                }
                else if (phase == "check" || phase == "verify")
                {
                    heading = phase == "verify" ? "กำลังตรวจไฟล์หลังติดตั้ง" : "กำลังตรวจไฟล์เกม";
                    bytes = progress.Total > 0 ? "ตรวจแล้ว " + progress.Done.ToString("N0") + " จาก " + progress.Total.ToString("N0") + " ไฟล์" : "กำลังตรวจไฟล์";
                    speed = "ตรวจว่าไฟล์ในเครื่องครบและถูกต้อง";
                    // Check and verify phases show a percentage only when a total is known and the
                    // report is not marked indeterminate; otherwise the bar animates without a
                    // value.
                    if (progress.Total > 0 && !progress.Indeterminate)
                    {
                        percent = progress.Percent;
                        percentText = progress.Percent.ToString("0") + "%";
                    }
                    else indeterminate = true;
                }
                else if (phase == "recover")
                {
                    heading = "กำลังกู้คืนการอัปเดตครั้งก่อน";
                    bytes = "รอสักครู่";
                    speed = "อัปเดตรอบก่อนค้างไว้ Launcher กำลังทำต่อให้";
                    indeterminate = true;
                }
                else if (progress != null)
                {
                    heading = "กำลังเชื่อมต่อเซิร์ฟเวอร์อัปเดต";
                    bytes = "รอสักครู่";
                    speed = "ตรวจว่ามีเวอร์ชันใหม่หรือไม่";
                    indeterminate = true;
                }
                else
                {
                    heading = "กำลังตรวจความพร้อม";
                    bytes = "รอสักครู่";
                    speed = "ตรวจเซิร์ฟเวอร์เกม";
                    indeterminate = true;
                }
            }
            else if (locked)
            {
                heading = "รอระบบแพตช์";
                headingColor = "#E8B86A";
                bytes = "กำลังตรวจหรือติดตั้งจากอีกงาน";
                speed = "Launcher จะตรวจอีกครั้งเมื่อพร้อม";
            }
            else if (waitingForGame)
            {
                heading = "รอปิดเกมเพื่อติดตั้ง";
                headingColor = "#E8B86A";
                bytes = string.IsNullOrEmpty(updateResult.GameVersion) ? "มีอัปเดตใหม่" : "เวอร์ชัน " + updateResult.GameVersion + " พร้อมติดตั้ง";
                speed = "ปิดเกมทุกจอ แล้ว Launcher จะติดตั้งให้เอง";
            }
            else if (ready)
            {
                heading = updateResult.UsingInstalledRelease ? "เกมพร้อมเล่นบน Local" : updateResult.UpdatedFiles > 0 ? "อัปเดตเรียบร้อย" : "เกมเป็นเวอร์ชันล่าสุด";
                headingColor = "#3DDC84";
                bytes = string.IsNullOrEmpty(updateResult.GameVersion) ? "พร้อมเล่น" : "เวอร์ชัน " + updateResult.GameVersion;
                speed = string.IsNullOrEmpty(updateResult.PatchTitle) ? "" : "มีอะไรใหม่: " + updateResult.PatchTitle;
                fileName = updateResult.UpdatedFiles > 0
                    ? "ดาวน์โหลดแล้ว " + updateResult.UpdatedFiles.ToString("N0") + " ไฟล์ (" + DownloadMeter.Size(updateResult.UpdatedBytes) + ")" +
                      (string.IsNullOrEmpty(updateResult.PreviousGameVersion) ? "" : " · จากเวอร์ชัน " + updateResult.PreviousGameVersion)
                    : updateResult.UsingInstalledRelease ? "ตรวจความพร้อมชุดที่ติดตั้งแล้ว" : "ไม่มีไฟล์ใหม่ต้องดาวน์โหลด";
            }
            else if (failed)
            {
                string title, action;
                PlayerProblem(out title, out action);
                heading = title;
                headingColor = "#FF7A85";
                bytes = action;
                speed = "Launcher จะลองใหม่ให้อัตโนมัติ";
            }
            else
            {
                heading = "กำลังเตรียมเกม";
                bytes = "รอสักครู่";
                indeterminate = true;
            }
            // Keys like "busy:download", "ready" or "error" name the card state. The content fades
            // in from 0.25 opacity only when the key differs from the last one drawn.
            string cardKey = busy ? "busy:" + phase : ready ? "ready" : locked ? "locked" : waitingForGame ? "waiting" : failed ? "error" : "idle";
            if (cardKey != lastCardKey)
            {
                lastCardKey = cardKey;
                var fade = new DoubleAnimation(0.25, 1, TimeSpan.FromMilliseconds(260));
                Part<Grid>("UpdateContent").BeginAnimation(UIElement.OpacityProperty, fade);
            }
            var headingText = Part<SmoothText>("DownloadHeading");
            headingText.Text = heading;
            headingText.Foreground = (Brush)new BrushConverter().ConvertFromString(headingColor);
            Part<SmoothText>("DownloadPercent").Text = percentText;
            Part<SmoothText>("DownloadBytes").Text = bytes;
            Part<SmoothText>("DownloadSpeed").Text = speed;
            Part<SmoothText>("DownloadSpeed").ToolTip = speed.Length > 40 ? speed : null;
            Part<SmoothText>("DownloadEta").Text = eta;
            Part<SmoothText>("DownloadFile").Text = fileName;
            Part<SmoothText>("DownloadFile").ToolTip = null;
            var pause = Part<Button>("DownloadPauseButton");
            pause.Content = paused ? "ทำต่อ" : "พักโหลด";
            pause.IsEnabled = downloading;
            Part<Grid>("DownloadControls").Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
            var bar = Part<ProgressBar>("DownloadProgressBar");
            // The bar is Hidden rather than Collapsed when there is nothing to show, so the card
            // layout does not jump.
            bar.Visibility = percent >= 0 || indeterminate ? Visibility.Visible : Visibility.Hidden;
            bar.IsIndeterminate = indeterminate;
            if (percent >= 0)
            {
                // Percent is clamped to 0–100, so a stray 104 from a report shows as 100.
                double target = Math.Max(0, Math.Min(100, percent));
                // When the target is lower than the current value, for example a new phase
                // starting after one reached 100, the running animation is removed first. The bar
                // then does not slide backwards from the old value.
                if (target < bar.Value) bar.BeginAnimation(RangeBase.ValueProperty, null);
                bar.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation(target, TimeSpan.FromMilliseconds(220)));
            }
            // The status line is written here only while busy; idle states get their status from
            // RefreshAsync and UpdatePlayState.
            if (busy)
                Status(downloading ? "กำลังอัปเดต…" : "กำลังเตรียมเกม…", downloading ? "อย่าปิด Launcher จนกว่าจะเสร็จ" : "รอสักครู่ ไม่ต้องกดอะไร", "#CF9A4B");
        }
        /// <summary>
        /// The first match wins, so order matters: network errors, then bad files, access denied,
        /// locked files, closed services, a readiness error text, and finally a generic retry
        /// message.
        /// </summary>
        private void PlayerProblem(out string title, out string action)
        {
            Exception error = lastUpdateError;
            if (error is WebException || error != null && error.InnerException is WebException)
            {
                title = "เชื่อมต่อเซิร์ฟเวอร์อัปเดตไม่ได้";
                action = "รอเชื่อมต่อ แล้ว Launcher จะทำต่อให้";
                return;
            }
            // Bad files count whether the engine threw UnknownGameFileException or the last check
            // listed any file as not ready.
            if (error is UnknownGameFileException || lastCheck != null && lastCheck.Files.Any(delegate(FileCheck f) { return !f.Ready; }))
            {
                title = "ไฟล์เกมบางส่วนไม่ถูกต้อง";
                action = "Launcher กำลังซ่อมให้อัตโนมัติ";
                return;
            }
            if (error is UnauthorizedAccessException)
            {
                title = "ไม่มีสิทธิ์เขียนไฟล์เกม";
                action = "เปิด Launcher ด้วยสิทธิ์ผู้ดูแลเครื่อง";
                return;
            }
            var io = error as IOException;
            // The low 16 bits of HResult are the Win32 error code; 32 and 33 are the sharing and
            // lock violation codes that show a file is in use.
            if (io != null && ((io.HResult & 0xFFFF) == 32 || (io.HResult & 0xFFFF) == 33))
            {
                title = "ไฟล์เกมถูกใช้งานอยู่";
                action = "Launcher จะลองใหม่เมื่อไฟล์พร้อมใช้งาน";
                return;
            }
            if (lastCheck != null && lastCheck.Services.Any(delegate(PortCheck p) { return !p.Ready; }))
            {
                title = "เซิร์ฟเวอร์เกมยังไม่เปิด";
                action = "อาจปิดปรับปรุงอยู่ ดูประกาศจากทีมงาน";
                return;
            }
            if (lastCheck != null && !string.IsNullOrEmpty(lastCheck.Error))
            {
                title = "ยังเข้าเกมไม่ได้";
                action = lastCheck.Error;
                return;
            }
            title = "อัปเดตไม่สำเร็จ";
            action = "Launcher จะลองใหม่ให้อัตโนมัติ";
        }
        /// <summary>
        /// Runs the update engine, then the readiness checks, then sets updateResult, lastCheck and
        /// the status line. While busy it returns at once. When it starts an automatic repair, it
        /// runs itself again once this pass has finished.
        /// </summary>
        private async Task RefreshAsync(bool full = false, bool forPlay = false, bool timerCheck = false, bool startupCheck = false)
        {
            if (busy) return;
            string root = LauncherChecks.ClientRoot;
            // The first non-full refresh, outside preview and with no game running, sends the HUD
            // reports and asks whether an automatic full verify is needed. That decision is made
            // once per run.
            if (!full && !autoVerifyDecided && !launchPaused && !GameIsRunning())
            {
                autoVerifyDecided = true;
                ClientReport.SendHudReports(root);
                autoVerifyReason = ClientReport.AutoFullVerifyReason(root);
                if (autoVerifyReason != null)
                {
                    full = true;
                    LauncherLog.Event(root, "auto-full-verify " + autoVerifyReason);
                }
            }
            updater.FullVerify = full;
            bool repairing = false;
            bool selfUpdateStarted = false;
            // A non-full refresh of an already ready game runs quietly, and the download card is
            // not redrawn unless real work begins.
            quietCheck = !full && updateResult != null && updateResult.Ready;
            SetBusy(true);
            if (!quietCheck) Status("กำลังเตรียมเกม…", "รอสักครู่ ไม่ต้องกดอะไร", "#CF9A4B");
            try
            {
                try
                {
                    // The installed version is read and shown before any network work, so the
                    // title is filled even if the update then fails.
                    installedUpdate = updater.InstalledInformation();
                    LauncherLog.Check(root, installedUpdate == null ? null : installedUpdate.GameVersion, 0, 0);
                    if (installedUpdate != null)
                        PatchInformation(installedUpdate.PatchTitle, installedUpdate.GameVersion, installedUpdate.PatchIds, installedUpdate.ReleaseId, false);
                    // Preview mode never calls the engine and treats the update step as ready.
                    if (launchPaused)
                    {
                        updateResult = new UpdateResult { Ready = true };
                    }
                    else
                    {
                        IProgress<UpdateProgress> progress = new Progress<UpdateProgress>(OnUpdateProgress);
                        // The engine calls this when it finds a newer launcher. Staging runs on
                        // the thread pool. The helper is started only if the game has not started
                        // in the meantime, and a started helper makes the launcher close after
                        // this refresh.
                        Func<byte[], byte[], Task> stageSelfUpdate = async delegate(byte[] manifest, byte[] pointer)
                        {
                            UpdateTrust identity = LauncherChecks.EmbeddedTrust();
                            var self = new LauncherSelfUpdate(Assembly.GetExecutingAssembly().Location, identity);
                            bool staged = await Task.Run(() => self.Stage(manifest, pointer, new HttpUpdateTransport(identity), updateCancellation.Token));
                            if (!staged) return;
                            if (GameIsRunning())
                            {
                                LauncherSelfUpdate.Report(root, "skip", "game-started-after-stage", null, false);
                                return;
                            }
                            if (self.StartHelper())
                            {
                                selfUpdateStarted = true;
                                closeAfterUpdate = true;
                            }
                        };
                        // Progress flows through a Progress object made on the UI thread, so
                        // OnUpdateProgress runs on the dispatcher. The forPlay argument is passed
                        // on only when the previous result was ready or there was none yet.
                        updateResult = await updater.RunAsync(progress.Report, updateCancellation.Token, stageSelfUpdate, Log,
                            forPlay && (updateResult == null || updateResult.Ready), false, timerCheck, startupCheck);
                        // Returning here still runs finally, which closes the window because
                        // closeAfterUpdate is set.
                        if (selfUpdateStarted) return;
                        // While another task holds the update lock, readiness checks are skipped;
                        // gameTimer retries every 2 seconds.
                        if (updateResult.WaitingForUpdateLock) { lastUpdateError = null; return; }
                        if (!string.IsNullOrEmpty(updateResult.GameVersion))
                        {
                            if (updateResult.Ready) installedUpdate = updateResult;
                            PatchInformation(updateResult.PatchTitle, updateResult.GameVersion, updateResult.PatchIds, updateResult.ReleaseId, updateResult.WaitingForGame);
                            if (updateResult.WaitingForGame) Part<SmoothText>("PatchTitleText").Text = "เวอร์ชัน " + updateResult.GameVersion;
                        }
                        Part<SmoothText>("GameVersionText").Text = string.IsNullOrEmpty(updateResult.GameVersion) ? "เตรียมพร้อมเข้าสู่เกม" : "เวอร์ชันเกม " + updateResult.GameVersion;
                    }
                    // A play refresh whose engine run reused a ready result skips the readiness
                    // check and keeps the previous lastCheck.
                    if (!forPlay || !updater.LastRunReusedReady)
                        lastCheck = await LauncherChecks.CheckAsync();
                    // A repair starts for the paths that failed the check. While it is pending,
                    // bad files do not set the "files invalid" error below, and the method reruns
                    // itself at the end.
                    repairing = !launchPaused && updater.BeginAutomaticRepair(
                        lastCheck.Files.Where(delegate(FileCheck f) { return !f.Ready; }).Select(delegate(FileCheck f) { return f.Path; }));
                    LauncherLog.Check(root, updateResult.GameVersion, lastCheck.Files.Length, lastCheck.Files.Length);
                    int filesReady = lastCheck.Files.Count(delegate(FileCheck f) { return f.Ready; });
                    int servicesReady = lastCheck.Services.Count(delegate(PortCheck p) { return p.Ready; });
                    Part<SmoothText>("FilesText").Text = "ไฟล์เกม  " + filesReady + "/" + lastCheck.Files.Length;
                    Part<SmoothText>("ServicesText").Text = "เซิร์ฟเวอร์  " + servicesReady + "/" + lastCheck.Services.Length;
                    // The readiness percentage counts files and services together. With 5 of 6
                    // files and 2 of 2 services ready it gives 100 × 7 / 8 = 87.5, which is shown
                    // as 88%.
                    double readiness = 100.0 * (filesReady + servicesReady) / (lastCheck.Files.Length + lastCheck.Services.Length);
                    Part<ProgressBar>("ReadinessBar").Value = readiness;
                    Part<SmoothText>("ReadinessPercent").Text = Math.Round(readiness) + "%";
                    Part<SmoothText>("FilesText").ToolTip = string.Join("\n", lastCheck.Files.Select(delegate(FileCheck f) { return (f.Ready ? "ผ่าน  " : "ตรวจสอบ  ") + f.Path; }));
                    Part<SmoothText>("ServicesText").ToolTip = string.Join("\n", lastCheck.Services.Select(delegate(PortCheck p) { return p.Name + " : " + (p.Ready ? "พร้อม" : "ยังไม่พร้อม"); }));
                    // Status priority: files waiting for the game to close, then a check error,
                    // then bad files, then closed services, then ready. The first three also mark
                    // updateResult not ready.
                    if (lastCheck.Files.Any(delegate(FileCheck f) { return f.WaitingForGame; }))
                    {
                        updateResult.Ready = false;
                        updateResult.WaitingForGame = true;
                    }
                    else if (!string.IsNullOrEmpty(lastCheck.Error))
                    {
                        updateResult.Ready = false;
                        updateResult.Error = lastCheck.Error;
                        Status("ยังเข้าเกมไม่ได้", lastCheck.Error, "#FF465A");
                    }
                    else if (!repairing && lastCheck.Files.Any(delegate(FileCheck f) { return !f.Ready; }))
                    {
                        FileCheck bad = lastCheck.Files.First(delegate(FileCheck f) { return !f.Ready; });
                        updateResult.Ready = false;
                        updateResult.Error = bad.Path + " · " + bad.Error + "\nรอให้ไฟล์ตรงกับ release หรือแพตช์ทดสอบ · ตรวจและซ่อมไฟล์เพื่อดูวิธีแก้";
                        Status("ไฟล์เกมบางส่วนไม่ถูกต้อง", "Launcher จะตรวจความพร้อมให้อัตโนมัติ", "#FF465A");
                    }
                    else if (lastCheck.Services.Any(delegate(PortCheck p) { return !p.Ready; }))
                        Status("เซิร์ฟเวอร์เกมยังไม่เปิด", "อาจปิดปรับปรุงอยู่ ดูประกาศจากทีมงาน", "#CF9A4B");
                    else
                        Status("พร้อมเล่น", updateResult != null && !string.IsNullOrEmpty(updateResult.GameVersion) ? "เวอร์ชันล่าสุด " + updateResult.GameVersion : "ตรวจไฟล์เกมเรียบร้อย", "#19D47B");
                    // A pending install waiting for the game overrides whatever status the chain
                    // above wrote.
                    if (updateResult != null && updateResult.WaitingForGame)
                        Status("รอปิดเกมเพื่อติดตั้ง", "ปิดเกมทุกจอ แล้ว Launcher จะติดตั้งให้เอง", "#CF9A4B");
                    // A finished automatic full verify is reported once, and only after a ready
                    // result with no repair pending.
                    if (autoVerifyReason != null && updateResult != null && updateResult.Ready && !repairing)
                    {
                        ClientReport.AutoFullVerifyDone(root, updateResult.GameVersion, autoVerifyReason, lastCheck.Files.Length);
                        autoVerifyReason = null;
                    }
                    // Success clears the error, resets the backoff and puts the update poll back
                    // to 60 seconds.
                    lastUpdateError = null;
                    updateErrors.Reset();
                    updateTimer.Interval = TimeSpan.FromSeconds(60);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation comes from a close requested during the update. The paused
                    // status is skipped when a self-update helper already took over.
                    if (!selfUpdateStarted) Status("พักการอัปเดตแล้ว", "เปิดลันเชอร์อีกครั้งเพื่อดำเนินการต่อ", "#CF9A4B");
                }
                catch (Exception ex)
                {
                    // After the helper has started, the error is not recorded; finally still
                    // closes the window.
                    if (selfUpdateStarted) return;
                    lastUpdateError = ex;
                    updateErrors.Record(ex, DateTime.UtcNow);
                    Log("automatic-retry", ex);
                    // The update poll waits for the backoff delay, which also feeds the minutes
                    // shown in the message below.
                    updateTimer.Interval = updateErrors.Delay;
                    if (autoVerifyReason != null)
                    {
                        ClientReport.Send(installedUpdate == null ? null : installedUpdate.GameVersion, "auto_full_verify_failed",
                            "reason=" + autoVerifyReason + LauncherLog.Types(ex) + "\n" + LauncherLog.FailureDetails(root), false);
                        autoVerifyReason = null;
                    }
                    string wait = ex is UnknownGameFileException ? "รอให้ไฟล์ตรงกับแพตช์ที่รู้จัก" : ex is WebException ? "รอให้เชื่อมต่อเซิร์ฟเวอร์อัปเดตได้" : "รอให้แก้สาเหตุที่ระบุในรายละเอียด";
                    // The message is the friendly error, then what the launcher is waiting for,
                    // then the retry time in minutes from the backoff delay.
                    string error = FriendlyError(ex) + "\n" + wait + " · ตรวจอัตโนมัติใน " + updateErrors.Delay.TotalMinutes + " นาที";
                    // Replacing updateResult and clearing lastCheck keeps Play disabled, and makes
                    // PlayerProblem judge by lastUpdateError alone.
                    updateResult = new UpdateResult { Error = error };
                    lastCheck = null;
                    string title, action;
                    PlayerProblem(out title, out action);
                    Status(title, action, "#FF465A");
                }
            }
            finally
            {
                // A ready result with no repair pending resets playRetryChecked, so the next
                // failed Play press starts again with a quick check.
                if (!repairing && updateResult != null && updateResult.Ready) playRetryChecked = false;
                Part<ProgressBar>("UpdateBar").Visibility = Visibility.Collapsed;
                quietCheck = false;
                downloadProgress = null;
                RenderServerState();
                // The failure notice is skipped once the helper has started, because the window is
                // about to close.
                if (!selfUpdateStarted) ShowUpdateFailure();
                // While a repair is pending, busy is cleared without SetBusy, so buttons are not
                // re-enabled in the moment before the follow-up refresh sets busy again. When a
                // close is pending, the else branch runs instead.
                if (repairing && !closeAfterUpdate) busy = false;
                else
                {
                    SetBusy(false);
                    RenderDownload();
                    UpdatePlayState();
                }
                // busy is already false here, so the Closing handler lets this close go ahead
                // instead of cancelling it again.
                if (closeAfterUpdate) window.Close();
            }
            // The follow-up pass for an automatic repair runs after finally has cleared busy;
            // without that, its own busy check would return at once.
            if (repairing && !closeAfterUpdate) await RefreshAsync();
        }
        /// <summary>
        /// Stores the latest engine report and redraws the card. Reports that arrive after the
        /// refresh has ended are ignored.
        /// </summary>
        private void OnUpdateProgress(UpdateProgress value)
        {
            if (!busy) return;
            // A quiet check ignores "check" and "connect" reports. Any other phase, such as
            // download or install, ends quiet mode so the card shows the work.
            if (quietCheck && (value.Phase == "check" || value.Phase == "connect")) return;
            quietCheck = false;
            downloadProgress = value;
            lastDownloadProgress = DateTime.UtcNow;
            RenderDownload();
            if (!string.IsNullOrEmpty(value.GameVersion))
                PatchInformation(value.PatchTitle, value.GameVersion, value.PatchIds, value.ReleaseId, true);
            Part<Button>("PlayButton").Content = "เริ่มเกม";
            Part<Button>("PlayButton").FontSize = 36;
            var bar = Part<ProgressBar>("UpdateBar");
            bar.Visibility = Visibility.Collapsed;
            bar.IsIndeterminate = false;
            // UpdateBar stays collapsed, but its value still follows the report's percent, clamped
            // to 0–100.
            bar.Value = Math.Max(0, Math.Min(100, value.Percent));
        }
        /// <summary>
        /// Turns known network, permission and locked-file errors into player-facing messages. An
        /// exception wrapping a WebException becomes its own message, " · ", then the inner
        /// exception's text.
        /// </summary>
        private static string FriendlyError(Exception ex)
        {
            var web = ex as WebException;
            if (web != null)
            {
                var response = web.Response as HttpWebResponse;
                if (response != null)
                    return "เซิร์ฟเวอร์อัปเดตตอบผิดพลาด (HTTP " + (int)response.StatusCode + ") · รอทีมงานตรวจเซิร์ฟเวอร์";
                if (web.Status == WebExceptionStatus.Timeout)
                    return "หมดเวลาติดต่อเซิร์ฟเวอร์อัปเดต · รอให้เครือข่ายหรือเซิร์ฟเวอร์พร้อม";
                if (web.Status == WebExceptionStatus.ConnectFailure || web.Status == WebExceptionStatus.NameResolutionFailure ||
                    web.Status == WebExceptionStatus.ReceiveFailure || web.Status == WebExceptionStatus.SendFailure ||
                    web.Status == WebExceptionStatus.ConnectionClosed)
                    return "ติดต่อเซิร์ฟเวอร์อัปเดตไม่ได้ · ตรวจอินเทอร์เน็ตและรอให้เชื่อมต่อได้";
            }
            if (ex is UnauthorizedAccessException)
                return "ไม่มีสิทธิ์อ่านหรือเขียนไฟล์เกม · รอให้แก้สิทธิ์โฟลเดอร์ · " + ex.Message;
            var io = ex as IOException;
            if (io != null && ((io.HResult & 0xFFFF) == 32 || (io.HResult & 0xFFFF) == 33))
                return "ไฟล์กำลังถูกใช้งาน · รอให้โปรแกรมปล่อยไฟล์ · " + ex.Message;
            if (ex.InnerException is WebException)
                return ex.Message + " · " + FriendlyError(ex.InnerException);
            return ex.Message;
        }
        /// <summary>
        /// The mode is changed with GameIsRunning as a callback. Any error is kept for the status
        /// line. The refresh afterwards redraws the toggle from the mode actually stored, which can
        /// flip the checkbox back after a failure.
        /// </summary>
        private void VulkanToggleChanged(object sender, RoutedEventArgs e)
        {
            if (refreshingVulkanToggle) return;
            var toggle = (CheckBox)sender;
            try
            {
                DxvkMode.SetEnabled(LauncherChecks.ClientRoot, toggle.IsChecked == true, GameIsRunning);
                vulkanToggleError = null;
            }
            catch (Exception ex)
            {
                vulkanToggleError = ex.Message;
                Log("vulkan-toggle", ex);
            }
            RefreshVulkanToggle();
        }
        /// <summary>
        /// Redraws the toggle and its status from the stored mode and the hardware probe. Until the
        /// probe finishes, the toggle shows a "checking graphics card" message, and one refresh is
        /// queued for when it completes.
        /// </summary>
        private void RefreshVulkanToggle()
        {
            var toggle = Part<CheckBox>("VulkanToggle");
            var status = Part<SmoothText>("VulkanStatusText");
            string mode = DxvkMode.Mode(LauncherChecks.ClientRoot);
            Task probe = DxvkMode.ProbeTask();
            string supportError;
            if (probe.IsCompleted) supportError = DxvkMode.SupportError();
            else
            {
                supportError = "กำลังตรวจการ์ดจอ";
                if (!vulkanProbeRefreshQueued)
                {
                    vulkanProbeRefreshQueued = true;
                    // The continuation runs off the UI thread, so the refresh is sent back through
                    // the dispatcher.
                    probe.ContinueWith(delegate(Task t) { return window.Dispatcher.BeginInvoke(new Action(RefreshVulkanToggle)); });
                }
            }
            bool on = mode == "on";
            refreshingVulkanToggle = true;
            // The guard flag keeps this programmatic change from reaching VulkanToggleChanged and
            // calling SetEnabled again.
            try { toggle.IsChecked = on; }
            finally { refreshingVulkanToggle = false; }
            toggle.ToolTip = on ? null : supportError;
            // An unsupported card still allows the toggle while the mode is on, so it can be
            // switched off. It is always disabled while busy, launching or while a game runs.
            toggle.IsEnabled = (supportError == null || on) && !busy && !launching && !GameIsRunning();
            status.ToolTip = vulkanToggleError;
            // Status priority: the last toggle error, then unsupported, then a previous failed
            // Vulkan run, then on, then off.
            if (vulkanToggleError != null)
            {
                status.Text = vulkanToggleError;
                status.Foreground = Brushes.Salmon;
                return;
            }
            if (supportError != null && !on)
            {
                status.Text = "เครื่องนี้ใช้ไม่ได้";
                status.Foreground = Brushes.LightSalmon;
                return;
            }
            if (mode == "failed")
            {
                status.Text = "ครั้งก่อนภาพไม่ขึ้น · กลับโหมดปกติแล้ว";
                status.Foreground = Brushes.Orange;
                return;
            }
            if (on)
            {
                status.Text = "เปิดอยู่";
                status.Foreground = Brushes.LightGreen;
                return;
            }
            status.Text = "ปิดอยู่ · โหมดปกติ";
            status.Foreground = Brushes.DarkGray;
        }
        /// <summary>
        /// Refreshes the save button and Vulkan toggle, then, when not busy, the Play label, the
        /// enabled state and the status from the game processes running now. gameTimer calls it
        /// every 2 seconds while nothing is pending.
        /// </summary>
        private void UpdatePlayState()
        {
            UpdateGameSettingsSave();
            RefreshVulkanToggle();
            if (busy) return;
            var play = Part<Button>("PlayButton");
            play.FontSize = 36;
            if (launchPaused)
            {
                play.FontSize = 23;
                play.Content = "พักการเปิดเกม";
                play.IsEnabled = false;
                Status("พรีวิว Launcher", "โหมดตรวจหน้าตา · ไม่เปิดเกมจากโหมดนี้", "#CF9A4B");
                return;
            }
            Process[] found = LauncherChecks.FindGames();
            try
            {
                bool ready = lastCheck != null && lastCheck.Ready && updateResult != null && updateResult.Ready;
                bool waitingForGame = updateResult != null && updateResult.WaitingForGame;
                bool locked = updateResult != null && updateResult.WaitingForUpdateLock;
                bool failed = updateResult != null && !updateResult.Ready && !waitingForGame && !locked;
                // The label is picked in this order: lock, waiting for install, failed, game open,
                // start. A ready state with one game open therefore shows the "open another
                // window" label.
                play.Content = locked ? "รอระบบแพตช์" : waitingForGame ? "รอติดตั้งแพตช์" : failed ? "กำลังเตรียมเกม" : found.Length > 0 ? "เปิดจอใหม่" : "เริ่มเกม";
                play.IsEnabled = ready;
                if (locked)
                {
                    play.FontSize = 23;
                    Status("รอระบบแพตช์", "Launcher จะลองอีกครั้งอัตโนมัติ", "#CF9A4B");
                }
                else if (waitingForGame)
                {
                    play.FontSize = 23;
                    Status("รอออกจากเกมเพื่อติดตั้ง", updateResult.Error, "#CF9A4B");
                }
                // The first found process id is stored for the smoke-test evidence. The status
                // changes back to ready only once, on the poll that first finds no game after one
                // was seen.
                if (found.Length > 0)
                {
                    hadGame = true;
                    gamePid = found[0].Id;
                    if (ready)
                        Status("เปิดเกมอยู่ " + found.Length + " จอ", updateResult.PendingMessage ?? "กดเปิดจอใหม่เพื่อเข้าเกมเพิ่มอีกจอ", "#65D4A0");
                }
                else
                {
                    gamePid = null;
                    if (hadGame)
                    {
                        hadGame = false;
                        if (ready)
                            Status("พร้อมเล่น", updateResult.PendingMessage ?? (string.IsNullOrEmpty(updateResult.GameVersion) ? "ตรวจไฟล์เกมเรียบร้อย" : "เวอร์ชันล่าสุด " + updateResult.GameVersion), "#65D4A0");
                    }
                }
            }
            finally { foreach (Process game in found) game.Dispose(); }
        }
        /// <summary>
        /// The callback runs before the process starts. GPU and Vulkan preparation happen only for
        /// the first game window; later windows just read the current mode.
        /// </summary>
        private async Task StartProtectedGameAsync(ProtectedPlayerLaunch launch)
        {
            string root = LauncherChecks.ClientRoot;
            bool first = false, vulkan = false;
            Process game = await launch.StartAsync(delegate
            {
                first = !GameIsRunning();
                if (first)
                {
                    GpuPreference.Apply(root, LauncherChecks.GamePath);
                    vulkan = DxvkMode.BeforeLaunch(root);
                }
                else vulkan = DxvkMode.Mode(root) == "on";
            });
            try
            {
                // The loop runs at most twice. A Vulkan start that never shows a picture is
                // replaced by a native start, and the second pass then exits because vulkan is
                // false.
                while (true)
                {
                    int pid = game.Id;
                    long started = game.StartTime.ToFileTimeUtc();
                    // The finder is tied to this process id and start time, so a restarted process
                    // that reuses the id is not mistaken for it.
                    Func<Process[]> findGame = delegate { return LauncherChecks.FindGames(pid, started); };
                    Log("protected-game-confirmed");
                    // The first-picture watch runs only for the first window in Vulkan mode, and
                    // it stops early once this process is gone.
                    if (!first || !vulkan || await DxvkMode.WatchFirstPicture(root, findGame, delegate { return !GameIsRunning(pid); }))
                    {
                        await DxvkMode.LabelGameWindow(root, vulkan, findGame, 10);
                        Status("เปิดเกมแล้ว", "กดเปิดจอใหม่ได้ตามสิทธิ์เซิร์ฟเวอร์", "#65D4A0");
                        return;
                    }
                    game.Dispose();
                    game = null;
                    vulkan = false;
                    Log("dxvk-relaunch-native");
                    Status("กำลังเปิดเกมใหม่ · โหมดปกติ", "สลับเป็นโหมดปกติให้แล้ว", "#CF9A4B");
                    game = await launch.StartAsync(delegate { });
                }
            }
            finally { if (game != null) game.Dispose(); }
        }
        /// <summary>
        /// A failed state turns Play into a retry: the first press runs a quick check, later
        /// presses a full verify. Otherwise it refreshes for play, launches through the protected
        /// path or a direct start, and closes the launcher after the handoff.
        /// </summary>
        private async Task PlayAsync()
        {
            if (busy || launchPaused) return;
            if (updateResult != null && !updateResult.Ready)
            {
                bool full = playRetryChecked;
                playRetryChecked = true;
                await RefreshAsync(full, true);
                return;
            }
            await RefreshAsync(false, true);
            // The launch goes ahead only if the play refresh left both results ready and no
            // self-update close is pending.
            if (closeAfterUpdate || lastCheck == null || !lastCheck.Ready || updateResult == null || !updateResult.Ready) return;
            SetBusy(true);
            launching = true;
            bool keyFailed = false;
            string failure = null;
            Status("กำลังเปิดเกม…", "Launcher จะปิดหลังส่งต่อการเปิดเกม", "#CF9A4B");
            Part<Button>("PlayButton").Content = "กำลังเปิดเกม…";
            try
            {
                try
                {
                    // A null result means no protected launch applies, and the direct start below
                    // is used instead.
                    ProtectedPlayerLaunch launch = ProtectedPlayerLaunch.FromApprovedInventory(LauncherChecks.ClientRoot, updateResult.AuthenticatedManifest);
                    if (launch != null)
                    {
                        try
                        {
                            await StartProtectedGameAsync(launch);
                            FinishGameHandoff();
                        }
                        catch (WebException ex)
                        {
                            // Network errors from the protected launch are treated as key-service
                            // failures. They count toward the retry backoff, and the finally block
                            // shows the key failure status.
                            keyFailed = true;
                            Log("dll-player-key-service-" + ex.Status, ex);
                            ClientReport.Send(updateResult.GameVersion, "dll-player-key-service-" + ex.Status, LauncherLog.Types(ex).Trim(), false);
                            updateErrors.Record(ex, DateTime.UtcNow);
                            updateTimer.Interval = updateErrors.Delay;
                        }
                        // Returning from inside the try still runs the finally block below.
                        return;
                    }
                    ProcessStartInfo start = LauncherChecks.PrepareLaunch();
                    launchOutput = "Starting GameClient.exe /app_run with runas in ClientRoot. Launcher exits after handoff.";
                    Log("game-start-handoff");
                    if (smokePath != null) SaveEvidence(smokePath);
                    GpuPreference.Apply(LauncherChecks.ClientRoot, LauncherChecks.GamePath);
                    bool vulkan = DxvkMode.BeforeLaunch(LauncherChecks.ClientRoot);
                    // The returned Process is disposed at once, so the launcher keeps no handle to
                    // the game.
                    using (Process.Start(start)) { }
                    if (vulkan)
                    {
                        Status("กำลังเปิดเกม · โหมด Vulkan", "Launcher ตรวจว่าภาพขึ้นปกติ ถ้าไม่ขึ้นจะเปิดใหม่ในโหมดปกติให้เอง", "#CF9A4B");
                        // Vulkan starts are watched through FindGames with no exit check. If no
                        // picture appears, the mode is prepared again and the game is started once
                        // more through a fresh PrepareLaunch.
                        if (!await DxvkMode.WatchFirstPicture(LauncherChecks.ClientRoot, new Func<Process[]>(LauncherChecks.FindGames), null))
                        {
                            Log("dxvk-relaunch-native");
                            Status("กำลังเปิดเกมใหม่ · โหมดปกติ", "เครื่องนี้ใช้โหมด Vulkan ไม่ได้ · สลับเป็นโหมดปกติให้แล้ว", "#CF9A4B");
                            DxvkMode.BeforeLaunch(LauncherChecks.ClientRoot);
                            start = LauncherChecks.PrepareLaunch();
                            using (Process.Start(start)) { }
                            vulkan = false;
                        }
                    }
                    // The window is labelled with the final mode, using 120 as the watch limit,
                    // compared with 10 in the protected path.
                    await DxvkMode.LabelGameWindow(LauncherChecks.ClientRoot, vulkan, new Func<Process[]>(LauncherChecks.FindGames), 120);
                    FinishGameHandoff();
                }
                catch (Exception ex)
                {
                    // Any other launch failure is stored for PlayerProblem, reported, turned into
                    // a friendly message, and fed into the retry backoff.
                    launchOutput = ex.Message;
                    lastUpdateError = ex;
                    ClientReport.Send(updateResult == null ? null : updateResult.GameVersion, "game-start-failed", LauncherLog.Types(ex).Trim(), false);
                    failure = FriendlyError(ex);
                    updateErrors.Record(ex, DateTime.UtcNow);
                    Log("automatic-retry", ex);
                    updateTimer.Interval = updateErrors.Delay;
                }
            }
            finally
            {
                launching = false;
                // After a successful handoff the window is already closed and IsVisible is false,
                // so these UI updates run only when the launch failed.
                if (window.IsVisible)
                {
                    SetBusy(false);
                    UpdatePlayState();
                    if (keyFailed) Status("ขอคีย์ DLL ไม่สำเร็จ", "Launcher จะตรวจความพร้อมให้อัตโนมัติ", "#FF465A");
                    else if (failure != null) Status("เปิดเกมไม่สำเร็จ", failure + "\nLauncher จะตรวจความพร้อมให้อัตโนมัติ", "#FF465A");
                    if (smokePath != null) SaveEvidence(smokePath);
                }
            }
        }
        /// <summary>
        /// launching and busy are cleared before Close, because the Closing handler cancels while
        /// either is set. Shutdown then ends Application.Run, and Main returns 0.
        /// </summary>
        private void FinishGameHandoff()
        {
            launching = false;
            busy = false;
            window.Close();
            Application.Current.Shutdown();
        }
        private static void Log(string text)
        {
            LauncherLog.Event(LauncherChecks.ClientRoot, text);
        }
        private static void Log(string text, Exception error)
        {
            LauncherLog.Error(LauncherChecks.ClientRoot, text, error);
        }
        /// <summary>
        /// Writes a PNG of the window next to the evidence file, and a JSON file with the
        /// launcher's visible and internal state. Any failure is logged and ignored.
        /// </summary>
        private void SaveEvidence(string file)
        {
            
            try { Directory.CreateDirectory(Path.GetDirectoryName(file));
                var evidence = new {
                    version = Version,
                    capturedAt = DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture),
                    root = LauncherChecks.ClientRoot,
                    server = "game.launcher-portal.example", patchFile = "/app_run", check = lastCheck,
                    gameProcessId = gamePid, launchOutput,
                    status = Part<SmoothText>("StatusText").Text,
                    playEnabled = Part<Button>("PlayButton").IsEnabled,
                    playLabel = Part<Button>("PlayButton").Content.ToString(),
                    manualLaunchPaused = true, updateResult,
                    launchReviewMode = launchPaused,
                    patchTitle = Part<SmoothText>("PatchTitleText").Text,
                    patchIdentity = Part<SmoothText>("PatchIdentityText").Text,
                    installedPatch = Part<SmoothText>("InstalledPatchText").Text,
                    windowWidth = window.ActualWidth, windowHeight = window.ActualHeight,
                    reviewSubstitution = launchPaused,
                    renderMode = RenderOptions.ProcessRenderMode.ToString(),
                    textRenderingMode = TextOptions.GetTextRenderingMode(window).ToString(),
                    textFormattingMode = TextOptions.GetTextFormattingMode(window).ToString(), typography = window.FontFamily.Source, brandTypography = Part<SmoothText>("BrandWordmark").FontFamily.Source, dpiX = PresentationSource.FromVisual(window).CompositionTarget.TransformToDevice.M11, dpiY = PresentationSource.FromVisual(window).CompositionTarget.TransformToDevice.M22,
                    eventScheduleStatus = "Static example rows, not actual event schedule",
                    slideIndex, slideId = slides[slideIndex].Id,
                    slideTitle = slides[slideIndex].Title, slideCount=slides.Length, autoSlide,
                    overlayVisible = Part<Border>("ContentOverlay").Visibility == Visibility.Visible,
                    overlayTitle = Part<SmoothText>("OverlayTitle").Text
                };
                window.UpdateLayout();
                // The capture uses the window's size in device-independent units at 96 DPI. The
                // real DPI scale factors are recorded in the JSON.
                var bitmap=new RenderTargetBitmap((int)window.ActualWidth,(int)window.ActualHeight,96,96,PixelFormats.Pbgra32);
                bitmap.Render(window); var encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
                string png=Path.ChangeExtension(file,".png"), tmp=png+".tmp"; using(var output=File.Create(tmp)) encoder.Save(output);
                // Each output is first written to a .tmp file, then swapped in with File.Replace
                // when the target exists, or moved with File.Move when it does not, since
                // File.Move fails on an existing destination.
                if(File.Exists(png)) File.Replace(tmp,png,null); else File.Move(tmp,png);
                string evidenceJson = new JavaScriptSerializer().Serialize(evidence);
                string jsonTmp = file + ".tmp"; File.WriteAllText(jsonTmp, evidenceJson, new UTF8Encoding(false));
                if (File.Exists(file)) File.Replace(jsonTmp, file, null); else File.Move(jsonTmp, file);
            } catch (Exception ex) { Log("launcher-error", ex); }
        }
    }
}
