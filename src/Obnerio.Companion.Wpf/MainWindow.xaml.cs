/*
 * Drives a companion session from one window: the user picks a workflow, a connection method (a
 * Wi-Fi or Ethernet adapter, or a USB tablet), the VST3 plug-in and, for the DAW workflow, an
 * insert, then starts and stops the session. A 500 ms timer polls the session, and session change
 * events are queued onto the dispatcher; both end in Update, which recomputes every control's
 * visibility and enabled state from the session snapshot and the helperBusy flag. Separate
 * commands run the backend executable as a helper job with command-line switches to list USB
 * tablets, reset the network identity, import presets or build a compatibility report, and
 * helperBusy keeps each of them from starting while another runs. Closing the window only hides it
 * to the tray; QuitAsync is the one path that stops the timers, disposes the tray icon and
 * session, and shuts the application down.
 */
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Obnerio.Companion.Core;
using WinForms = System.Windows.Forms;

namespace Obnerio.Companion.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// The install root is the application's base directory and all data lives under
    /// LocalApplicationData\Obnerio; the session, every helper job and settings.json all use these
    /// paths.
    /// </summary>
    private readonly CompanionPaths paths = new(
        AppContext.BaseDirectory,
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obnerio"));

    private readonly CompanionSession session;
    private readonly System.Windows.Threading.DispatcherTimer poll;
    private readonly WinForms.NotifyIcon tray;
    private string? plugin;
    private bool quitting;
    /// <summary>
    /// True while a helper job or import is running; every helper command checks it before
    /// starting, and Update uses it to lock the choices and the Start, Reset and Import buttons.
    /// </summary>
    private bool helperBusy;
    /// <summary>
    /// Set only inside Import_Click: the per-import directory handed to the helper as --cancel-dir,
    /// where the transaction reads status and writes cancellation.
    /// </summary>
    private string? importJob;
    private ImportTransaction? importTransaction;
    private readonly System.Windows.Threading.DispatcherTimer importPoll;
    /// <summary>
    /// Holds at most one QR window; its Closed handler sets this back to null, so Qr_Click can open
    /// a new one later.
    /// </summary>
    private QrWindow? qr;

    public MainWindow(string[] args)
    {
        InitializeComponent();
        WindowLayout.FitInitialWorkArea(this);
        Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/Obnerio.png"));
        // The data directory is created through the same PrivateDirectory function the session
        // receives, before the session is constructed.
        WindowsFiles.PrivateDirectory(paths.Data);
        session = new CompanionSession(paths, new BackendLauncher(), WindowsFiles.PrivateDirectory);
        // BeginInvoke queues Update on this window's dispatcher, so the controls are touched on
        // the UI thread whichever thread raises Changed.
        session.Changed += () => _ = Dispatcher.BeginInvoke(Update);

        poll = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500),
        };
        // The poll goes through Run so its errors land in NoticeLabel and Update runs after every
        // poll; the open QR window then refreshes its payload from the new state.
        poll.Tick += async (_, _) =>
        {
            await Run(session.PollAsync);
            qr?.RefreshPayload();
        };
        poll.Start();

        // Started only while an import helper runs; each tick re-reads the import status so the
        // Cancel button is enabled only when cancellation is possible.
        importPoll = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(300),
        };
        importPoll.Tick += (_, _) => ReadImportStatus();

        // The tray icon keeps the application reachable after OnClosing hides the window.
        tray = new WinForms.NotifyIcon
        {
            Text = "Obnerio Companion",
            Icon = SystemIcons.Application,
            Visible = true,
        };
        // Tray events come from Windows Forms, so the handler is queued onto the WPF dispatcher
        // instead of calling Reopen directly.
        tray.DoubleClick += (_, _) => _ = Dispatcher.BeginInvoke(Reopen);

        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("Show Obnerio", null, (_, _) => _ = Dispatcher.BeginInvoke(Reopen));
        menu.Items.Add("Quit…", null, (_, _) => _ = Dispatcher.BeginInvoke(async () => await QuitAsync()));
        tray.ContextMenuStrip = menu;

        Closing += OnClosing;

        try
        {
            // The preference file is read with a 16 KiB cap and must hold a "plugin" string; the
            // filter below only swallows read, access, parse and missing-key errors.
            using var settings = JsonDocument.Parse(Files.ReadBounded(Path.Combine(paths.Data, "settings.json"), 16 * 1024));
            plugin = settings.RootElement.GetProperty("plugin").GetString();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException)
        {
            // A missing or damaged preference only requires a new Browse.
        }

        // The saved choice, possibly null, and the command-line args both go to Select, and its
        // result replaces the saved value.
        plugin = NativePluginDiscovery.Select(plugin, args);
        // Both lists are filled before the first Update, so Start's enabled state already reflects
        // the adapter and insert selections.
        RefreshNetwork();
        RefreshInserts();
        Update();
    }

    private void Reopen()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private Workflow Workflow => DawChoice.IsChecked == true ? Workflow.Daw : Workflow.Standalone;

    private ConnectionMethod Method => UsbMethodChoice.IsChecked == true ? ConnectionMethod.Usb : ConnectionMethod.Wifi;

    /// <summary>
    /// These properties re-run discovery or file checks each time they are read, and Update reads
    /// them several times per call.
    /// </summary>
    private bool PluginExists => NativePluginDiscovery.IsInstalled(plugin);

    private string? NativeResources => NativePluginDiscovery.FindResources();

    private bool BackendAndEngineExist => File.Exists(paths.Backend) && File.Exists(paths.Engine);

    private void Update()
    {
        var snapshot = session.State;
        // Once the session is ready to pair, the setup panels collapse and a one-line summary
        // takes their place.
        var active = snapshot.Phase == Phase.ReadyToPair;
        WorkflowSetup.Visibility = NetworkSetup.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        SessionSummary.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        SessionSummary.Text = (Workflow == Workflow.Standalone ? "Standalone" : "DAW") +
            (Method == ConnectionMethod.Usb ?
                (UsbDeviceChoice.SelectedItem is UsbDevice cable ? " · USB: " + cable.Label : " · USB") :
                (NetworkChoice.SelectedItem is Adapter selectedAdapter ? " · " + selectedAdapter.Name : ""));
        PairingGroup.Header = active ? "Connect your tablet" : "3. Start and pair your tablet";
        StatusLabel.Text = snapshot.Error == null ? snapshot.Phase.ToString() : $"{snapshot.Phase}: {snapshot.Error}";
        CodeLabel.Text = snapshot.Connection?.PairingCode ?? "";
        NativeStatus.Text = PluginExists
            ? "Installed Native selected. Obnerio enables editing when the loaded Windows build and content match its supported profile."
            : "Helix Stadium Native was not found. Install and activate it separately from Line 6, then choose its VST3 plug-in.";
        // The checks run in order and each one overwrites NativeStatus, so a missing backend or
        // engine hides the missing-resources text, which in turn hides the plug-in text.
        if (PluginExists && NativeResources is null)
        {
            NativeStatus.Text = "Native’s installed model content was not found. Reinstall Native before starting Companion.";
        }
        if (!BackendAndEngineExist)
        {
            NativeStatus.Text = "The Windows companion is missing its backend or audio engine. Install the complete preview package.";
        }
        // Every choice control is locked at once while a session is active or a helper runs, so
        // the options passed to StartAsync cannot change underneath it.
        StandaloneChoice.IsEnabled = DawChoice.IsEnabled = NetworkMethodChoice.IsEnabled = UsbMethodChoice.IsEnabled =
            NetworkChoice.IsEnabled = UsbDeviceChoice.IsEnabled = InsertChoice.IsEnabled =
            !snapshot.Active && !helperBusy;
        // Start needs no active session or helper, the backend, engine, plug-in and its resources
        // present, a device or adapter for the chosen method, and an insert when the workflow is
        // DAW.
        StartButton.IsEnabled = !snapshot.Active && !helperBusy && BackendAndEngineExist && PluginExists &&
            NativeResources is not null &&
            (Method == ConnectionMethod.Usb ? UsbDeviceChoice.SelectedItem is UsbDevice :
                NetworkChoice.SelectedItem is Adapter) &&
            (Workflow != Workflow.Daw || InsertChoice.SelectedItem is Insert);
        StopButton.IsEnabled = snapshot.Active && !snapshot.Busy;
        EditorButton.IsEnabled = snapshot.Phase == Phase.ReadyToPair && !helperBusy;
        // Manual pairing (QR, copy, menu) is offered only for Wi-Fi while ready to pair; "!= true"
        // also allows it when the connection is null or does not report USB available.
        var manualAvailable = snapshot.Phase == Phase.ReadyToPair && !helperBusy &&
            snapshot.Connection?.UsbAvailable != true && Method == ConnectionMethod.Wifi;
        QrButton.IsEnabled = CopyButton.IsEnabled = PairingMenu.IsEnabled = manualAvailable;
        QrButton.Visibility = CopyButton.Visibility = Method == ConnectionMethod.Usb
            ? Visibility.Collapsed
            : Visibility.Visible;
        PairingHelp.Text = Method == ConnectionMethod.Usb
            ? "On the selected tablet, choose USB cable in Obnerio and enter this six-digit code."
            : "Use the six-digit code if you connect manually.";
        ResetButton.IsEnabled = !snapshot.Active && !helperBusy && BackendAndEngineExist;
        ImportButton.IsEnabled = !helperBusy && BackendAndEngineExist;
        CompatibilityReportMenu.IsEnabled = !helperBusy && BackendAndEngineExist && !string.IsNullOrWhiteSpace(plugin);
        // Closing the QR window whenever the session is not active also clears the qr field
        // through its Closed handler.
        if (!snapshot.Active) qr?.Close();
    }

    // XAML event handlers are intentionally void. Exceptions from the awaited
    // command are observed here so the shell cannot leave them unobserved.
    private async Task Run(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or JsonException or
            System.ComponentModel.Win32Exception or UnauthorizedAccessException or ArgumentException)
        {
            NoticeLabel.Text = error.Message;
        }
        // Update runs after both success and a handled error; exception types outside the filter
        // propagate past Run.
        Update();
    }

    private void Workflow_Changed(object sender, RoutedEventArgs e)
    {
        // WPF can raise these handlers during InitializeComponent before later named controls or
        // the session are assigned, so each one returns early until they exist.
        if (WorkflowHelp is null) return;
        DawSetup.Visibility = Workflow == Workflow.Daw ? Visibility.Visible : Visibility.Collapsed;
        WorkflowHelp.Text = Workflow == Workflow.Standalone
            ? "No DAW needed. Choose your audio interface in Obnerio’s Settings on the tablet after connecting."
            : "Your DAW owns audio and project saving. Stopping Companion disconnects the tablet while your DAW keeps running.";
        if (session is not null) Update();
    }

    private async void Connection_Changed(object sender, RoutedEventArgs e)
    {
        if (UsbFields is null) return;
        UsbFields.Visibility = Method == ConnectionMethod.Usb ? Visibility.Visible : Visibility.Collapsed;
        NetworkFields.Visibility = Method == ConnectionMethod.Wifi ? Visibility.Visible : Visibility.Collapsed;
        if (session is null) return;
        Update();
        // The first switch to USB lists devices once; later lists come only from the refresh
        // button.
        if (Method == ConnectionMethod.Usb && UsbDeviceChoice.ItemsSource is null)
            await Run(RefreshUsbAsync);
    }

    private void UsbDevice_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (session is not null) Update();
    }

    private async void RefreshUsb_Click(object sender, RoutedEventArgs e) => await Run(RefreshUsbAsync);

    private async Task RefreshUsbAsync()
    {
        // Returns silently here; the caller's controls are already disabled in these states.
        if (session.State.Active || helperBusy || !BackendAndEngineExist) return;
        helperBusy = true;
        Update();
        // The previously selected device ID is kept so the same tablet stays selected if it is
        // still listed after the refresh.
        var selected = (UsbDeviceChoice.SelectedItem as UsbDevice)?.Id;
        var devices = new List<UsbDevice>();
        var errors = new List<string>();
        try
        {
            // Apple and Android devices are listed by two separate helper runs, each limited to 12
            // seconds; a failure of one adds an error line and the other still runs.
            foreach (var (kind, argument, label) in new[]
            {
                (UsbKind.AppleMobileDevice, "--desktop-list-usb", "iPhone/iPad"),
                (UsbKind.AndroidAdb, "--desktop-list-android-usb", "Android"),
            })
            {
                try
                {
                    using var helper = new HelperJob(paths.Backend, [argument], paths.Data);
                    var result = await helper.CompleteAsync(TimeSpan.FromSeconds(12));
                    if (result.ExitCode != 0)
                    {
                        errors.Add($"{label} cable service is unavailable.");
                        continue;
                    }
                    devices.AddRange(UsbDevices.Parse(result.Output, kind));
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or
                    InvalidOperationException or JsonException or TimeoutException)
                {
                    errors.Add($"{label} cable service is unavailable.");
                }
            }
            UsbDeviceChoice.ItemsSource = devices;
            UsbDeviceChoice.SelectedItem = devices.FirstOrDefault(d => d.Id == selected);
            // Any found device takes priority over errors: if the Apple listing fails but one
            // Android tablet is found, the user sees only "Choose the tablet…".
            UsbStatus.Text = devices.Count > 0
                ? "Choose the tablet connected by cable, then start Companion."
                : errors.Count > 0
                    ? string.Join(" ", errors) + " Connect a tablet and refresh."
                    : "No connected and authorized USB tablet was found. Connect one and refresh.";
        }
        finally
        {
            // The flag is cleared in finally so an escaping exception still unlocks the window;
            // Run then calls Update again.
            helperBusy = false;
            Update();
        }
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        await Run(async () =>
        {
            // The same conditions Update used are rechecked here, so a click arriving after the
            // state changed does nothing.
            if (helperBusy || StartButton.IsEnabled == false) return;
            NoticeLabel.Text = "";
            var cable = UsbDeviceChoice.SelectedItem as UsbDevice;
            // Wi-Fi sends the adapter address and no USB fields; USB sends the cable's kind and ID
            // plus a free loopback port and no address; the insert directory is null when none is
            // selected.
            await session.StartAsync(new StartOptions(Workflow, plugin,
                (InsertChoice.SelectedItem as Insert)?.Directory,
                Method == ConnectionMethod.Wifi ? (NetworkChoice.SelectedItem as Adapter)?.Address : null,
                NativeResources,
                Method,
                Method == ConnectionMethod.Usb ? cable?.Kind : null,
                Method == ConnectionMethod.Usb ? cable?.Id : null,
                Method == ConnectionMethod.Usb ? UsbDevices.FreeLoopbackPort() : null));
        });
    }

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        await Run(async () =>
        {
            if (session.State.Active == false) return;
            // Only the standalone workflow asks for confirmation before stopping, because stopping
            // ends its audio.
            if (Workflow == Workflow.Standalone &&
                MessageBox.Show(this, "This stops standalone audio. Save your preset first.",
                    "Stop Companion?", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;
            // A normal stop is tried first; only if it returns false and the user answers Yes is
            // StopAsync called again with force set.
            if (await session.StopAsync() == false &&
                MessageBox.Show(this, "The companion did not stop. Force Stop may lose unsaved standalone work. Your DAW will keep running.",
                    "Force Stop?", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                await session.StopAsync(true);
        });
    }

    private void ChooseNative_Click(object sender, RoutedEventArgs e)
    {
        if (session.State.Active || helperBusy) return;
        var picker = new OpenFileDialog
        {
            Title = "Choose the installed Helix Stadium Native VST3 file",
            Filter = "VST3 plug-ins (*.vst3)|*.vst3",
            Multiselect = false,
        };
        if (picker.ShowDialog(this) != true) return;
        SaveNativeChoice(picker.FileName);
    }

    /// <summary>
    /// A VST3 plug-in can be a single file or a bundle folder, so both pickers lead to
    /// SaveNativeChoice.
    /// </summary>
    private void ChooseNativeBundle_Click(object sender, RoutedEventArgs e)
    {
        if (session.State.Active || helperBusy) return;
        var picker = new OpenFolderDialog
        {
            Title = "Choose the installed Helix Stadium Native .vst3 bundle",
            Multiselect = false,
        };
        if (picker.ShowDialog(this) != true) return;
        SaveNativeChoice(picker.FolderName);
    }

    private void SaveNativeChoice(string choice)
    {
        // A choice that fails the installed check leaves the current plug-in and settings.json
        // unchanged.
        if (!NativePluginDiscovery.IsInstalled(choice))
        {
            NoticeLabel.Text = "Choose the installed Helix Stadium Native .vst3 file or bundle. Helix Native is a different product.";
            return;
        }
        plugin = choice;
        // The file is rewritten as {"plugin": …}, the exact shape the constructor reads back.
        Files.AtomicJson(Path.Combine(paths.Data, "settings.json"), new { plugin });
        Update();
    }

    private void RefreshNetwork()
    {
        if (session?.State.Active == true) return;
        var previous = (NetworkChoice.SelectedItem as Adapter)?.Address;
        var addresses = new List<Adapter>();
        // Only interfaces that are up and are not PPP, loopback or tunnel types are considered.
        foreach (var network in NetworkInterface.GetAllNetworkInterfaces()
            .Where(network => network.OperationalStatus == OperationalStatus.Up &&
                network.NetworkInterfaceType is not NetworkInterfaceType.Ppp
                    and not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel))
        {
            // Each IPv4 address that is neither loopback nor link-local (169.254.x.x) becomes its
            // own entry, so an interface with two addresses appears twice.
            foreach (var address in network.GetIPProperties().UnicastAddresses.Select(a => a.Address)
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork &&
                    !IPAddress.IsLoopback(address) && !address.ToString().StartsWith("169.254.", StringComparison.Ordinal)))
                addresses.Add(new Adapter($"{network.Name} — {address}", address.ToString()));
        }
        NetworkChoice.ItemsSource = addresses;
        // The previous address stays selected if still present; otherwise a lone entry is picked,
        // and with two or more none is selected, which keeps Start disabled until the user
        // chooses.
        NetworkChoice.SelectedItem = addresses.FirstOrDefault(a => a.Address == previous) ??
            (addresses.Count == 1 ? addresses[0] : null);
        if (addresses.Count == 0) NoticeLabel.Text = "Connect this PC to Wi-Fi or Ethernet, then refresh the adapter list.";
    }

    private void RefreshInserts()
    {
        if (session.State.Active) return;
        // If reading the inserts fails, the previous list stays in place and only the notice
        // changes.
        try { InsertChoice.ItemsSource = InsertDiscovery.Find(paths.WrapperInstances); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            NoticeLabel.Text = "The insert list could not be read safely. Restart your Obnerio insert in your DAW.";
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshInserts();
        Update();
    }

    private void RefreshNetwork_Click(object sender, RoutedEventArgs e)
    {
        RefreshNetwork();
        Update();
    }

    private void Editor_Click(object sender, RoutedEventArgs e)
    {
        try { session.ShowEditor(); }
        catch (InvalidOperationException error) { NoticeLabel.Text = error.Message; }
    }

    private void Qr_Click(object sender, RoutedEventArgs e)
    {
        // QR pairing is offered only for Wi-Fi while ready to pair; a second click brings the
        // existing window forward instead of opening another.
        if (session.State.Phase != Phase.ReadyToPair || Method == ConnectionMethod.Usb) return;
        if (qr != null)
        {
            qr.Activate();
            return;
        }
        qr = new QrWindow(session) { Owner = this };
        qr.Closed += (_, _) => qr = null;
        qr.Show();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The copied text leaves out the token, so the tablet still needs the six-digit code.
            System.Windows.Clipboard.SetText(session.ConnectionDetails(includeToken: false));
            NoticeLabel.Text = "Copied. Paste into Obnerio on your own tablet, then enter the six-digit code.";
        }
        catch (Exception error) { NoticeLabel.Text = error.Message; }
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        await Run(async () =>
        {
            // The same message is shown when a helper is busy or the backend or engine is missing.
            if (session.State.Active || helperBusy || !BackendAndEngineExist)
            {
                NoticeLabel.Text = "Stop Companion before resetting Wi-Fi pairing.";
                return;
            }
            if (MessageBox.Show(this, "Every tablet must scan this PC’s new QR code before connecting again. Presets and Native settings stay in place.",
                "Reset Wi-Fi pairing?", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;

            helperBusy = true;
            Update();
            try
            {
                // The helper receives the identity file path and reports its result as JSON on its
                // output.
                using var helper = new HelperJob(paths.Backend,
                    ["--desktop-reset-network-identity", paths.Identity], paths.Data);
                var result = await helper.CompleteAsync();
                // The output is parsed whatever the exit code: success needs exit code 0 and
                // "reset" true; otherwise the helper's "error" text is shown, or a fallback when
                // it has none.
                using var document = JsonDocument.Parse(result.Output);
                NoticeLabel.Text = result.ExitCode == 0 && document.RootElement.GetProperty("reset").GetBoolean()
                    ? "Wi-Fi pairing reset. Start Companion and scan the new QR code on every tablet."
                    : document.RootElement.TryGetProperty("error", out var error)
                        ? error.GetString()
                        : "Wi-Fi pairing could not be reset. Close other Obnerio hosts and try again.";
            }
            finally { helperBusy = false; }
        });
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        await Run(async () =>
        {
            if (helperBusy || !BackendAndEngineExist) return;
            var picker = new OpenFileDialog
            {
                Title = "Import Native presets",
                Filter = "Native presets (*.hsp)|*.hsp",
                Multiselect = true,
            };
            if (picker.ShowDialog(this) != true) return;
            // Between 1 and 128 files are accepted; more leave the import unstarted with a notice.
            if (picker.FileNames.Length is < 1 or > 128)
            {
                NoticeLabel.Text = "Choose up to 128 Native presets.";
                return;
            }
            helperBusy = true;
            importTransaction = null;
            try
            {
                // Each import gets its own directory named by a 32-digit hex GUID under
                // Companion\Import Jobs, so concurrent or leftover jobs never share a cancel
                // directory.
                importJob = Path.Combine(paths.Data, "Companion", "Import Jobs", Guid.NewGuid().ToString("N"));
                WindowsFiles.PrivateDirectory(importJob);
                importTransaction = new ImportTransaction(importJob);
                CancelImportButton.Visibility = Visibility.Visible;
                // The Cancel button shows at once but stays disabled until a status read reports
                // that cancellation is possible.
                CancelImportButton.IsEnabled = false;
                Update();
                // The helper gets the library path, the cancel directory and then every chosen
                // file in picker order.
                using var helper = new HelperJob(paths.Backend, ["--desktop-import-presets", paths.Library,
                    "--cancel-dir", importJob, ..picker.FileNames], paths.Data);
                importPoll.Start();
                NoticeLabel.Text = "Importing presets. Keep Companion open until the import finishes or cancellation is confirmed.";
                var result = await helper.CompleteAsync();
                var completion = importTransaction.Completed(result);
                // Anything other than a confirmed success or cancellation is reported as
                // unconfirmed rather than assumed either way.
                NoticeLabel.Text = completion.Outcome switch
                {
                    ImportOutcome.Succeeded => $"Imported {completion.Count} presets. Refresh Library on your tablet.",
                    ImportOutcome.Cancelled => "Import cancelled. The batch was rolled back.",
                    _ => "The import outcome is unconfirmed. Refresh the tablet library and check Diagnostics before retrying. Cancellation has not been assumed.",
                };
            }
            finally
            {
                // The status timer stops before the transaction is cleared, and ReadImportStatus
                // also returns once it is null.
                importPoll.Stop();
                helperBusy = false;
                importJob = null;
                importTransaction = null;
                CancelImportButton.Visibility = Visibility.Collapsed;
            }
        });
    }

    private async void CompatibilityReport_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        if (helperBusy || !BackendAndEngineExist || string.IsNullOrWhiteSpace(plugin))
        {
            NoticeLabel.Text = "Choose Native before saving its compatibility report.";
            return;
        }
        var picker = new SaveFileDialog
        {
            Title = "Save Windows compatibility report",
            Filter = "JSON report (*.json)|*.json",
            DefaultExt = ".json",
            AddExtension = true,
            FileName = "Obnerio-Windows-Compatibility.json",
            OverwritePrompt = true,
        };
        if (picker.ShowDialog(this) != true) return;
        helperBusy = true;
        Update();
        try
        {
            using var helper = new HelperJob(paths.Backend,
                CompatibilityReport.Arguments(plugin!, NativeResources), paths.Data);
            var result = await helper.CompleteAsync();
            var report = CompatibilityReport.Parse(result);
            // The report is written as UTF-8 without a byte-order mark.
            await File.WriteAllTextAsync(picker.FileName, report.Json, new UTF8Encoding(false));
            // With the identity available, a version of "1.2" yields "Report saved for Native 1.2.
            // Start Companion…"; a null version drops the "for Native" part.
            NoticeLabel.Text = report.IdentityAvailable
                ? "Report saved" + (report.Version == null ? "" : " for Native " + report.Version) +
                    ". Start Companion to check the loaded build and available controls."
                : "Report saved. Native’s identity was unavailable or incomplete. Check its installation before starting Companion.";
        }
        finally { helperBusy = false; }
    });

    private void ReadImportStatus()
    {
        if (importTransaction is null) return;
        try
        {
            importTransaction.Refresh();
            CancelImportButton.IsEnabled = importTransaction.CanCancel;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or
            KeyNotFoundException or InvalidOperationException)
        {
            // A failed status read disables Cancel until a later tick reads the status
            // successfully.
            CancelImportButton.IsEnabled = false;
        }
    }

    private void CancelImport_Click(object sender, RoutedEventArgs e)
    {
        if (importTransaction is null || !importTransaction.CanCancel) return;
        try
        {
            importTransaction.Cancel();
            // Cancel is disabled after a delivered request so it cannot be sent twice; the outcome
            // arrives when the helper finishes.
            CancelImportButton.IsEnabled = false;
            NoticeLabel.Text = "Cancellation requested. Waiting for rollback to finish…";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            NoticeLabel.Text = "Cancellation was not delivered. The import is still running; keep Companion open.";
        }
    }

    private void Install_Click(object sender, RoutedEventArgs e)
    {
        if (session.State.Active || helperBusy)
        {
            NoticeLabel.Text = "Stop Companion before installing the DAW plug-in.";
            return;
        }
        try
        {
            // The installer gets this window, and its errors are shown as the notice text.
            PluginInstaller.Install(paths.Wrapper, paths.Data, this);
            NoticeLabel.Text = "Obnerio’s plug-in is installed for this Windows account. Reopen your DAW, add the shown VST3 folder if needed and rescan plug-ins.";
        }
        catch (Exception error) { NoticeLabel.Text = error.Message; }
    }

    /// <summary>
    /// Shell execution opens folders in Explorer, web addresses in the default browser and files in
    /// their associated application.
    /// </summary>
    private static void Open(string target) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });

    private void Library_Click(object sender, RoutedEventArgs e)
    {
        // The library directory is created first so opening it cannot fail because it does not
        // exist yet.
        WindowsFiles.PrivateDirectory(paths.Library);
        Open(paths.Library);
    }

    /// <summary>
    /// Opens the current run's directory when a session has one, otherwise the data directory.
    /// </summary>
    private void Diagnostics_Click(object sender, RoutedEventArgs e) => Open(session.State.RunDirectory ?? paths.Data);

    /// <summary>
    /// Opens the plug-in vendor's download page in the default browser.
    /// </summary>
    private void Download_Click(object sender, RoutedEventArgs e) => Open("https://line6.com/software/");

    private void Help_Click(object sender, RoutedEventArgs e) => Open(Path.Combine(paths.Install, "SETUP.txt"));

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Unless a quit is in progress, closing is cancelled and the window only hides, leaving
        // the session and timers running behind the tray icon.
        if (quitting) return;
        e.Cancel = true;
        Hide();
    }

    private async void Quit_Click(object sender, RoutedEventArgs e) => await QuitAsync();

    private async Task QuitAsync()
    {
        // A quit is refused while a helper or import runs, and the window reopens to show why.
        if (helperBusy)
        {
            MessageBox.Show(this, "Wait for the helper to finish. For an import, use Cancel Import and wait for confirmed rollback.", "Companion is busy");
            Reopen();
            return;
        }
        if (session.State.Active)
        {
            if (MessageBox.Show(this, Workflow == Workflow.Standalone
                ? "Quit stops standalone audio. Save your preset first."
                : "Quit disconnects tablet control. Your DAW keeps running.", "Quit Obnerio?",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            // If a normal stop fails the application stays open; forcing a stop is left to Stop
            // Companion.
            if (!await session.StopAsync())
            {
                NoticeLabel.Text = "Companion is still running. Use Stop Companion to wait or explicitly Force Stop.";
                Reopen();
                return;
            }
        }
        // Setting quitting first lets OnClosing allow the window to close during Shutdown; the
        // timers stop before the session is disposed so no tick polls a disposed session.
        quitting = true;
        poll.Stop();
        importPoll.Stop();
        qr?.Close();
        tray.Dispose();
        session.Dispose();
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Name is the display label combining interface name and address; Address is the IPv4 string
    /// passed in StartOptions and matched when the list is refreshed.
    /// </summary>
    private sealed record Adapter(string Name, string Address);
}
