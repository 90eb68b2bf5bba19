/*
 * Drives one borderless installer window through five stage panels (configure, installing,
 * complete, uninstall, error), and ShowStage keeps exactly one of them visible. On load, uninstall
 * modes go straight to the uninstall panel; otherwise the package trailer of the running
 * executable is checked and a truncated package is reported at once. BtnInstall_Click copies the
 * controls into the shared SetupOptions, then awaits SetupOrchestrator.RunInstallAsync with a
 * progress callback and a fresh cancellation source. Each outcome is recorded as an
 * ActiveErrorKind plus cached values, so ApplyLocalization can redraw the visible error, stage
 * headline and uninstall text in another language. Two dispatcher timers animate drifting dots and
 * rotate tips, and both pause while the window is minimized.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TelleRex.Setup.Core;
using Microsoft.Win32;

namespace TelleRex.Setup;

public partial class MainWindow : Window
{
    /// <summary>
    /// Path given to the constructor; used for the trailer check, passed to both orchestrator runs,
    /// and handed to the uninstall worker launched on close.
    /// </summary>
    private readonly string _exePath;
    /// <summary>
    /// Shared, mutable options: the language buttons and the install click write into it, so every
    /// later read sees the user's current choices.
    /// </summary>
    private readonly SetupOptions _options;
    private readonly SetupAudioService _audio;
    /// <summary>
    /// Not readonly because ApplyLocalization replaces it on each language switch.
    /// </summary>
    private SetupStrings _strings;

    /// <summary>
    /// One source per install run, replaced at each install start; the close and cancel buttons
    /// only signal it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// While true, the close buttons cancel the run instead of closing the window.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Decides whether restoring the window restarts the tip timer and whether a language switch
    /// rewrites the stage headline.
    /// </summary>
    private bool _isInstalling;
    /// <summary>
    /// Last stage reported by progress, kept so a language switch during install can translate the
    /// headline again.
    /// </summary>
    private SetupStage _lastInstallStage = SetupStage.Verifying;
    /// <summary>
    /// Together with _uninstallCompleted, picks which uninstall text ApplyLocalization shows.
    /// </summary>
    private bool _isUninstalling;
    private bool _uninstallCompleted;

    /// <summary>
    /// Arguments are alpha, red, green, blue; the two ember brushes are partly transparent (alpha
    /// 190 and 180).
    /// </summary>
    private static readonly SolidColorBrush BrushGoldEmber = FreezeBrush(190, 241, 206, 126);
    private static readonly SolidColorBrush BrushCrimsonEmber = FreezeBrush(180, 220, 38, 38);
    private static readonly SolidColorBrush BrushSpaceOk = FreezeBrush(255, 134, 239, 172);
    private static readonly SolidColorBrush BrushSpaceBad = FreezeBrush(255, 248, 113, 113);

    /// <summary>
    /// Records which error is on screen; with the cached size and message below, it lets
    /// ApplyLocalization rebuild the error text.
    /// </summary>
    private ActiveErrorKind _activeErrorKind = ActiveErrorKind.None;
    private double _lastTruncatedMb;
    private string? _lastCustomErrorMessage;
    /// <summary>
    /// Set only by a successful uninstall and used in MainWindow_Closed to start the uninstall
    /// worker.
    /// </summary>
    private string? _pendingDeferredUninstallTarget;

    private enum ActiveErrorKind
    {
        None,
        Truncated,
        Corrupted,
        Cancelled,
        Custom
    }

    /// <summary>
    /// Each tuple is the dot, its current x (the tick writes the moved x back into baseX), y,
    /// upward pixels per tick and sideways pixels per tick.
    /// </summary>
    private readonly List<(Ellipse dot, double baseX, double y, double speed, double drift)> _embers = new();
    private readonly Random _rng = new();
    private readonly DispatcherTimer _emberTimer;
    private readonly DispatcherTimer _tipTimer;
    /// <summary>
    /// Keeps growing modulo the tip count and survives language switches.
    /// </summary>
    private int _tipIndex;

    public MainWindow(string exePath, SetupOptions options)
    {
        InitializeComponent();
        _exePath = exePath;
        _options = options;
        // Sound starts enabled only for interactive runs that are not the uninstall worker.
        _audio = new SetupAudioService(!options.IsSilent && !options.IsUninstallWorker);
        // Must be set before TxtInstallDir.Text is assigned below: that assignment raises
        // TextChanged, and UpdateFreeSpaceLabel reads _strings.
        _strings = new SetupStrings(options.Language);

        TxtInstallDir.Text = options.InstallDirectory;
        RbFullscreen.IsChecked = options.Fullscreen;
        RbWindowed.IsChecked = !options.Fullscreen;
        RbModernGpu.IsChecked = options.ModernGraphics;
        RbLegacyGpu.IsChecked = !options.ModernGraphics;
        ChkDesktop.IsChecked = options.CreateDesktopShortcut;
        ChkStartMenu.IsChecked = options.CreateStartMenuShortcut;

        ApplyLocalization();
        UpdateFreeSpaceLabel();

        // 33 ms gives about 30 animation steps per second.
        _emberTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _emberTimer.Tick += EmberTimer_Tick;
        _tipTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _tipTimer.Tick += (_, _) =>
        {
            var tips = _strings.LoreTips;
            // Wraps around: with four tips, index 3 goes back to 0.
            _tipIndex = (_tipIndex + 1) % tips.Length;
            LblLoreTip.Text = tips[_tipIndex];
        };

        // Hooked only after both timers exist, because the handlers start and stop them.
        Loaded += MainWindow_Loaded;
        StateChanged += MainWindow_StateChanged;
        Closed += MainWindow_Closed;
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        InitEmbers();
        _emberTimer.Start();

        // Uninstall runs skip the package check entirely.
        if (_options.IsUninstall || _options.IsUninstallWorker)
        {
            ShowStage(StageUninstall);
            return;
        }

        // An embedded payload is expected only for a packaged release stub that is not a dev stub.
        bool isRelease = SetupOrchestrator.IsPackagedReleaseStub() && !_options.IsDevStub;
        if (!PayloadTrailer.TryReadTrailer(_exePath, out _, out var status, expectEmbeddedPayload: isRelease))
        {
            // Only a truncated package is reported here; other failed reads leave the configure
            // panel showing.
            if (status == PayloadVerificationStatus.TruncatedDownload)
            {
                // Bytes to megabytes: 52,428,800 bytes gives 50.0. If the file is gone, 0 is
                // reported.
                _lastTruncatedMb = File.Exists(_exePath) ? new FileInfo(_exePath).Length / (1024.0 * 1024.0) : 0;
                _activeErrorKind = ActiveErrorKind.Truncated;
                ShowError(_strings.TruncatedTitle, string.Format(_strings.TruncatedBody, _lastTruncatedMb));
            }
        }
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            _emberTimer.Stop();
            _tipTimer.Stop();
        }
        else
        {
            // The ember timer always resumes on restore; the tip timer resumes only while an
            // install is running.
            _emberTimer.Start();
            if (_isInstalling)
                _tipTimer.Start();
        }
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        _audio.Dispose();
        _emberTimer.Stop();
        _tipTimer.Stop();
        // Closing mid-install signals the run to stop before the source is disposed.
        _cts?.Cancel();
        _cts?.Dispose();

        if (!string.IsNullOrWhiteSpace(_pendingDeferredUninstallTarget))
        {
            try
            {
                // Started only after the window has closed, using the target stored by a
                // successful uninstall.
                WindowsIntegration.LaunchUninstallWorker(_exePath, _pendingDeferredUninstallTarget);
            }
            catch
            {
                // Best effort only.
            }
        }
    }

    private void InitEmbers()
    {
        // Clearing both the canvas and the list keeps list entry i paired with its own dot.
        EmberCanvas.Children.Clear();
        _embers.Clear();
        // 28 dots of 1.8 to 5.3 px; a dot is gold when the roll exceeds 0.55, which is about 45%
        // of the time.
        for (int i = 0; i < 28; i++)
        {
            double size = _rng.NextDouble() * 3.5 + 1.8;
            bool gold = _rng.NextDouble() > 0.55;
            var dot = new Ellipse
            {
                Width = size,
                Height = size,
                Fill = gold ? BrushGoldEmber : BrushCrimsonEmber
            };
            // The 830 by 520 range matches the window size set in the XAML.
            double x = _rng.NextDouble() * 830;
            double y = _rng.NextDouble() * 520;
            Canvas.SetLeft(dot, x);
            Canvas.SetTop(dot, y);
            EmberCanvas.Children.Add(dot);
            // Speed is 0.35 to 1.25 px per tick upward; drift is -0.225 to +0.225 px per tick
            // sideways.
            _embers.Add((dot, x, y, _rng.NextDouble() * 0.9 + 0.35, (_rng.NextDouble() - 0.5) * 0.45));
        }
    }

    private void EmberTimer_Tick(object? sender, EventArgs e)
    {
        for (int i = 0; i < _embers.Count; i++)
        {
            var (dot, x, y, speed, drift) = _embers[i];
            y -= speed;
            x += drift;
            // A dot that has risen past -6 respawns at 530, below the bottom edge, at a new random
            // x. For example, a dot at y 0 with speed 0.5 respawns after 13 ticks. Otherwise x is
            // never reset, so drift can carry a dot past the side edges, where the canvas clips
            // it.
            if (y < -6)
            {
                y = 530;
                x = _rng.NextDouble() * 830;
            }
            Canvas.SetLeft(dot, x);
            Canvas.SetTop(dot, y);
            // Tuples are values, so the moved copy must be stored back or the dot would never
            // advance.
            _embers[i] = (dot, x, y, speed, drift);
        }
    }

    private void ApplyLocalization()
    {
        // Also called by each language button after it changes _options.Language.
        _strings = new SetupStrings(_options.Language);
        // Arabic mirrors the whole layout right to left.
        RootGrid.FlowDirection = _strings.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        Title = _strings.WindowTitle;
        TitleBarText.Text = _strings.WindowTitle.ToUpperInvariant();
        BrandHeadlineText.Text = _strings.BrandHeadline;
        BrandSubText.Text = _strings.BrandSubheadline;
        WelcomeTaglineText.Text = _strings.WelcomeTagline;
        LblInstallFolder.Text = _strings.InstallFolderLabel;
        BtnSoundToggle.Content = _audio.IsEnabled ? _strings.SoundOnLabel : _strings.SoundOffLabel;
        BtnBrowse.Content = _strings.BrowseButton;
        LblDisplayMode.Text = _strings.DisplayModeLabel;
        RbFullscreen.Content = _strings.FullscreenOption;
        RbWindowed.Content = _strings.WindowedOption;
        LblGraphicsMode.Text = _strings.GraphicsModeLabel;
        RbModernGpu.Content = _strings.ModernGraphicsOption;
        RbLegacyGpu.Content = _strings.LegacyGraphicsOption;
        LblShortcuts.Text = _strings.ShortcutsLabel;
        ChkDesktop.Content = _strings.DesktopShortcutLabel;
        ChkStartMenu.Content = _strings.StartMenuShortcutLabel;
        BtnInstall.Content = _strings.InstallButton;
        BtnCancelInstall.Content = _strings.CancelButton;
        LblCompleteHeadline.Text = _strings.CompleteHeadline;
        LblCompleteBody.Text = _strings.CompleteBody;
        ChkLaunchNow.Content = _strings.LaunchCheckbox;
        BtnPlayNow.Content = _strings.PlayNowButton;
        BtnConfirmUninstall.Content = _strings.UninstallButton;
        BtnCancelUninstall.Content = _strings.CancelButton;
        BtnFinishUninstall.Content = _strings.CloseButton;
        BtnCloseError.Content = _strings.CloseButton;

        // Uninstall body: done / in-progress / confirm copy (see MainWindow.xaml).
        if (_uninstallCompleted)
        {
            LblUninstallHeadline.Text = _strings.UninstallDoneHeadline;
            LblUninstallBody.Text = _strings.UninstallDoneBody;
        }
        else if (_isUninstalling)
        {
            LblUninstallHeadline.Text = _strings.UninstallHeadline;
            LblUninstallBody.Text = _strings.UninstallingStage;
        }
        else
        {
            LblUninstallHeadline.Text = _strings.UninstallHeadline;
            LblUninstallBody.Text = _strings.UninstallConfirmBody;
        }

        if (_isInstalling)
            LblStageHeadline.Text = TranslateStage(_lastInstallStage);

        // Only the visible error panel is rewritten; None leaves the error labels as they are.
        if (StageError.Visibility == Visibility.Visible)
        {
            switch (_activeErrorKind)
            {
                case ActiveErrorKind.Truncated:
                    LblErrorTitle.Text = _strings.TruncatedTitle;
                    LblErrorBody.Text = string.Format(_strings.TruncatedBody, _lastTruncatedMb);
                    break;
                case ActiveErrorKind.Corrupted:
                    LblErrorTitle.Text = _strings.CorruptedTitle;
                    LblErrorBody.Text = _strings.CorruptedBody;
                    break;
                case ActiveErrorKind.Cancelled:
                    LblErrorTitle.Text = _strings.CancelledTitle;
                    LblErrorBody.Text = _strings.CancelledBody;
                    break;
                case ActiveErrorKind.Custom:
                    // A custom error in an uninstall or uninstall-worker run takes the uninstall
                    // headline as its title.
                    LblErrorTitle.Text = _options.IsUninstall || _options.IsUninstallWorker
                        ? _strings.UninstallHeadline
                        : _strings.ErrorGenericTitle;
                    // The cached message is the raw text stored by the caller, so exception text
                    // stays in its original language.
                    LblErrorBody.Text = _lastCustomErrorMessage ?? _strings.CorruptedBody;
                    break;
            }
        }

        var tips = _strings.LoreTips;
        // The modulo keeps the index in range if the new language has a different number of tips.
        LblLoreTip.Text = tips[_tipIndex % tips.Length];
        // Called again so the free-space text also switches language.
        UpdateFreeSpaceLabel();
    }

    /// <summary>
    /// Any stage other than the three listed shows the completion headline.
    /// </summary>
    private string TranslateStage(SetupStage stage) => stage switch
    {
        SetupStage.Verifying => _strings.VerifyingStage,
        SetupStage.Extracting => _strings.ExtractingStage,
        SetupStage.Configuring => _strings.ConfiguringStage,
        _ => _strings.CompleteHeadline
    };

    private void UpdateFreeSpaceLabel()
    {
        // A null result fails the minimum test below, so an unknown free space counts as too
        // little.
        var free = WindowsIntegration.GetAvailableFreeSpaceGb(TxtInstallDir.Text);
        // The threshold is 3 GB: 2.9 shows the insufficient-space text in red and disables
        // Install.
        bool ok = free >= SetupOrchestrator.MinimumRequiredGb;
        LblFreeSpace.Text = ok && free is { }
            ? string.Format(_strings.FreeSpaceFormat, free.Value)
            : _strings.InsufficientSpaceError;
        LblFreeSpace.Foreground = ok ? BrushSpaceOk : BrushSpaceBad;
        // Install also requires a non-blank path, so an empty box with plenty of space stays
        // disabled.
        BtnInstall.IsEnabled = ok && !string.IsNullOrWhiteSpace(TxtInstallDir.Text);
    }

    private void ShowStage(UIElement target)
    {
        StageConfigure.Visibility = Visibility.Collapsed;
        StageInstalling.Visibility = Visibility.Collapsed;
        StageComplete.Visibility = Visibility.Collapsed;
        StageUninstall.Visibility = Visibility.Collapsed;
        StageError.Visibility = Visibility.Collapsed;
        target.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Does not set _activeErrorKind; every caller sets it first, so a later language switch can
    /// rebuild the text.
    /// </summary>
    private void ShowError(string title, string body)
    {
        LblErrorTitle.Text = title;
        LblErrorBody.Text = body;
        ShowStage(StageError);
    }

    // ----- chrome -----

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            try
            {
                DragMove();
            }
            catch
            {
                // Ignored — occurs if window not in drag state yet.
            }
        }
    }

    private void BtnSoundToggle_Click(object sender, RoutedEventArgs e)
    {
        _audio.IsEnabled = !_audio.IsEnabled;
        BtnSoundToggle.Content = _audio.IsEnabled ? _strings.SoundOnLabel : _strings.SoundOffLabel;
        if (_audio.IsEnabled) _audio.PlayClick();
    }

    private void BtnLangEn_Click(object sender, RoutedEventArgs e) { _options.Language = "en"; _audio.PlayClick(); ApplyLocalization(); }
    private void BtnLangAr_Click(object sender, RoutedEventArgs e) { _options.Language = "ar"; _audio.PlayClick(); ApplyLocalization(); }
    private void BtnLangEs_Click(object sender, RoutedEventArgs e) { _options.Language = "es"; _audio.PlayClick(); ApplyLocalization(); }
    private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // This handler is also wired to the uninstall cancel, finish and error close buttons in
        // the XAML. While busy, the window stays open until the awaited run returns.
        if (_isBusy)
        {
            _cts?.Cancel();
            return;
        }
        Close();
    }

    /// <summary>
    /// Each edit queries free space again and re-evaluates whether Install is enabled.
    /// </summary>
    private void TxtInstallDir_TextChanged(object sender, TextChangedEventArgs e) => UpdateFreeSpaceLabel();

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new OpenFolderDialog
            {
                Title = _strings.InstallFolderLabel,
                InitialDirectory = Directory.Exists(TxtInstallDir.Text)
                    ? TxtInstallDir.Text
                    : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            };
            if (dialog.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
            {
                var chosen = dialog.FolderName;
                // Appends the game folder name unless it is already there: D:\Games becomes
                // D:\Games\TelleRex, and D:\Games\TelleRex stays as it is.
                if (!chosen.EndsWith("TelleRex", StringComparison.OrdinalIgnoreCase))
                {
                    chosen = System.IO.Path.Combine(chosen, "TelleRex");
                }
                // Setting the text raises TextChanged, which refreshes the free space for the new
                // path.
                TxtInstallDir.Text = chosen;
            }
        }
        catch (Exception ex)
        {
            _activeErrorKind = ActiveErrorKind.Custom;
            _lastCustomErrorMessage = ex.Message;
            ShowError(_strings.ErrorGenericTitle, ex.Message);
        }
    }

    // ----- install -----

    private async void BtnInstall_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The controls are copied into the shared options only here, just before the run; the
            // path is trimmed.
            _options.InstallDirectory = TxtInstallDir.Text.Trim();
            _options.Fullscreen = RbFullscreen.IsChecked == true;
            _options.ModernGraphics = RbModernGpu.IsChecked == true;
            _options.CreateDesktopShortcut = ChkDesktop.IsChecked == true;
            _options.CreateStartMenuShortcut = ChkStartMenu.IsChecked == true;

            _isBusy = true;
            _isInstalling = true;
            _lastInstallStage = SetupStage.Verifying;
            // The previous run's source is disposed before it is replaced.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();

            ShowStage(StageInstalling);
            LblStageHeadline.Text = _strings.VerifyingStage;
            // When minimized, the tip timer is not started here; MainWindow_StateChanged starts it
            // on restore.
            if (WindowState != WindowState.Minimized) _tipTimer.Start();

            // Progress<T> captures the UI synchronization context here, so this callback runs on
            // the UI thread and may touch controls.
            var progress = new Progress<SetupProgressUpdate>(u =>
            {
                _lastInstallStage = u.Stage;
                // A fraction of 0.437 shows as 44%; values outside 0 to 1 are clamped.
                double pct = Math.Clamp(u.OverallFraction * 100, 0, 100);
                LblPercent.Text = $"{pct:F0}%";
                // The width is scaled from the track's laid-out width; a 400 px track at 0.25 gets
                // 100 px. It is skipped while the track has no width yet.
                if (ProgressFill.Parent is FrameworkElement bar && bar.ActualWidth > 0)
                    ProgressFill.Width = Math.Max(0, bar.ActualWidth * Math.Clamp(u.OverallFraction, 0, 1));
                LblStageHeadline.Text = TranslateStage(u.Stage);
                if (u.TotalFiles > 0)
                    LblSpeedStats.Text = string.Format(_strings.FilesProgressFormat,
                        u.FilesExtracted, u.TotalFiles, u.MegabytesPerSecond);
                // An empty detail keeps the previous file name shown.
                if (!string.IsNullOrEmpty(u.Detail))
                    LblCurrentFile.Text = u.Detail;
            });

            var result = await SetupOrchestrator.RunInstallAsync(_exePath, _options, progress, _cts.Token);
            // State is reset before the result is examined, so every branch below leaves the
            // window not busy.
            _tipTimer.Stop();
            _isInstalling = false;
            _isBusy = false;

            if (result.Success)
            {
                _audio.PlayComplete();
                ShowStage(StageComplete);
            }
            else if (result.WasCancelled)
            {
                _activeErrorKind = ActiveErrorKind.Cancelled;
                ShowError(_strings.CancelledTitle, _strings.CancelledBody);
            }
            else if (result.VerificationStatus == PayloadVerificationStatus.TruncatedDownload)
            {
                // Uses the byte count from the result rather than reading the file again.
                _lastTruncatedMb = result.InstallerFileBytes / (1024.0 * 1024.0);
                _activeErrorKind = ActiveErrorKind.Truncated;
                ShowError(_strings.TruncatedTitle, string.Format(_strings.TruncatedBody, _lastTruncatedMb));
            }
            else if (result.VerificationStatus == PayloadVerificationStatus.CorruptedChecksum)
            {
                _activeErrorKind = ActiveErrorKind.Corrupted;
                ShowError(_strings.CorruptedTitle, _strings.CorruptedBody);
            }
            else
            {
                _activeErrorKind = ActiveErrorKind.Custom;
                // A failure without a message falls back to the corrupted-package text.
                _lastCustomErrorMessage = result.ErrorMessage ?? _strings.CorruptedBody;
                ShowError(_strings.ErrorGenericTitle, _lastCustomErrorMessage);
            }
        }
        catch (Exception ex)
        {
            // Mirrors the reset of the normal path so an exception does not leave the window stuck
            // busy.
            _tipTimer.Stop();
            _isInstalling = false;
            _isBusy = false;
            _activeErrorKind = ActiveErrorKind.Custom;
            _lastCustomErrorMessage = ex.Message;
            ShowError(_strings.ErrorGenericTitle, ex.Message);
        }
    }

    private void BtnCancelInstall_Click(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
    }

    private void BtnPlayNow_Click(object sender, RoutedEventArgs e)
    {
        // An unchecked box, or a launcher that does not exist, just closes the window.
        if (ChkLaunchNow.IsChecked == true)
        {
            try
            {
                var launcher = System.IO.Path.Combine(_options.InstallDirectory, "TelleRex.Launcher.exe");
                if (File.Exists(launcher))
                {
                    // Only the returned Process object is disposed; the started program keeps
                    // running.
                    using (Process.Start(new ProcessStartInfo
                    {
                        FileName = launcher,
                        WorkingDirectory = _options.InstallDirectory,
                        UseShellExecute = true
                    }))
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // A launch failure shows a warning, after which the window still closes.
                MessageBox.Show(ex.Message, _strings.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        Close();
    }

    // ----- uninstall -----

    private async void BtnConfirmUninstall_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _isBusy = true;
            _isUninstalling = true;
            // Hiding the confirm and cancel row prevents a second uninstall from being started.
            UninstallActionRow.Visibility = Visibility.Collapsed;
            LblUninstallBody.Text = _strings.UninstallingStage;
            // No folder is passed and self-deletion is deferred: MainWindow_Closed starts the worker
            // for the pending target.
            var result = await SetupOrchestrator.RunUninstallAsync(_exePath, explicitDirectory: null, deferSelfDeletion: true);
            _isUninstalling = false;
            _isBusy = false;
            if (result.Success)
            {
                _uninstallCompleted = true;
                // Stored for MainWindow_Closed, which starts the worker once the window is gone.
                _pendingDeferredUninstallTarget = result.PendingDeferredUninstallTarget;
                LblUninstallHeadline.Text = _strings.UninstallDoneHeadline;
                LblUninstallBody.Text = _strings.UninstallDoneBody;
                BtnFinishUninstall.Visibility = Visibility.Visible;
            }
            else
            {
                _activeErrorKind = ActiveErrorKind.Custom;
                // This fallback text is fixed English, not taken from _strings.
                _lastCustomErrorMessage = result.ErrorMessage ?? "Uninstall error.";
                ShowError(_strings.UninstallHeadline, _lastCustomErrorMessage);
            }
        }
        catch (Exception ex)
        {
            _isUninstalling = false;
            _isBusy = false;
            _activeErrorKind = ActiveErrorKind.Custom;
            _lastCustomErrorMessage = ex.Message;
            ShowError(_strings.UninstallHeadline, ex.Message);
        }
    }

    /// <summary>
    /// Freezing makes the brush read-only, so one static instance can be shared by every dot and
    /// label.
    /// </summary>
    private static SolidColorBrush FreezeBrush(byte a, byte r, byte g, byte b)
    {
        var br = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        br.Freeze();
        return br;
    }
}
