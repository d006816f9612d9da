/*
 * The main window of a WPF launcher for the WelsaVio game client. At startup it restores the saved
 * interface language and game folder from small text files, then polls a server-status endpoint
 * every 60 seconds and shows the result as a status dot and caption. Pressing Play reads the
 * current release, hands it to ClientUpdater to bring the game folder up to date, writes a receipt
 * recording the folder and version, and starts the client executable. The `operation` field holds
 * the running Play task's cancellation source, which ties together PlayClick, CancelClick and
 * OnClosing. `closeAfterCancellation` postpones a close request until PlayClick's cleanup has run.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace WelsaVio.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Defaults to English unless the UI culture is Polish; the constructor can override this from
    /// language.txt.
    /// </summary>
    private bool english = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "pl";
    /// <summary>
    /// Started on Loaded and stopped on Closed; each tick re-queries the server status.
    /// </summary>
    private readonly DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// availableVersion is assigned with ??= in RefreshRelease, so once known it is not replaced.
    /// installedVersion is non-null only when a receipt matches the current folder.
    /// </summary>
    private string? availableVersion, installedVersion;
    /// <summary>
    /// Null means the last status request failed or has not happened yet; RenderStatus shows that
    /// as "status unavailable".
    /// </summary>
    private Status? lastStatus;
    /// <summary>
    /// Replaced by the contents of game-folder.txt when that file exists and reads cleanly.
    /// </summary>
    private string gameFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelsaVio", "Game");
    /// <summary>
    /// The cancellation source of the Play run in progress; it is null when idle. OnClosing treats
    /// a non-null value as "busy".
    /// </summary>
    private CancellationTokenSource? operation;
    private Process? session;
    /// <summary>
    /// Set by OnClosing and checked in PlayClick's finally block, which then closes the window.
    /// </summary>
    private bool closeAfterCancellation;
    private static readonly string DisplayVersion = typeof(MainWindow).Assembly.GetName().Version!.ToString(3);
    /// <summary>
    /// A request that exceeds the 8-second timeout surfaces as TaskCanceledException, which
    /// RefreshStatus catches.
    /// </summary>
    private static readonly HttpClient StatusHttp = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly string SettingsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelsaVio", "Launcher");
    private static readonly string SettingsPath = Path.Combine(SettingsDirectory, "game-folder.txt");
    private static readonly string LanguagePath = Path.Combine(SettingsDirectory, "language.txt");
    /// <summary>
    /// The receipt holds exactly two lines: the game folder path, then the verified client version.
    /// </summary>
    private static readonly string ReceiptPath = Path.Combine(SettingsDirectory, "verified-client.txt");

    /// <summary>Returns the text for the active interface language.</summary>
    private string Local(string polish, string englishText) => english ? englishText : polish;

    /// <summary>
    /// Players and Stale bind to the JSON by name, while ReportedStatus is mapped explicitly to the
    /// "status" property.
    /// </summary>
    private sealed record Status(int? Players, bool Stale)
    {
        [System.Text.Json.Serialization.JsonPropertyName("status")]
        public string? ReportedStatus { get; init; }
    }

    /// <summary>
    /// Settings are read before ReadInstalledVersion because the receipt is compared against
    /// gameFolder. If reading the folder throws, a language read that already succeeded is kept,
    /// and only the error message is kept, as a tooltip.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        try
        {
            if (File.Exists(LanguagePath))
                english = File.ReadAllText(LanguagePath) == "en";
            if (File.Exists(SettingsPath))
                gameFolder = Path.GetFullPath(File.ReadAllText(SettingsPath));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            Operation.ToolTip = ex.Message;
        }
        Folder.ToolTip = gameFolder;
        ReadInstalledVersion();
        ApplyLanguage();
        // Network work waits until the window has loaded, and the status and release requests run
        // concurrently.
        Loaded += async (_, _) =>
        {
            statusTimer.Start();
            await Task.WhenAll(RefreshStatus(), RefreshRelease());
        };
        // RefreshStatus handles its own network and JSON errors, so this async handler does not
        // throw on a failed poll.
        statusTimer.Tick += async (_, _) => await RefreshStatus();
        Closed += (_, _) => statusTimer.Stop();
    }

    /// <summary>
    /// A failed request resets lastStatus to null rather than keeping the old reading, so outdated
    /// data is never shown as current.
    /// </summary>
    private async Task RefreshStatus()
    {
        try
        {
            lastStatus = await StatusHttp.GetFromJsonAsync<Status>(
                "https://portal.example/templates/main/assets/server-status.php");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            lastStatus = null;
        }
        RenderStatus();
    }

    private void RenderStatus()
    {
        // Takes one snapshot of lastStatus, so every decision below uses the same reading.
        var status = lastStatus;
        bool online = status?.ReportedStatus == "online";
        // An offline report counts only when it is not stale; a stale offline report falls through
        // to "status unavailable".
        bool offline = status?.ReportedStatus == "offline" && !status.Stale;
        // For example, online with Players 12 and Stale true gives "Online · 12 players · last
        // check"; online with Players null gives "Server online".
        string text = !online ? (offline ? Local("Serwer offline", "Server offline") : Local("Status niedostępny", "Status unavailable")) :
            status!.Players is { } players ? Local($"Online · {players} graczy", $"Online · {players} players") : Local("Serwer online", "Server online");
        if (online && status!.Stale) text += Local(" · ostatni odczyt", " · last check");
        ServerStatus.Text = text;
        StatusDot.Fill = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                online ? "#A3DC9D" : offline ? "#DEAC86" : "#BAAD91"));
        // The pulse must vanish completely under the user's system-wide reduced-motion choice.
        bool pulse = online && !status!.Stale && SystemParameters.ClientAreaAnimation;
        // The HasAnimatedProperties check stops each 60-second refresh from restarting the pulse,
        // which would make it visibly jump.
        if (pulse && !StatusDot.HasAnimatedProperties)
        {
            StatusDot.BeginAnimation(OpacityProperty, new DoubleAnimation(0.6, 1, TimeSpan.FromSeconds(1.1))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            });
        }
        else if (!pulse) StatusDot.BeginAnimation(OpacityProperty, null);
    }

    /// <summary>
    /// Gives up after 10 seconds. Any failure leaves both the version text and availableVersion
    /// unchanged.
    /// </summary>
    private async Task RefreshRelease()
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var release = await ClientUpdater.ReadReleaseAsync(timeout.Token);
            availableVersion ??= release.Version;
            RenderVersions();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or HttpRequestException or OperationCanceledException or JsonException)
        {
            // A checksum or transport failure must never alter launcher state.
        }
    }

    /// <summary>
    /// The language button shows the language it switches to. Reapplying the language also clears
    /// the operation and details text, and re-renders the status from the cached reading without a
    /// new request.
    /// </summary>
    private void ApplyLanguage()
    {
        LanguageButton.Content = Local("EN", "PL");
        System.Windows.Automation.AutomationProperties.SetName(LanguageButton, Local("Zmień język na angielski", "Switch to Polish"));
        System.Windows.Automation.AutomationProperties.SetName(MinimizeButton, Local("Minimalizuj", "Minimize"));
        System.Windows.Automation.AutomationProperties.SetName(CloseButton, Local("Zamknij", "Close"));
        Chapter.Text = Local("KRONIKI WELSAVIO  ·  AKT I", "WELSAVIO CHRONICLES  ·  ACT I");
        Tagline.Text = Local("Wyrusz do świata WelsaVio.", "Step into the world of WelsaVio.");
        PlayLabel.Text = Local("Graj", "Play");
        AccountLabel.Text = Local("Utwórz konto", "Create account");
        NewsTitle.Text = Local("Kroniki WelsaVio", "WelsaVio Chronicles");
        NewsLabel.Text = Local("Czytaj aktualności", "Read the news");
        FolderLabel.Text = Local("Folder gry", "Game folder");
        Cancel.Content = Local("Anuluj", "Cancel");
        Operation.Text = Local("Gotowy do gry.", "Ready to play.");
        Details.Text = "";
        RenderStatus();
        RenderVersions();
    }

    /// <summary>
    /// For example, installed "1.2.0" with available "1.3.0" gives "Client 1.2.0  ·  Available
    /// 1.3.0  ·  Launcher x.y.z"; with no installed version only the available version is shown.
    /// </summary>
    private void RenderVersions()
    {
        string text = installedVersion is not null
            ? Local("Klient " + installedVersion, "Client " + installedVersion)
            : availableVersion is not null
                ? Local("Dostępny klient " + availableVersion, "Available client " + availableVersion)
                : Local("Wersja klienta nieustalona", "Client version unknown");
        if (installedVersion is not null && availableVersion is not null && installedVersion != availableVersion)
            text += Local("  ·  Dostępna " + availableVersion, "  ·  Available " + availableVersion);
        ClientVersion.Text = text + "  ·  Launcher " + DisplayVersion;
    }

    /// <summary>
    /// The receipt is trusted only when the client executable exists in the folder, the file has
    /// exactly two lines, and its first line equals gameFolder ignoring case. Otherwise, or on an
    /// I/O error, the version stays null.
    /// </summary>
    private void ReadInstalledVersion()
    {
        installedVersion = null;
        try
        {
            if (!File.Exists(ReceiptPath) || !File.Exists(Path.Combine(gameFolder, ClientUpdater.Executable)))
                return;
            var lines = File.ReadAllLines(ReceiptPath);
            if (lines.Length == 2 && StringComparer.OrdinalIgnoreCase.Equals(lines[0], gameFolder))
                installedVersion = lines[1];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The in-memory version and the display are updated first, so the UI reflects the verified
    /// release even if writing the receipt fails.
    /// </summary>
    private void RememberVerifiedRelease(string version)
    {
        installedVersion = version;
        RenderVersions();
        try
        {
            Directory.CreateDirectory(SettingsDirectory);
            File.WriteAllLines(ReceiptPath, [gameFolder, version]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Any running animation is cleared first, because an active animation would override the local
    /// value. The final value is then set directly. Only increases are animated, and
    /// FillBehavior.Stop hands back to that local value after 150 ms, while decreases jump at once.
    /// </summary>
    private void AnimateProgress(double value, bool immediate = false)
    {
        double from = Progress.Value;
        Progress.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
        Progress.Value = value;
        if (!immediate && SystemParameters.ClientAreaAnimation && value > from)
            Progress.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty,
                new DoubleAnimation(from, value, TimeSpan.FromMilliseconds(150)) { FillBehavior = FillBehavior.Stop });
    }

    private void LanguageClick(object sender, RoutedEventArgs args)
    {
        english = !english;
        ApplyLanguage();
        try
        {
            Directory.CreateDirectory(SettingsDirectory);
            File.WriteAllText(LanguagePath, english ? "en" : "pl");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The visible language still applies; storing a convenience choice can fail without consequence.
        }
    }

    /// <summary>
    /// Each click gets its own cancellation source, captured in `cancellation`. Comparing it with
    /// `operation` shows whether this run is still the current one. Progress&lt;T&gt; is created on
    /// the UI thread, so its callbacks run there.
    /// </summary>
    private async void PlayClick(object sender, RoutedEventArgs args)
    {
        operation?.Dispose();
        operation = new CancellationTokenSource();
        ReadInstalledVersion();
        var cancellation = operation;
        bool starting = false;
        Play.IsEnabled = false;
        PlayLabel.Text = Local("Sprawdzanie…", "Checking…");
        Cancel.IsEnabled = true;
        Operation.Text = Local("Sprawdzanie dostępnej aktualizacji…", "Checking for updates…");
        Details.Text = "";
        AnimateProgress(0, immediate: true);

        UpdatePhase? previousPhase = null;
        long previousBytes = 0;
        double previousTime = 0;
        var transferClock = Stopwatch.StartNew();
        double speed = 0;
        var reporter = new Progress<UpdateProgress>(p =>
        {
            // Ignores reports from a run that has been replaced, or that arrive after the launch
            // step has begun.
            if (operation != cancellation || starting)
                return;
            // A phase change resets the speed baselines, so bytes from the new phase are not
            // measured against the previous phase's counters.
            if (previousPhase != p.Phase)
            {
                previousPhase = p.Phase;
                previousBytes = 0;
                previousTime = transferClock.Elapsed.TotalSeconds;
                speed = 0;
            }
            AnimateProgress(p.Fraction);
            if (p.Phase is UpdatePhase.Downloading or UpdatePhase.Updating)
            {
                bool downloading = p.Phase == UpdatePhase.Downloading;
                PlayLabel.Text = downloading ? Local("Pobieranie…", "Downloading…") : Local("Aktualizacja…", "Updating…");
                Operation.Text = downloading ? Local("Pobieranie klienta…", "Downloading client…") : Local("Aktualizowanie klienta…", "Updating client…");
                double elapsed = transferClock.Elapsed.TotalSeconds;
                double interval = elapsed - previousTime;
                // Takes a speed sample at most every 0.35 seconds, plus once on the final report.
                if (interval >= 0.35 || p.Completed == p.Total)
                {
                    if (interval > 0 && p.Completed > previousBytes)
                    {
                        double sample = (p.Completed - previousBytes) / interval;
                        // A little temporal smoothing avoids jitter without disguising a real slowdown.
                        speed = speed == 0 ? sample : 0.65 * speed + 0.35 * sample;
                        previousBytes = p.Completed;
                        previousTime = transferClock.Elapsed.TotalSeconds;
                    }
                }
                string rate = speed > 0 ? $"  ·  {speed / 1_048_576:0.0} MiB/s" : "";
                string file = p.File is null ? "" : "  ·  " + p.File;
                Details.Text = $"{(double)p.Completed / p.Total:P0}  ·  {p.Completed / 1_048_576.0:0.0}/{p.Total / 1_048_576.0:0.0} MiB{rate}{file}";
                Details.ToolTip = Details.Text;
            }
            else
            {
                PlayLabel.Text = Local("Weryfikacja…", "Verifying…");
                Operation.Text = p.Phase == UpdatePhase.Saving
                    ? Local("Zapisywanie sprawdzonych plików…", "Saving verified files…")
                    : Local("Weryfikowanie plików…", "Verifying files…");
                // Non-transfer phases report counts of files rather than bytes.
                Details.Text = p.Total > 0 ? Local($"{p.Completed:N0}/{p.Total:N0} plików", $"{p.Completed:N0}/{p.Total:N0} files") : "";
                Details.ToolTip = null;
            }
        });

        try
        {
            var release = await ClientUpdater.ReadReleaseAsync(cancellation.Token);

            async Task<Process> PrepareAndStartAsync()
            {
                ClientUpdater.EnsurePlainPath(gameFolder);
                Directory.CreateDirectory(gameFolder);
                // FileShare.None makes a second concurrent preparation on this folder fail with
                // IOException. The lock is held until the game process has been started.
                using var clientLock = new FileStream(
                    ClientUpdater.SafePath(gameFolder, ".welsavio-update.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // Checked under the lock and before preparation, so files are not replaced beneath
                // a running client.
                if (IsGameRunning())
                    throw new InvalidOperationException(Local("Zamknij otwarte okno gry i spróbuj ponownie.", "Close the running game and try again."));
                // The cancellation check that follows stops a cancel that arrived during
                // preparation from leading to a launch.
                await ClientUpdater.PrepareAsync(release, gameFolder, reporter, cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                await Dispatcher.InvokeAsync(() =>
                {
                    // Setting `starting` makes later progress reports ignored. The receipt is
                    // written before launch because the preparation has finished.
                    starting = true;
                    RememberVerifiedRelease(release.Version);
                    Cancel.IsEnabled = false;
                    PlayLabel.Text = Local("Uruchamianie…", "Starting…");
                    Operation.Text = Local("Uruchamianie gry…", "Starting the game…");
                    Details.Text = "";
                    AnimateProgress(1);
                });
                // A second check catches a cancel that arrived while the UI update was queued;
                // after this point Cancel is disabled.
                cancellation.Token.ThrowIfCancellationRequested();
                var startInfo = new ProcessStartInfo(ClientUpdater.SafePath(gameFolder, ClientUpdater.Executable))
                {
                    WorkingDirectory = gameFolder,
                    UseShellExecute = false,
                };
                return Process.Start(startInfo)
                    ?? throw new InvalidOperationException("Nie udało się uruchomić gry.");
            }

            PlayLabel.Text = Local("Aktualizacja…", "Updating…");
            session = await PrepareAndStartAsync();
            // Re-reads the receipt from disk, so the display matches what was actually written.
            ReadInstalledVersion();
            RenderVersions();
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidDataException or InvalidOperationException or IOException or UnauthorizedAccessException or OperationCanceledException or System.ComponentModel.Win32Exception)
        {
            // A cancelled run reports cancellation whatever the exception type. In Polish the
            // exception message is shown directly; in English a generic sentence is shown, and the
            // raw message goes into the tooltip.
            Operation.Text = cancellation.IsCancellationRequested ? Local("Aktualizacja anulowana.", "Update cancelled.") : Local(ex.Message, "Unable to update or start the game.");
            Operation.ToolTip = ex.Message;
        }
        finally
        {
            // Clears the field only if no newer run has replaced it.
            if (operation == cancellation) operation = null;
            cancellation.Dispose();
            Play.IsEnabled = true;
            Cancel.IsEnabled = false;
            PlayLabel.Text = Local(installedVersion is null ? "Graj" : "Aktualizuj", installedVersion is null ? "Play" : "Update");
            // Completes a close request that OnClosing deferred while this run was active.
            if (closeAfterCancellation) Close();
        }
    }

    /// <summary>
    /// Matches any running process with the executable's name, in any folder, and disposes the
    /// handles right after counting them.
    /// </summary>
    private static bool IsGameRunning()
    {
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ClientUpdater.Executable));
        foreach (var process in processes)
            process.Dispose();
        return processes.Length > 0;
    }

    /// <summary>
    /// Rejects a drive root and the launcher's own directory, and accepts a non-empty folder only
    /// if it already contains the client executable. gameFolder changes only after the setting has
    /// been saved.
    /// </summary>
    private void FolderClick(object sender, RoutedEventArgs args)
    {
        var dialog = new OpenFolderDialog { Title = Local("Wybierz folder klienta WelsaVio", "Choose the WelsaVio client folder") };
        if (Directory.Exists(gameFolder)) dialog.InitialDirectory = gameFolder;
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            string selected = Path.GetFullPath(dialog.FolderName);
            ClientUpdater.EnsurePlainPath(selected);
            if (Path.GetPathRoot(selected) == selected ||
                selected.Equals(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Wskaż osobny folder klienta gry.");
            if (Directory.EnumerateFileSystemEntries(selected).Any() &&
                !File.Exists(Path.Combine(selected, ClientUpdater.Executable)))
                throw new InvalidDataException("Wskaż pusty folder albo folder zawierający klienta WelsaVio.");
            Directory.CreateDirectory(SettingsDirectory);
            File.WriteAllText(SettingsPath, selected);
            gameFolder = selected;
            Folder.ToolTip = gameFolder;
            Operation.Text = Local("Wybrano folder gry.", "Game folder selected.");
            Details.Text = gameFolder;
            ReadInstalledVersion();
            RenderVersions();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            Operation.Text = Local(ex.Message, "Choose an empty folder or an existing WelsaVio installation.");
            Operation.ToolTip = ex.Message;
        }
    }

    /// <summary>
    /// Shell execution opens the address in the default browser.
    /// </summary>
    private void OpenWebsite(string path)
    {
        try { Process.Start(new ProcessStartInfo("https://portal.example" + path) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { Operation.Text = Local("Nie udało się uruchomić przeglądarki.", "Unable to open the browser."); }
    }
    private void AccountClick(object sender, RoutedEventArgs args) => OpenWebsite("/index.php/account/create");
    private void NewsClick(object sender, RoutedEventArgs args) => OpenWebsite("/index.php/news");
    private void CloseClick(object sender, RoutedEventArgs args) => Close();
    private void MinimizeClick(object sender, RoutedEventArgs args) => WindowState = WindowState.Minimized;

    /// <summary>
    /// The button is disabled at once, and PlayClick's finally block restores the controls when the
    /// run actually ends.
    /// </summary>
    private void CancelClick(object sender, RoutedEventArgs args)
    {
        Cancel.IsEnabled = false;
        operation?.Cancel();
    }

    /// <summary>
    /// While a Play run is active, the close is refused and the run cancelled. PlayClick's finally
    /// block then calls Close again, and with operation cleared it succeeds.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs args)
    {
        if (operation is not null)
        {
            args.Cancel = true;
            closeAfterCancellation = true;
            operation.Cancel();
        }
        base.OnClosing(args);
    }
}
