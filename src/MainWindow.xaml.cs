/*
 * Runs the RenvaZa setup wizard in one WPF window that swaps between welcome, install type,
 * progress, done, failed and maintenance panes. The constructor may first relaunch a copy of
 * itself from %TEMP%. It then unpacks the package through MsiInstaller and opens on the Repair or
 * Remove choice, a failure pane or the welcome pane. Install, repair and remove each run on a
 * background task. The installer's action, data, info and progress events are queued back to the
 * UI thread, where they move a checklist, a status line, a log and a progress bar. _mode, _meter
 * and the checklist lists are rebuilt at the start of every run, and the returned Windows
 * Installer code sends the window to the done, failed or choice pane.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using WinShapes = System.Windows.Shapes;

namespace RenvaZa.Setup;

public partial class MainWindow : Window
{
    /// <summary>
    /// Share of the progress bar that the package's own progress fills in a full install; the rest
    /// is moved by hand while Service mode installs and starts. App-only installs, repairs and
    /// removals build the meter with 1 instead.
    /// </summary>
    const double MsiEndFull = 0.85;
    /// <summary>
    /// Windows Installer result codes the wizard branches on: success, success that needs a
    /// restart, cancelled by the user, and another installation already running. Any other value is
    /// shown as a failure with its number.
    /// </summary>
    const uint ErrorSuccess = 0, ErrorRebootRequired = 3010, ErrorUserExit = 1602, ErrorAnotherInstall = 1618;
    /// <summary>
    /// Passed to the copy started from %TEMP%. When this argument is present, closing the window
    /// schedules that copy's deletion.
    /// </summary>
    const string MovedFlag = "--moved";

    /// <summary>
    /// Labels for the side rail during a fresh install. The step number given to Show indexes into
    /// them, so Show(PaneInstalling, 2) lights "Installing".
    /// </summary>
    static readonly string[] InstallSteps = { "Welcome", "Install type", "Installing", "Done" };
    /// <summary>
    /// Checklist rows for an install. OnInfo's SetRow(4) and the rows OnAction selects index into
    /// this order, and rows 3 and 4 are hidden for an app-only install.
    /// </summary>
    static readonly string[] InstallRows =
    {
        "Preparing installation", "Copying program files", "Creating shortcuts",
        "Installing Service mode", "Turning on local network access",
    };
    /// <summary>
    /// Checklist rows for repair and removal; the row numbers passed to SetRow in those modes index
    /// into these arrays.
    /// </summary>
    static readonly string[] RepairRows =
        { "Preparing", "Repairing program files", "Creating shortcuts" };
    static readonly string[] RemoveRows =
        { "Preparing", "Removing the RenvaZa Service", "Removing program files" };

    /// <summary>
    /// Stays unassigned when the constructor returns early to relocate or after an unpack failure;
    /// the event handlers and the welcome pane that read it are set up only after it exists.
    /// </summary>
    readonly MsiInstaller _msi;
    /// <summary>
    /// True from the start of a run until its result comes back. While it is set, any attempt to
    /// close the window becomes a cancel request instead.
    /// </summary>
    bool _installing;
    /// <summary>
    /// Set from the last run's result code; when true, a restart note is appended to the done text.
    /// </summary>
    bool _rebootNeeded;
    /// <summary>
    /// Decides how OnAction treats an installer action and where Try again returns to.
    /// </summary>
    SetupMode _mode;
    /// <summary>
    /// Replaced at the start of each run. The Progress handler feeds every message through
    /// whichever meter is current when the message is handled.
    /// </summary>
    ProgressMeter _meter;

    /// <summary>
    /// The panes Show switches between; after each call only the requested one is visible.
    /// </summary>
    readonly List<FrameworkElement> _panes = new();
    /// <summary>
    /// Parallel lists rebuilt together by BuildChecklist, so index i in each list refers to the
    /// same checklist row.
    /// </summary>
    readonly List<ContentControl> _rowMarks = new();
    readonly List<TextBlock> _rowTexts = new();
    readonly List<FrameworkElement> _rows = new();
    /// <summary>
    /// The folder the user picked. RENVAZA is appended for display, and the install choices carry
    /// this parent path.
    /// </summary>
    string _parent = MsiInstaller.DefaultParent();

    public MainWindow()
    {
        InitializeComponent();
        ApplyTheme();
        // SystemEvents is static and would otherwise keep a reference to this window, so the
        // handler is removed once the window closes.
        SystemEvents.UserPreferenceChanged += OnSystemPreference;
        Closed += (_, _) => SystemEvents.UserPreferenceChanged -= OnSystemPreference;

        // Registered before anything calls Show, which hides every pane in this list except the
        // one it is given.
        _panes.AddRange(new FrameworkElement[]
            { PaneWelcome, PaneMaint, PaneType, PaneInstalling, PaneDone, PaneFailed });
        BuildSteps(InstallSteps);
        BuildChecklist(InstallRows);

        try
        {
            // Runs before the engine is opened, so a copy that is about to quit never unpacks the
            // package.
            if (RelocateIfNeeded()) return; // the copy relaunched — this copy quits
            _msi = new MsiInstaller();      // opening the engine unpacks the MSI
        }
        // Refusing to start beats a crash the user can't explain.
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            FailText.Text = "Setup couldn't unpack its files: " + e.Message;
            // With no engine there is nothing to log or retry, so both buttons are hidden on this
            // failure.
            OpenLogBtn.Visibility = TryAgainBtn.Visibility = Visibility.Collapsed;
            Show(PaneFailed, 0);
            return;
        }
        // Disposal is hooked only here, after _msi exists, so the early returns above never try to
        // dispose a missing engine.
        Closed += (_, _) => _msi.Dispose();

        // Each installer event is wrapped in Ui so its handler runs on the UI thread.
        _msi.ActionStarted += m => Ui(() => OnAction(m));
        _msi.ActionData += m => Ui(() => OnData(m));
        _msi.Info += m => Ui(() => OnInfo(m));
        _msi.Progress += m => Ui(() => SetProgress(_meter.Feed(m)));

        // Round the corners before the window is first painted.
        SourceInitialized += (_, _) => RoundCorners();

        AdvToggle.Content = "▾  Folder & shortcuts";
        // The cards start in their long form because the folder options begin closed.
        ShowCards(whole: true);

        // A RenvaZa already on this computer: offer Repair or Remove.
        // No package and nothing installed: say so plainly.
        if (InstallMessages.OffersMaintenance(_msi.InstalledVersion, _msi.HasPackage ? _msi.Version : null))
        {
            ShowMaintenance(null);
            return;
        }
        if (!_msi.HasPackage)
        {
            RailVersion.Text = "";
            FailTitle.Text = "RenvaZa isn't installed";
            FailText.Text = "There is nothing to remove on this computer.";
            OpenLogBtn.Visibility = TryAgainBtn.Visibility = Visibility.Collapsed;
            // Step -1 matches no rail index and is less than every index, so no step is shown as
            // current or done.
            Show(PaneFailed, -1);
            return;
        }

        // The size of the running setup executable, shown on the rail next to the package version.
        var appSize = new FileInfo(Process.GetCurrentProcess().MainModule!.FileName!).Length;
        RailVersion.Text = "Version " + _msi.Version + " · Installer " + InstallMessages.Size(appSize);
        // Welcome shows the default folder rather than _parent, because Install now always resets
        // the folder to the default.
        WelcomeApp.Text = Path.Combine(MsiInstaller.DefaultParent(), "RENVAZA");
        WelcomeService.Text = ServiceFolder.Text = MsiInstaller.ServiceFolder();
        UpdateFolderText();
        Show(PaneWelcome, 0);

        // Focus waits until Loaded, when the button can take it.
        Loaded += (_, _) => InstallNow.Focus();
    }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    // On Windows 11, asks for rounded corners and no window border line.
    void RoundCorners()
    {
        if (Environment.OSVersion.Version.Build < 22000) return; // the options don't exist before Windows 11
        WindowChrome.GetWindowChrome(this).GlassFrameThickness = new Thickness(1);
        // The handle exists by this point because RoundCorners is called from SourceInitialized.
        var hwnd = new WindowInteropHelper(this).Handle;
        var round = 2; // DWMWCP_ROUND
        DwmSetWindowAttribute(hwnd, 33 /* DWMWA_WINDOW_CORNER_PREFERENCE */, ref round, 4);
        var noBorder = -2; // DWMWA_COLOR_NONE
        DwmSetWindowAttribute(hwnd, 34 /* DWMWA_BORDER_COLOR */, ref noBorder, 4);
    }

    /// <summary>
    /// Removing from the uninstall listing starts this file out of its own
    /// folder, which will be deleted under it. So it copies itself to %TEMP% and
    /// starts that copy, and the folder can go.
    /// </summary>
    bool RelocateIfNeeded()
    {
        // MustRelocate weighs whether this process is already the relaunched copy, the folder this
        // executable runs from, and the installed folder.
        var moved = Array.IndexOf(Environment.GetCommandLineArgs(), MovedFlag) >= 0;
        var self = Process.GetCurrentProcess().MainModule!.FileName!;
        if (!InstallMessages.MustRelocate(Path.GetDirectoryName(self), MsiInstaller.InstalledFolder(), moved))
            return false;

        // A fresh GUID in the name gives each copy its own path, so File.Copy never runs into an
        // existing file.
        var copy = Path.Combine(Path.GetTempPath(), "RenvaZaRemove-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(self, copy);
        // The copy gets MovedFlag, and true tells the constructor to stop before opening the
        // engine.
        Process.Start(new ProcessStartInfo(copy, MovedFlag) { UseShellExecute = false });
        // Close once the dispatcher runs; this copy has nothing more to do.
        Dispatcher.BeginInvoke(new Action(Close));
        return true;
    }

    static void DeleteSelfIfMoved()
    {
        // Only the relaunched copy deletes itself. The original executable lives in the installed
        // folder, which removal deletes anyway.
        if (Array.IndexOf(Environment.GetCommandLineArgs(), MovedFlag) < 0) return;
        var self = Process.GetCurrentProcess().MainModule!.FileName!;
        // After the process is gone, or it can't be deleted.
        try
        {
            // A running file can't delete itself, so a hidden cmd does it. Three pings to the
            // loopback address wait about two seconds, giving this process time to exit before del
            // runs; the quotes keep paths with spaces intact.
            Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                "/c ping -n 3 127.0.0.1 >nul & del /q \"" + self + "\"")
            { CreateNoWindow = true, UseShellExecute = false });
        }
        catch (Win32Exception) { /* %TEMP% gets cleaned later regardless */ }
    }

    void OnSystemPreference(object sender, UserPreferenceChangedEventArgs e)
    {
        // Only the General category is handled, which is where a change to the app light or dark
        // setting arrives. Invoke runs ApplyTheme on the window's thread, which owns the Resources
        // it replaces.
        if (e.Category == UserPreferenceCategory.General)
            Dispatcher.Invoke(ApplyTheme);
    }

    static bool WindowsUsesLightTheme()
    {
        // DWORD 0 = dark. Missing = a very old Windows, which had no dark mode.
        using var k = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        // Only an int value of exactly 0 means dark. A missing key, a missing value or any other
        // value reads as light.
        return !(k?.GetValue("AppsUseLightTheme") is int v && v == 0);
    }

    /// <summary>
    /// Swaps the palette. Controls read it through DynamicResource bindings, so
    /// the whole window follows a live theme change without being rebuilt.
    /// </summary>
    void ApplyTheme()
    {
        // Decides once per call and rewrites all ten palette entries together, so light and dark
        // colors are never mixed.
        var l = WindowsUsesLightTheme();
        Set("WBg",      l ? "#F7F9F8" : "#171A19");
        Set("WPanel",   l ? "#FFFFFF" : "#1F2422");
        Set("WInk",     l ? "#111613" : "#F2F6F4");
        Set("WInk2",    l ? "#54615B" : "#AEBCB6");
        Set("WInk3",    l ? "#6C7973" : "#8D9C95");
        Set("WLine",    l ? "#E2EAE7" : "#2C3431");
        Set("WSoft",    l ? "#EEF4F2" : "#232927");
        Set("WHover",   l ? "#E7EFEC" : "#28302D");
        Set("CardSel",  l ? "#F0FBF9" : "#1C2B28");
        Set("TealText", l ? "#0A7A67" : "#12D6BD");
    }

    /// <summary>
    /// Each call stores a new brush under the key, which DynamicResource users pick up. A malformed
    /// color string would throw from ColorConverter.
    /// </summary>
    void Set(string key, string color) =>
        Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));

    /// <summary>
    /// Read on every use, so a change to the Windows animation setting takes effect on the next
    /// pane or spinner.
    /// </summary>
    static bool AnimationsOn => SystemParameters.ClientAreaAnimation;

    void Show(FrameworkElement pane, int step)
    {
        // Switches panes and updates the rail. Unless animations are off, the new pane then fades
        // in over 280 ms while it rises 5 pixels.
        foreach (var p in _panes)
            p.Visibility = ReferenceEquals(p, pane) ? Visibility.Visible : Visibility.Collapsed;
        UpdateSteps(step);
        if (!AnimationsOn) return;

        // The new pane rises and fades in.
        pane.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280)));
        // A new transform each time, so the rise starts fresh even when the same pane is shown
        // again.
        var t = new TranslateTransform();
        pane.RenderTransform = t;
        t.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(5, 0, TimeSpan.FromMilliseconds(280))
                { EasingFunction = new QuadraticEase() });
    }

    // ------------------------------------------------------------------ steps

    void BuildSteps(string[] names)
    {
        // Each rail row is a circular Border holding a number TextBlock, followed by a label.
        // UpdateSteps casts these children back in exactly this order.
        Steps.Children.Clear();
        foreach (var name in names)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 11),
            };
            row.Children.Add(new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                BorderThickness = new Thickness(1.5), Margin = new Thickness(0, 0, 10, 0),
                Child = new TextBlock
                {
                    FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            });
            row.Children.Add(new TextBlock { Text = name, FontSize = 12.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            Steps.Children.Add(row);
        }
    }

    void UpdateSteps(int step)
    {
        var teal = (Brush)FindResource("Teal");
        // For step 2 of the four install steps, rows 0 and 1 show a check on a teal ring, row 2 is
        // filled teal with its number, and row 3 shows "4" in grey. A step past the end marks
        // every row as done.
        for (var i = 0; i < Steps.Children.Count; i++)
        {
            var row = (StackPanel)Steps.Children[i];
            var dot = (Border)row.Children[0];
            var text = (TextBlock)dot.Child;
            var label = (TextBlock)row.Children[1];
            var active = i == step;
            var done = i < step;

            text.Text = done ? "✓" : (i + 1).ToString();
            dot.BorderBrush = active || done ? teal
                : new SolidColorBrush(Color.FromRgb(74, 90, 84));
            dot.Background = active ? teal : Brushes.Transparent;
            text.Foreground = active ? (Brush)FindResource("OnTeal")
                : done ? new SolidColorBrush(Color.FromRgb(60, 199, 174))
                : new SolidColorBrush(Color.FromRgb(138, 155, 147));
            label.Foreground = active ? Brushes.White
                : done ? new SolidColorBrush(Color.FromRgb(169, 190, 181))
                : new SolidColorBrush(Color.FromRgb(138, 155, 147));
        }
    }

    // ------------------------------------------------------------ install type

    void OnCustomize(object sender, RoutedEventArgs e)
    {
        // Hides the cancelled note that an earlier run may have left on this pane.
        TypeNote.Visibility = Visibility.Collapsed;
        Show(PaneType, 1);
        InstallBtn.Focus();
    }

    void OnBackToWelcome(object sender, RoutedEventArgs e)
    {
        Show(PaneWelcome, 0);
        InstallNow.Focus();
    }

    void OnTryAgain(object sender, RoutedEventArgs e)
    {
        // After a failed install, this returns to the install type pane with the earlier choices
        // still set; otherwise it returns to the Repair or Remove choice.
        if (_mode == SetupMode.Install) { Show(PaneType, 1); InstallBtn.Focus(); }
        else ShowMaintenance(null);
    }

    void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    // Never leave the background install running without its window.
    void OnClose(object sender, RoutedEventArgs e)
    {
        // During a run the close button requests a cancel instead, and the window stays open until
        // the run returns.
        if (_installing) OnCancelInstall(sender, e);
        else Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Runs after the window is gone, so the relocated copy schedules its own deletion as setup
        // ends.
        DeleteSelfIfMoved();
        base.OnClosed(e);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Every close attempt during a run is refused and turned into a cancel request.
        // OnCancelInstall ignores it if a cancel was already sent or cancelling is disabled, so
        // the window cannot close until the run ends.
        if (_installing)
        {
            e.Cancel = true;
            OnCancelInstall(this, null!);
        }
        base.OnClosing(e);
    }

    void OnAdvanced(object sender, RoutedEventArgs e)
    {
        // Toggles the folder options. The cards switch to short text while the options are open
        // and back to full text when they close.
        var open = Adv.Visibility != Visibility.Visible;
        Adv.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        AdvToggle.Content = (open ? "▴" : "▾") + "  Folder & shortcuts";
        ShowCards(!open);
    }

    /// <summary>
    /// Shows the long card texts and chips, or a short version while the
    /// folder options are open.
    /// </summary>
    void ShowCards(bool whole)
    {
        // Chips and the type subtitle collapse with the short form, and the cards move 4 pixels
        // closer to the header.
        var v = whole ? Visibility.Visible : Visibility.Collapsed;
        FullChips.Visibility = AppChips.Visibility = TypeSub.Visibility = v;
        TypeCards.Margin = new Thickness(0, whole ? 12 : 8, 0, 0);

        FullText.Text = whole
            ? "App + Service mode + local network access. " +
              "Ctrl+Alt+Del, administrator prompts and the sign-in screen work right away. Windows asks for permission once, and later updates don't ask again."
            : "App + Service mode + local network access. Windows asks once.";
        AppText.Text = whole
            ? "Just the app, no administrator needed. Service mode is installed the first time you use Admin Access."
            : "Just the app. No administrator needed.";
    }

    void OnTypeChoice(object sender, RoutedEventArgs e)
    {
        // The Checked handler can fire while the XAML is still building the cards, before
        // ServiceRow exists.
        if (ServiceRow != null)
            ServiceRow.Visibility = CardFull.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    void OnBrowse(object sender, RoutedEventArgs e)
    {
        // The dialog starts at the current parent folder. A cancelled dialog leaves _parent and
        // the texts unchanged.
        using var dialog = new WinForms.FolderBrowserDialog
        {
            Description = "RenvaZa is installed in a RENVAZA folder inside the one you pick.",
            SelectedPath = _parent,
        };
        if (dialog.ShowDialog() != WinForms.DialogResult.OK) return;
        _parent = dialog.SelectedPath;
        UpdateFolderText();
    }

    void UpdateFolderText()
    {
        // Always shows the package's installed size, and adds the drive's free space when it can
        // be read.
        Folder.Text = Path.Combine(_parent, "RENVAZA");

        SpaceNote.Inlines.Clear();
        SpaceNote.Inlines.Add("Requires ");
        SpaceNote.Inlines.Add(Strong(InstallMessages.Size(_msi.InstalledBytes)));
        SpaceNote.Inlines.Add(" on disk");
        try
        {
            // DriveInfo is built from the root of _parent. If that root can't be read, the catch
            // below keeps only the required-size part of the note.
            var free = InstallMessages.Size(new DriveInfo(Path.GetPathRoot(_parent)!).AvailableFreeSpace);
            SpaceNote.Inlines.Add(" · ");
            SpaceNote.Inlines.Add(Strong(free));
            SpaceNote.Inlines.Add(" available on this drive");
        }
        catch (Exception x) when (x is ArgumentException or IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// A SemiBold run in the TealText color, used for the figures in the space note.
    /// </summary>
    Run Strong(string text) => new(text)
    {
        FontWeight = FontWeights.SemiBold,
        Foreground = (Brush)FindResource("TealText"),
    };

    // -------------------------------------------------------- installing pane

    void BuildChecklist(string[] names)
    {
        // Clears the checklist and its three lists together, then adds one row per name; each row
        // starts with an empty mark until SetRow fills it in.
        Checklist.Children.Clear();
        _rows.Clear();
        _rowMarks.Clear();
        _rowTexts.Clear();
        foreach (var name in names)
        {
            var mark = new ContentControl { Width = 19, Height = 19, Margin = new Thickness(0, 0, 10, 0) };
            var text = new TextBlock { Text = name, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 7) };
            row.Children.Add(mark);
            row.Children.Add(text);
            Checklist.Children.Add(row);
            _rows.Add(row);
            _rowMarks.Add(mark);
            _rowTexts.Add(text);
        }
    }

    void SetRow(int active)
    {
        // With active 2 of five rows, rows 0 and 1 get a check, row 2 gets a spinner and
        // full-strength text, and rows 3 and 4 get empty rings at half opacity. Passing the row
        // count marks every row done. Each call builds new mark elements.
        for (var i = 0; i < _rows.Count; i++)
        {
            var done = i < active;
            var current = i == active;
            _rows[i].Opacity = done || current ? 1 : 0.5;
            _rowTexts[i].Foreground = (Brush)FindResource(current ? "WInk" : "WInk2");
            _rowMarks[i].Content = done ? DoneMark() : current ? ActiveMark() : EmptyMark();
        }
    }

    /// <summary>
    /// A plain ring in the line color, for rows not reached yet.
    /// </summary>
    UIElement EmptyMark() => new WinShapes.Ellipse
    {
        Stroke = (Brush)FindResource("WLine"), StrokeThickness = 1.5,
    };

    UIElement DoneMark() => new Grid
    {
        Children =
        {
            new WinShapes.Ellipse { Fill = (Brush)FindResource("Teal") },
            new WinShapes.Path
            {
                Data = Geometry.Parse("M5 10 L8.3 13.2 L14 6.5"),
                Stroke = (Brush)FindResource("OnTeal"), StrokeThickness = 1.8,
            },
        },
    };

    /// <summary>
    /// A ring with an arc that spins once every 700 ms while animations are on. The spinner goes
    /// away with its element when SetRow replaces the mark.
    /// </summary>
    UIElement ActiveMark()
    {
        var teal = (Brush)FindResource("Teal");
        var arc = new WinShapes.Path
        {
            Data = Geometry.Parse("M5.5 0.8 A4.7 4.7 0 1 1 0.8 5.5"),
            Stroke = teal, StrokeThickness = 2, Width = 11, Height = 11,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(),
        };
        if (AnimationsOn)
            arc.RenderTransform.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(700)) { RepeatBehavior = RepeatBehavior.Forever });
        return new Grid
        {
            Children =
            {
                new WinShapes.Ellipse { Stroke = teal, StrokeThickness = 1.5 },
                arc,
            },
        };
    }

    // ----------------------------------------------------------------- installing

    void OnInstallNow(object sender, RoutedEventArgs e)
    {
        // "Install now" is the full install to the default folder, with a
        // desktop shortcut and a Start Menu entry. Customizing is what the link is for.
        CardFull.IsChecked = true;
        // Resets the folder in case Customize changed it, and refreshes the folder and space text
        // before the run starts.
        _parent = MsiInstaller.DefaultParent();
        DesktopBox.IsChecked = true;
        StartBox.IsChecked = true;
        UpdateFolderText();
        OnInstall(sender, e);
    }

    async void OnInstall(object sender, RoutedEventArgs e)
    {
        // Choices are captured first, so the run uses the cards and boxes as they were when
        // Install was pressed.
        var full = CardFull.IsChecked == true;
        var choices = new SetupChoices
        {
            Full = full,
            StartMenu = StartBox.IsChecked == true,
            Desktop = DesktopBox.IsChecked == true,
            Parent = _parent,
        };

        _mode = SetupMode.Install;
        _installing = true;
        // A full install caps package progress at MsiEndFull, leaving room for the Service mode
        // steps. App-only lets package progress fill the whole bar.
        _meter = new ProgressMeter(full ? MsiEndFull : 1);
        BuildChecklist(InstallRows);
        // Rows 3 and 4 are Service mode and local network access, which an app-only install skips.
        _rows[3].Visibility = _rows[4].Visibility = full ? Visibility.Visible : Visibility.Collapsed;
        WorkTitle.Text = "Installing RenvaZa";
        SetRow(0);
        SetProgress(0);
        LogBox.Clear();
        // Cancel starts enabled; OnAction turns it off once Service mode begins.
        CancelInstall.IsEnabled = true;
        CancelInstall.Content = "Cancel";
        InstallSub.Text = full
            ? "Installing the app and Service mode. Windows asks for permission once."
            : "Installing the app only. No administrator permission is needed.";
        StatusLine.Text = "Preparing…";
        Show(PaneInstalling, 2);

        // An upgrade replaces files RenvaZa holds open; close it first so no
        // file is in use when the new one arrives.
        if (MsiInstaller.RunningApp().Count > 0)
        {
            StatusLine.Text = "Closing RenvaZa…";
            await Task.Run(MsiInstaller.CloseRunningApp);
        }

        // The engine call blocks until Windows Installer returns, so it runs off the UI thread.
        // The await resumes on the UI thread, so Finish runs there.
        var result = await Task.Run(() => _msi.Install(choices));
        // Cleared before Finish so the done and failed panes can be closed normally.
        _installing = false;
        Finish(result, full);
    }

    /// <summary>
    /// Installer events arrive on a background thread; this hands them to the
    /// UI thread.
    /// </summary>
    void Ui(Action action) => Dispatcher.BeginInvoke(action);

    void SetProgress(double value)
    {
        // Takes a fraction from 0 to 1 and shows a whole percentage: 0.853 becomes 85 on both the
        // bar and the number.
        var pct = Math.Round(value * 100);
        Bar.Value = pct;
        PctNum.Text = pct.ToString("0");
    }

    void OnAction(string message)
    {
        // Actions with no checklist row are ignored. Repair and remove only show the row's label
        // and log the action name; an install also picks its status line from the step.
        var name = InstallMessages.ActionName(message);
        if (InstallMessages.RowFor(_mode, name) is not { } row)
            return;

        SetRow(row);
        if (_mode != SetupMode.Install)
        {
            StatusLine.Text = RowLabel(row) + "…";
            Log(name);
            return;
        }

        // The null-forgiving Value assumes that, in install mode, StepFor knows every action name
        // that RowFor mapped to a row.
        switch (InstallMessages.StepFor(name)!.Value)
        {
            case InstallStep.Copying: StatusLine.Text = "Copying program files…"; break;
            case InstallStep.Shortcuts: StatusLine.Text = "Creating shortcuts…"; break;
            case InstallStep.Service:
                // Once disabled, later close attempts also do nothing, because OnCancelInstall
                // returns early.
                CancelInstall.IsEnabled = false;
                // Installing the service reports no progress of its own, so the
                // bar holds still here.
                _meter.Set(MsiEndFull);
                SetProgress(_meter.Value);
                StatusLine.Text = "Installing Service mode. Answer the Windows permission prompt to continue.";
                Log("InstallServiceMode");
                break;
        }
    }

    string RowLabel(int row) => _rowTexts[row].Text;

    void OnData(string message)
    {
        // Only messages that CopiedFile recognises change the status. Each one shows the file name
        // in bold with its size and adds a matching log line.
        if (InstallMessages.CopiedFile(message) is not { } copied) return;
        StatusLine.Inlines.Clear();
        StatusLine.Inlines.Add("Copying ");
        StatusLine.Inlines.Add(new Run(copied.Name)
        {
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("WInk"),
        });
        StatusLine.Inlines.Add(" · " + InstallMessages.Size(copied.Bytes));
        Log("Copied " + copied.Name + " (" + InstallMessages.Size(copied.Bytes) + ")");
    }

    void OnInfo(string message)
    {
        // Lines without the RenvaZa: marker are dropped.
        if (message is null || message.IndexOf("RenvaZa:", StringComparison.Ordinal) < 0) return;
        // Only the installer's own RenvaZa lines go to the log.
        Log(message.Trim());
        // When the service reports that it started, the checklist moves to the network access row
        // and the bar goes to 93%. That is between the MsiEndFull cap and the 100% that Finish
        // sets.
        if (!InstallMessages.ServiceStarted(message)) return;
        SetRow(4);
        _meter.Set(0.93);
        SetProgress(_meter.Value);
        StatusLine.Text = "Turning on local network access…";
    }

    void Log(string line)
    {
        // Each line is appended, and the box scrolls to the newest line whether or not details are
        // shown.
        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    }

    void OnDetails(object sender, RoutedEventArgs e)
    {
        // Shows or hides the log and flips the arrow and wording on the toggle.
        var show = LogBox.Visibility != Visibility.Visible;
        LogBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        DetailsToggle.Content = show ? "▾  Hide details" : "▸  Show details";
    }

    void OnCancelInstall(object sender, RoutedEventArgs e)
    {
        // The button is disabled before the engine is asked to cancel, so repeated clicks, the
        // close button and OnClosing together send only one request.
        if (!CancelInstall.IsEnabled) return;
        CancelInstall.IsEnabled = false;
        CancelInstall.Content = "Cancelling…";
        _msi.Cancel();
    }

    // ---------------------------------------------------------- maintenance mode

    /// <summary>
    /// Opened when RenvaZa is already there — from Programs and Features, or by
    /// double-clicking the setup file again. It offers Repair and Remove and
    /// runs the chosen one here.
    /// </summary>
    void ShowMaintenance(string note)
    {
        // Repair is offered only when CanRepair accepts the installed product code against the
        // package's; otherwise the pane offers Remove alone.
        var canRepair = InstallMessages.CanRepair(_msi.InstalledCode, _msi.ProductCode);
        _mode = SetupMode.Install;

        // The rail becomes three steps, so the maintenance panes use steps 0, 1 and 2.
        BuildSteps(new[] { canRepair ? "Choose" : "Confirm", "Working", "Done" });
        RailVersion.Text = "Version " + _msi.InstalledVersion;
        CardRepair.Visibility = canRepair ? Visibility.Visible : Visibility.Collapsed;
        MaintTitle.Text = canRepair ? "RenvaZa is already installed" : "Remove RenvaZa";
        MaintSub.Text = canRepair
            ? "Version " + _msi.InstalledVersion + " is on this computer. What do you want to do?"
            : "Version " + _msi.InstalledVersion + " is on this computer.";
        // A null note hides the line; a cancelled run comes back here with a note.
        MaintNote.Text = note ?? "";
        MaintNote.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;
        // Repair is the default when it is possible.
        if (canRepair) CardRepair.IsChecked = true; else CardRemove.IsChecked = true;
        UpdateMaintButton();
        Show(PaneMaint, 0);
        // Focus is queued on the dispatcher so it happens after the pane has become visible.
        Dispatcher.BeginInvoke(new Action(() => MaintGo.Focus()));
    }

    void OnMaintChoice(object sender, RoutedEventArgs e) => UpdateMaintButton();

    void UpdateMaintButton()
    {
        // Checked can fire while the window is still loading.
        if (MaintGo != null)
            MaintGo.Content = CardRemove.IsChecked == true ? "Remove" : "Repair";
    }

    async void OnMaintGo(object sender, RoutedEventArgs e)
    {
        // Follows OnInstall's flow with the maintenance checklist. Removal cannot be cancelled, so
        // its button is disabled from the start.
        var remove = CardRemove.IsChecked == true;
        _mode = remove ? SetupMode.Remove : SetupMode.Repair;
        _installing = true;
        _meter = new ProgressMeter(1);
        BuildChecklist(remove ? RemoveRows : RepairRows);
        SetRow(0);
        SetProgress(0);
        LogBox.Clear();
        CancelInstall.IsEnabled = !remove;
        CancelInstall.Content = "Cancel";
        WorkTitle.Text = remove ? "Removing RenvaZa" : "Repairing RenvaZa";
        InstallSub.Text = remove
            ? "If the RenvaZa Service is installed, Windows asks for permission once."
            : "Putting back missing or damaged files.";
        StatusLine.Text = "Preparing…";
        Show(PaneInstalling, 1);

        if (MsiInstaller.RunningApp().Count > 0)
        {
            StatusLine.Text = "Closing RenvaZa…";
            await Task.Run(MsiInstaller.CloseRunningApp);
        }
        // The chosen engine call runs off the UI thread, and FinishMaintenance runs on it after
        // the await.
        var result = await Task.Run(() => remove ? _msi.Remove() : _msi.Repair());
        _installing = false;
        FinishMaintenance(result, remove);
    }

    void FinishMaintenance(uint result, bool remove)
    {
        // 1602 returns to the choice pane with a note, 0 and 3010 go to the done pane, and any
        // other code goes to the failed pane on rail step 1.
        switch (result)
        {
            case ErrorUserExit: // cancelled midway — back to the choice, nothing lost
                ShowMaintenance("Cancelled. Nothing was changed.");
                break;
            case ErrorSuccess:
            case ErrorRebootRequired:
                _rebootNeeded = result == ErrorRebootRequired;
                SetRow(_rows.Count);
                SetProgress(1);
                // The service state is read after the run, so the summary shows what is on the
                // computer now.
                var maintService = MsiInstaller.Service();
                DoneTitle.Text = remove ? "RenvaZa was removed" : "RenvaZa was repaired";
                var maintSub = remove ? "RenvaZa is no longer on this computer."
                    : "RenvaZa's files and shortcuts are back in place.";
                // After removal, a notice from the engine replaces the standard line when there is
                // one; the restart note is appended after either text.
                if (remove && _msi.Notice != null)
                    maintSub = _msi.Notice;
                if (_rebootNeeded) maintSub += " Restart your computer to finish.";
                DoneSub.Text = maintSub;
                Summary.Children.Clear();
                AddSummary("Version", _msi.InstalledVersion);
                AddServiceSummary(maintService);
                LaunchBox.Visibility = remove ? Visibility.Collapsed : Visibility.Visible;
                // The launch box is shown and checked only after a repair.
                LaunchBox.IsChecked = !remove;
                ShowDonePane(step: 2); // maintenance's own rail; 3 is the full install's
                break;
            default:
                FailTitle.Text = remove ? "RenvaZa wasn't removed" : "RenvaZa wasn't repaired";
                FailText.Text = FailureText(result);
                Show(PaneFailed, 1);
                break;
        }
    }

    /// <summary>
    /// Any state other than Running or Stopped reads as "Not installed".
    /// </summary>
    static string ServiceText(ServiceState service) => service switch
    {
        ServiceState.Running => "Running",
        ServiceState.Stopped => "Installed, turned off",
        _ => "Not installed",
    };

    void Finish(uint result, bool full)
    {
        // A cancel returns to the install type pane, where the note says nothing was installed and
        // the earlier choices are still set.
        if (result == ErrorUserExit) // the user cancelled
        {
            TypeNote.Text = "Setup was cancelled. Nothing was installed.";
            TypeNote.Visibility = Visibility.Visible;
            Show(PaneType, 1);
            return;
        }

        switch (result)
        {
            case ErrorSuccess:
            case ErrorRebootRequired:
                _rebootNeeded = result == ErrorRebootRequired;
                SetRow(_rows.Count);
                SetProgress(1);
                ShowDone(full);
                break;
            default:
                FailText.Text = FailureText(result);
                Show(PaneFailed, 2);
                break;
        }
    }

    string FailureText(uint result)
    {
        // 1618 gets fixed advice. Otherwise the engine's LastError comes first as its own
        // paragraph, if there is one: for 1603 with no LastError the text is "Windows Installer
        // reported error 1603. The log has the details."
        if (result == ErrorAnotherInstall)
            return "Another installation is running on this computer. Wait for it to finish, then try again.";
        var detail = string.IsNullOrWhiteSpace(_msi.LastError) ? "" : _msi.LastError + "\n\n";
        return detail + "Windows Installer reported error " + result + ". The log has the details.";
    }

    void ShowDone(bool full)
    {
        var service = MsiInstaller.Service();
        string subtitle;
        // A Stopped service, or any state other than Running or NotInstalled, counts as installed
        // but turned off. Only a full install with no service explains that the Service mode step
        // did not complete.
        if (service == ServiceState.Running)
            subtitle = "RenvaZa is installed and ready, and Service mode is running.";
        else if (service != ServiceState.NotInstalled)
            subtitle = "RenvaZa is installed and ready, with Service mode turned off.";
        else if (full)
            subtitle = "RenvaZa is installed. Service mode wasn't, because Windows didn't get permission or the install didn't finish. " +
                "The app works normally. You can install Service mode in Settings, under Connection, or by using Admin Access.";
        else
            subtitle = "RenvaZa is installed and ready. Service mode is installed the first time you use Admin Access.";
        if (_rebootNeeded) subtitle += " Restart your computer to finish.";
        DoneSub.Text = subtitle;

        Summary.Children.Clear();
        AddSummary("Install type", full ? "Full install" : "App only");
        // The installed folder is read back with its trailing backslash trimmed; if no folder is
        // found, the folder text from the type pane is shown instead.
        AddSummary("App location", MsiInstaller.InstalledFolder()?.TrimEnd('\\') ?? Folder.Text);
        AddServiceSummary(service);
        AddSummary("Version", _msi.Version);
        ShowDonePane(step: 3);
    }

    /// <summary>
    /// The success check pops in with a slight overshoot when animations are on.
    /// </summary>
    void ShowDonePane(int step)
    {
        // FinishBtn takes focus so Enter closes the wizard.
        Show(PaneDone, step);
        FinishBtn.Focus();

        if (!AnimationsOn) return;
        // Scales from 0.4 to 1 over 450 ms. BackEase with amplitude 0.5 goes slightly past 1
        // before settling, and the same animation drives both axes.
        var ease = new DoubleAnimation(0.4, 1, TimeSpan.FromMilliseconds(450))
            { EasingFunction = new BackEase { Amplitude = 0.5, EasingMode = EasingMode.EaseOut } };
        BigCheckScale.BeginAnimation(ScaleTransform.ScaleXProperty, ease);
        BigCheckScale.BeginAnimation(ScaleTransform.ScaleYProperty, ease);
    }

    void AddServiceSummary(ServiceState service)
    {
        // A running service also shows its folder, so the summary says which copy is running.
        var value = ServiceText(service);
        if (service == ServiceState.Running)
            value += " · " + MsiInstaller.ServiceFolder(); // the answer to "which one is running?"
        AddSummary("Service mode", value);

        if (service != ServiceState.Running) return;

        // A green dot makes "Running" scannable at a glance.
        var row = (DockPanel)Summary.Children[Summary.Children.Count - 1];
        var right = (TextBlock)row.Children[1];
        row.Children.Remove(right);
        var dot = new WinShapes.Ellipse
        {
            Width = 8, Height = 8, Fill = new SolidColorBrush(Color.FromRgb(34, 197, 94)),
            Margin = new Thickness(0, 0, 8, 0),
        };
        row.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Children = { dot, right },
        });
    }

    void AddSummary(string label, string value)
    {
        // Rows after the first get a 6-pixel gap above them.
        var row = new DockPanel
        {
            Margin = new Thickness(0, Summary.Children.Count > 0 ? 6 : 0, 0, 0),
        };
        var l = new TextBlock
        {
            Text = label, FontSize = 12.8,
            Foreground = (Brush)FindResource("WInk2"),
            Margin = new Thickness(0, 0, 12, 0),
        };
        DockPanel.SetDock(l, Dock.Left);
        row.Children.Add(l);
        // As the DockPanel's last child, the value fills the rest of the row, right-aligned, with
        // an ellipsis when cut short and the full text as its tooltip.
        row.Children.Add(new TextBlock
        {
            Text = value, FontSize = 12.8, FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Right,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = value,
        });
        Summary.Children.Add(row);
    }

    void OnFinish(object sender, RoutedEventArgs e)
    {
        // The client is started only when the box is both visible and checked, so after a removal
        // nothing is launched. A failed start still closes the window.
        if (LaunchBox.IsChecked == true && LaunchBox.Visibility == Visibility.Visible)
            if (MsiInstaller.InstalledFolder() is { } folder)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(
                        Path.Combine(folder, "renvaza_client.exe"))
                    {
                        WorkingDirectory = folder, UseShellExecute = true,
                    });
                }
                catch (Win32Exception) { /* still close */ }
            }
        Close();
    }

    void OnOpenLog(object sender, RoutedEventArgs e)
    {
        // UseShellExecute opens the log file in whatever app Windows associates with it.
        try { Process.Start(new ProcessStartInfo(_msi.LogPath) { UseShellExecute = true }); }
        // No app associated with .log (a clean Server image does this).
        catch (Win32Exception) { /* the install result already says what happened */ }
    }
}
