/*
 * Builds the RosterScan main window: its tabs for devices, findings, software, changes, scan
 * setup, license and about, and a tray icon that keeps the app running between scans. Scans start
 * from the Scan now button, the tray menu or a one-minute timer, and all go through ScanAsync,
 * which runs the service off the UI thread and then replaces the inventory, findings and change
 * lists held in fields. RefreshAll rebuilds every list and the status text from those fields and
 * the settings, so it runs after each load, scan, removal or license change. The paid edition
 * loads and keeps data on disk, while the free edition starts empty on each run.
 */
using System.Diagnostics;
using RosterScan.Core.Config;
using RosterScan.Core.Engine;
using RosterScan.Core.Licensing;
using RosterScan.Core.Model;
using RosterScan.Core.Net;
using RosterScan.Core.Reporting;
using RosterScan.Core.Updates;

namespace RosterScan.UI;

/// <summary>
/// The window is also the tray app. Closing it can hide it instead of exiting, so the timer keeps
/// running scheduled scans.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Owns the scanner, the on-disk store and the end-of-support catalog used by every scan, load,
    /// removal and report.
    /// </summary>
    private readonly ScanService _service;
    /// <summary>
    /// Loaded once at construction. SaveSetup changes this same instance and writes it back, so
    /// scans read the latest saved values.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// These three are replaced as a whole after a scan or load and never edited in place. Input
    /// and RefreshAll read whatever they currently hold.
    /// </summary>
    private Inventory _inventory;
    private List<Finding> _findings;
    private List<Change> _changes;
    /// <summary>
    /// Created fresh for each scan. Cancel and closing the form signal it, and it stays set after
    /// the scan ends.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Re-entrancy guard shared by the button, the tray menu and the timer, so only one scan runs
    /// at a time.
    /// </summary>
    private bool _scanning;
    /// <summary>
    /// Set when any scan starts, manual or scheduled. MinValue lets the first scheduled tick pass
    /// the 30-minute check.
    /// </summary>
    private DateTime _lastScanStart = DateTime.MinValue;

    private readonly TabControl _tabs;
    private readonly Label _status;
    private readonly ProgressBar _progress;
    private readonly FlowLayoutPanel _updates;
    private readonly Button _scanButton, _cancelButton;
    private readonly TextBox _filter;
    private readonly ComboBox _kindPick;
    private readonly ListView _devices;
    private readonly TextBox _detail;
    private readonly ListView _findingsList, _softwareList, _changesList;
    private readonly TextBox _ranges;
    private readonly CheckBox _useAd;
    private readonly TextBox _domain, _winUser, _winPassword;
    private readonly CheckBox _readWmi, _useSnmp;
    private readonly TextBox _community;
    private readonly CheckBox _scheduled;
    private readonly NotifyIcon _tray;
    private readonly System.Windows.Forms.Timer _schedule;
    private readonly UpdateNoticeModel _updateModel;
    /// <summary>
    /// Set only by the tray Exit item. It tells OnFormClosing to really close instead of hiding to
    /// the tray.
    /// </summary>
    private bool _reallyExit;
    private SOLMEVIO.Tools.LicensingUI.LicensePanel _licensePanel;

    public MainForm()
    {
        _service = ScanService.CreateDefault();
        _settings = SettingsStore.Load();
        _inventory = new Inventory();
        _findings = [];
        _changes = [];
        _tabs = new TabControl { Dock = DockStyle.Fill };
        _status = new Label { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8, 6, 8, 6) };
        _progress = new ProgressBar { Dock = DockStyle.Bottom, Style = ProgressBarStyle.Marquee, Visible = false, Height = 6 };
        _updates = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false, Padding = new Padding(8, 4, 8, 4) };
        _scanButton = new Button { Text = "Scan now", AutoSize = true };
        _cancelButton = new Button { Text = "Cancel", AutoSize = true, Enabled = false };
        _filter = new TextBox { Width = 220, PlaceholderText = "Search name, IP, OS, serial..." };
        _kindPick = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        _devices = NewList();
        _detail = new TextBox { Dock = DockStyle.Bottom, Height = 150, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9) };
        _findingsList = NewList();
        _softwareList = NewList();
        _changesList = NewList();
        _ranges = new TextBox { Multiline = true, Height = 80, Width = 420, ScrollBars = ScrollBars.Vertical };
        _useAd = new CheckBox { Text = "Also list Active Directory computers (beta)", AutoSize = true };
        _domain = new TextBox { Width = 260, PlaceholderText = "domain (empty = this computer's domain)" };
        _winUser = new TextBox { Width = 260, PlaceholderText = @"DOMAIN\user (empty = the user running RosterScan)" };
        _winPassword = new TextBox { Width = 260, UseSystemPasswordChar = true, PlaceholderText = "password (empty = keep the saved one)" };
        _readWmi = new CheckBox { Text = "Read hardware and installed software from Windows computers (WMI)", AutoSize = true };
        _useSnmp = new CheckBox { Text = "Ask printers and switches over SNMP (beta)", AutoSize = true };
        _community = new TextBox { Width = 260, UseSystemPasswordChar = true, PlaceholderText = "SNMP community (empty = keep the saved one)" };
        _scheduled = new CheckBox { Text = "Scan every 24 hours while RosterScan runs (trial or license)", AutoSize = true };
        _tray = new NotifyIcon { Text = "RosterScan", Visible = true };
        // Ticks every 60,000 ms (one minute). The tick only checks whether a scan is due, and
        // ScheduledTickAsync decides the real cadence.
        _schedule = new System.Windows.Forms.Timer { Interval = 60_000 };
        _updateModel = UpdateNoticeModel.ForProduct(AppInfo.Version);

        Text = "RosterScan - network inventory";
        // Uses the executable's own icon. BuildTray later copies it to the tray icon.
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath)!;
        AutoScaleMode = AutoScaleMode.Dpi;
        SOLMEVIO.Tools.WinFormsKit.ScreenFit.Init(this, new Size(1100, 700), new Size(800, 540),
            SOLMEVIO.Tools.WinFormsKit.ScreenFit.CursorTarget);
        BuildDevicesTab();
        BuildListTab("Needs attention", _findingsList, ["Severity", "Device", "Finding", "Detail"], [80, 180, 260, 520]);
        BuildListTab("Software", _softwareList, ["Software", "Publisher", "Devices", "Versions"], [420, 260, 80, 80]);
        BuildListTab("Changes", _changesList, ["When (UTC)", "Change", "Device", "Detail"], [140, 120, 200, 520]);
        BuildSetupTab();
        BuildLicenseTab();
        BuildAboutTab();

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 6, 8, 2) };
        var csv = new Button { Text = "Export CSV...", AutoSize = true };
        var html = new Button { Text = "Save HTML report...", AutoSize = true };
        var pdf = new Button { Text = "Save PDF report...", AutoSize = true };
        bottom.Controls.AddRange([_scanButton, _cancelButton, csv, html, pdf]);
        // The tray menu's Scan now item also calls ScanAsync with scheduled set to false, so it
        // gets the same user-facing messages as this button.
        _scanButton.Click += async (_, _) => await ScanAsync(scheduled: false);
        _cancelButton.Click += (_, _) => _cts?.Cancel();
        // Each export passes a writer that builds the report from a fresh Input snapshot, and
        // Export handles the dialog and file errors.
        csv.Click += (_, _) => Export("CSV file|*.csv", "inventory.csv",
            path => File.WriteAllText(path, Reports.BuildCsv(Input())));
        html.Click += (_, _) => Export("HTML file|*.html", "inventory-report.html",
            path => File.WriteAllText(path, Reports.BuildHtml(Input())));
        pdf.Click += (_, _) =>
        {
            // Paid is read at click time, so a license activated during the session unlocks the
            // PDF without a restart.
            if (!AppLicense.IsPaidEdition)
            {
                MessageBox.Show(this, "The PDF report is part of the free trial and the paid plans. Open the License tab.",
                    "RosterScan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Export("PDF file|*.pdf", "inventory-report.pdf",
                path => File.WriteAllBytes(path, Reports.BuildPdf(Input())));
        };

        var statusBar = new Panel { Dock = DockStyle.Bottom, Height = 30 };
        statusBar.Controls.Add(_status);
        statusBar.Controls.Add(_progress);

        // The fill control is added first so it takes whatever space the docked panels added after
        // it leave free.
        Controls.Add(_tabs);
        Controls.Add(_updates);
        Controls.Add(bottom);
        Controls.Add(statusBar);

        BuildTray();
        _schedule.Tick += async (_, _) => await ScheduledTickAsync();
        _schedule.Start();
        // BeginInvoke queues RefreshAll on the UI thread, so the handler works whichever thread
        // raises the event.
        AppLicense.LicenseChanged += () => BeginInvoke(RefreshAll);
        // Order matters here. Saved data must load before the first RefreshAll shows it. The
        // update check and license revalidation run one after the other, and revalidation
        // refreshes the view again when it finishes.
        Load += async (_, _) =>
        {
            LoadFromDisk();
            RefreshAll();
            await CheckForUpdateAsync();
            await RevalidateAsync();
        };
        SOLMEVIO.Tools.WinFormsKit.ThemeManager.Attach(this);
        FormClosing += OnFormClosing;
    }

    /// <summary>
    /// Read live on every use rather than cached, so license changes take effect at once.
    /// </summary>
    private static bool Paid => AppLicense.IsPaidEdition;

    /// <summary>
    /// Bundles the current lists and catalog for the report builders. It refers to the fields as
    /// they are at the moment of the call.
    /// </summary>
    private ReportInput Input() => new() { Devices = _inventory.Devices, Findings = _findings, Changes = _changes, Catalog = _service.Catalog };

    private static ListView NewList() => new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = false
    };

    // ---------------------------------------------------------------- Devices

    private void BuildDevicesTab()
    {
        var tab = new TabPage("Devices");
        // The column order here must match the cell order built in FillDevices.
        foreach (var (title, width) in new[] { ("Name", 170), ("IP", 110), ("Kind", 90), ("Operating system / description", 250), ("End of support", 95), ("Make and model", 190), ("Serial", 120), ("Last seen", 110) })
            _devices.Columns.Add(title, width);
        // Index 0 is the "no filter" entry. The remaining items are the enum names, which
        // FillDevices parses back into DeviceKind values.
        _kindPick.Items.Add("All kinds");
        foreach (var k in Enum.GetValues<DeviceKind>())
            _kindPick.Items.Add(k.ToString());
        _kindPick.SelectedIndex = 0;
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
        var remove = new Button { Text = "Remove from inventory", AutoSize = true };
        remove.Click += (_, _) => RemoveSelected();
        toolbar.Controls.AddRange([_filter, _kindPick, remove]);
        _filter.TextChanged += (_, _) => FillDevices();
        _kindPick.SelectedIndexChanged += (_, _) => FillDevices();
        _devices.SelectedIndexChanged += (_, _) => ShowDetail();
        // The fill list is added before the bottom detail box and the top toolbar, so it gets the
        // space between them.
        tab.Controls.Add(_devices);
        tab.Controls.Add(_detail);
        tab.Controls.Add(toolbar);
        _tabs.TabPages.Add(tab);
    }

    /// <summary>
    /// headers and widths are parallel arrays, and widths needs at least as many entries as
    /// headers.
    /// </summary>
    private void BuildListTab(string title, ListView list, string[] headers, int[] widths)
    {
        var tab = new TabPage(title);
        for (var i = 0; i < headers.Length; i++)
            list.Columns.Add(headers[i], widths[i]);
        tab.Controls.Add(list);
        _tabs.TabPages.Add(tab);
    }

    // ------------------------------------------------------------ Scan setup

    private void BuildSetupTab()
    {
        var tab = new TabPage("Scan setup") { AutoScroll = true };
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(12)
        };
        var save = new Button { Text = "Save settings", AutoSize = true };
        save.Click += (_, _) => SaveSetup();
        panel.Controls.AddRange(
        [
            Label("Address ranges to scan, one per line: 10.0.0.0/24, 10.0.0.5-10.0.0.40, 10.0.0.5-40 or one address."), _ranges,
            _useAd,
            _domain,
            Label("Account used to read Windows computers. It needs local administrator rights (or WMI remote access) on the computers; a dedicated read-only service account is best. The password is stored encrypted for your Windows user only."),
            _winUser, _winPassword, _readWmi,
            Label("SNMP lets RosterScan identify printers and switches. Use a read-only community string."),
            _useSnmp, _community,
            _scheduled,
            save,
            Label("RosterScan only reads. It never installs anything on a device and never changes one. Windows computers must allow WMI (DCOM, port 135) from this computer.")
        ]);
        tab.Controls.Add(panel);
        _tabs.TabPages.Add(tab);

        // A local helper for wrapping labels. A width cap of 700 with a height of 0 lets AutoSize
        // wrap long text onto more lines.
        Label Label(string t) => new()
        {
            Text = t,
            AutoSize = true,
            MaximumSize = new Size(700, 0),
            Margin = new Padding(0, 8, 0, 2)
        };
    }

    private void BuildLicenseTab()
    {
        var tab = new TabPage("License");
        // The license UI comes from a shared panel wrapped around the app's license core. The text
        // in these options is only what the panel shows to the user.
        _licensePanel = new SOLMEVIO.Tools.LicensingUI.LicensePanel(
            new SOLMEVIO.Tools.LicensingUI.AppLicenseCoreAdapter(AppLicense.Core,
                new SOLMEVIO.Tools.LicensingUI.LicenseScreenOptions
                {
                    MachineNote = "A license covers one site: the RosterScan installation that scans your network. It is bound to the first computer that activates it.",
                    Disclosure =
                        "What RosterScan sends off this computer: to the SOLMEVIO licensing server, when you start a trial, activate a key, or "
                        + "about every 12 hours to confirm the license is still valid: the license key, your email address (trial and "
                        + "activation), a hashed machine id, the product name and version. When RosterScan itself fails, the error (its "
                        + "message and where in the program it happened, with passwords, e-mail addresses and the Windows user name in "
                        + "file paths masked; the error text can still name a device RosterScan was reading) is sent to SOLMEVIO's AutoTicket "
                        + "service (errors.example) so the bug gets fixed; this is always on and cannot be switched off. The update check "
                        + "asks SOLMEVIO's Ratchet service whether a newer version exists (the version number only); an administrator's "
                        + "DisableUpdateChecks policy turns that off. Nothing else leaves this computer: RosterScan connects only to the "
                        + "addresses and the Active Directory domain you give it, reads inventory data (it never changes a device and "
                        + "installs nothing on one), and the inventory, reports, history and saved passwords stay on this computer."
                })) { Dock = DockStyle.Fill };
        // Activating a key or starting a trial in the panel refreshes the status line and the
        // edition-dependent lists.
        _licensePanel.LicenseChanged += (_, _) => RefreshAll();
        tab.Controls.Add(_licensePanel);
        _tabs.TabPages.Add(tab);
    }

    private void BuildAboutTab()
    {
        var tab = new TabPage("About");
        var text = new TextBox
        {
            Text =
                $"RosterScan {AppInfo.Version}\r\n" +
                $"End-of-support data: {_service.Catalog.Version}\r\n\r\n" +
                "RosterScan scans your network without installing anything on your devices "
                + "and lists every computer, server, printer and switch with software and "
                + "end-of-support dates. It only reads.\r\n\r\n" +
                "This report lists what RosterScan could see on the network at the time of the scan. "
                + "A device that was off, firewalled or outside the scanned ranges is not listed, and "
                + "details the scan account could not read are blank. End-of-support dates come from "
                + "Microsoft's published lifecycle; check them before you rely on them.\r\n\r\n"
                + "What RosterScan sends off this computer: to the SOLMEVIO licensing server, when you start "
                + "a trial, activate a key, or about every 12 hours to confirm the license is still valid: "
                + "the license key, your email address (trial and activation), a hashed machine id, the "
                + "product name and version. When RosterScan itself fails, the error (its message and where "
                + "in the program it happened, with passwords, e-mail addresses and the Windows user name "
                + "in file paths masked; the error text can still name a device RosterScan was reading) is "
                + "sent to SOLMEVIO's AutoTicket service (errors.example) so the bug gets fixed; this is always "
                + "on and cannot be switched off. The update check asks SOLMEVIO's Ratchet service whether a "
                + "newer version exists (the version number only); an administrator's DisableUpdateChecks "
                + "policy turns that off. Nothing else leaves this computer: RosterScan connects only to "
                + "the addresses and the Active Directory domain you give it, reads inventory data (it "
                + "never changes a device and installs nothing on one), and the inventory, reports, history "
                + "and saved passwords stay on this computer.\r\n\r\n"
                + "Privacy: https://www.vendor.example/privacy\r\n"
                + "Support: https://support.example/help\r\n\r\n"
                + "(c) Example Vendor, LLC",
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None
        };
        // The checkbox shows the inverse of MessagesOff, and toggling it writes the setting
        // straight back to the update model.
        var messages = new CheckBox { Text = "Show update messages", AutoSize = true, Dock = DockStyle.Bottom, Checked = !_updateModel.MessagesOff, Padding = new Padding(8) };
        messages.CheckedChanged += (_, _) => _updateModel.SetMessages(messages.Checked);
        tab.Controls.Add(text);
        tab.Controls.Add(messages);
        _tabs.TabPages.Add(tab);
    }

    // --------------------------------------------------------------- Loading

    private void LoadFromDisk()
    {
        if (!Paid) return; // free edition remembers nothing between runs
        // Inventory and history come from the store. Findings are not stored: they are rebuilt
        // against the catalog and the current time, so end-of-support findings can change between
        // runs.
        _inventory = _service.Store.LoadInventory();
        _changes = _service.Store.LoadHistory();
        _findings = FindingsEngine.Build(_inventory.Devices, _service.Catalog, _settings, DateTime.UtcNow);
    }

    private void RefreshAll()
    {
        // RefreshAll can arrive through BeginInvoke or after an await, when the window may already
        // be disposed.
        if (IsDisposed) return;
        // Copies the settings back into the setup controls. The password and community boxes are
        // left alone because they only take new values.
        _ranges.Text = string.Join(Environment.NewLine, _settings.Ranges);
        _useAd.Checked = _settings.UseActiveDirectory;
        _domain.Text = _settings.Domain;
        _winUser.Text = _settings.WindowsUser;
        _readWmi.Checked = _settings.ReadWindowsDetail;
        _useSnmp.Checked = _settings.UseSnmp;
        _scheduled.Checked = _settings.ScheduledScans;
        FillDevices();
        Fill(_findingsList, _findings.Select(f => new[] { f.Severity.ToString(), f.DeviceName, f.Title, f.Detail }));
        Fill(_softwareList, SoftwareCounts.Build(_inventory.Devices).Select(c => new[] { c.Name, c.Publisher, c.Devices.ToString(), c.Versions.ToString() }));
        // Newest changes first, capped at 1,000 rows to keep the list fast. The history store
        // itself is not trimmed here.
        Fill(_changesList, _changes.OrderByDescending(c => c.WhenUtc).Take(1000).Select(c => new[] { c.WhenUtc.ToString("yyyy-MM-dd HH:mm"), c.Kind.ToString(), c.DeviceName, c.Detail }));

        // Counts findings above Info severity. The same rule feeds the status text and the tray
        // balloon in ScanAsync.
        var attention = _findings.Count(f => f.Severity > Severity.Info);
        // Tab index 1 is "Needs attention" because the Devices tab is added first. The count shows
        // only when it is non-zero.
        _tabs.TabPages[1].Text = attention > 0 ? $"Needs attention ({attention})" : "Needs attention";
        var license = Paid
            ? AppLicense.StatusText()
            : "Free edition: 50 devices per scan, nothing remembered (License tab for the free trial)";
        var scanned = _inventory.Devices.Count > 0
            ? $"{_inventory.Devices.Count} devices, {_findings.Count(f => f.Severity > Severity.Info)} findings.   "
            : "No scan yet.   ";
        _status.Text = scanned + license;
        // The tray tooltip is cut to 60 characters. For example, "RosterScan - 812 devices, 37
        // findings." fits whole.
        _tray.Text = Truncate("RosterScan - " + scanned.Trim(), 60);
    }

    private static void Fill(ListView list, IEnumerable<string[]> rows)
    {
        // BeginUpdate and EndUpdate stop the ListView from redrawing after every added row.
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var cols in rows)
            list.Items.Add(new ListViewItem(cols));
        list.EndUpdate();
    }

    private void FillDevices()
    {
        // Filtering is rebuilt from scratch on each keystroke or kind change, always from the full
        // inventory.
        var q = _filter.Text.Trim();
        // An index of 0 or less covers both "All kinds" and no selection (-1). Any other index
        // turns the item text back into the enum.
        DeviceKind? kind = _kindPick.SelectedIndex <= 0 ? null : Enum.Parse<DeviceKind>((string)_kindPick.SelectedItem!);
        _devices.BeginUpdate();
        _devices.Items.Clear();
        foreach (var d in _inventory.Devices.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            if (kind is { } k && d.Kind != k) continue;
            // Devices without an OS name show their description instead, and the search also
            // matches on that text.
            var os = d.Os.Length > 0 ? d.Os : d.Description;
            // A match in any of the six fields keeps the device, compared without regard to case.
            // For example, "hp" matches a manufacturer "HP" or a name "ws-hp-12".
            if (q.Length > 0 && !new[] { d.DisplayName, d.Ip, os, d.Serial, d.Model, d.Manufacturer }.Any(t => t.Contains(q, StringComparison.OrdinalIgnoreCase)))
                continue;
            var eol = Reports.EndOfSupportText(d, _service.Catalog, DateTime.UtcNow);
            var item = new ListViewItem([d.DisplayName, d.Ip, d.Kind.ToString(), os, eol, (d.Manufacturer + " " + d.Model).Trim(), d.Serial, d.LastSeenUtc.ToString("yyyy-MM-dd") + (d.Online ? "" : " (not answering)")])
            {
                Tag = d.Key
            };
            if (!d.Online)
                item.ForeColor = SystemColors.GrayText;
            _devices.Items.Add(item);
        }
        _devices.EndUpdate();
        // Clearing the items drops the selection, so this usually empties the detail box after a
        // refill.
        ShowDetail();
    }

    private Device? SelectedDevice()
    {
        // Gives null when zero rows are selected. MultiSelect is off, so at most one row can be
        // selected.
        if (_devices.SelectedItems.Count != 1) return null;
        var key = (string)_devices.SelectedItems[0].Tag!;
        return _inventory.Devices.FirstOrDefault(d => d.Key == key);
    }

    private void ShowDetail()
    {
        var d = SelectedDevice();
        if (d is null) { _detail.Text = ""; return; }
        var lines = new List<string>
        {
            $"{d.DisplayName}  {d.Ip}  {d.Kind}   seen via {d.Sources}",
            $"OS: {d.Os} {d.OsVersion}   CPU: {d.Cpu}   RAM: {d.RamMb / 1024.0:0.#} GB   Disk: {d.DiskGb} GB   Last boot: {d.LastBootUtc:yyyy-MM-dd HH:mm} UTC",
            $"MAC: {d.Mac}   Domain: {d.Domain}   Open ports: {string.Join(", ", d.OpenPorts)}"
        };
        if (d.DetailError.Length > 0) lines.Add("Details not read: " + d.DetailError);
        if (d.SqlInstances.Count > 0)
            lines.Add("SQL Server: " + string.Join("; ", d.SqlInstances.Select(s => $"{s.Name} {s.Version} {s.Edition}")));
        if (d.Software.Count > 0)
        {
            lines.Add($"Software ({d.Software.Count}):");
            // Only the first 300 software entries are listed, while the heading still shows the
            // full count.
            lines.AddRange(d.Software.Take(300).Select(s => "  " + s.Name + " " + s.Version));
        }
        _detail.Text = string.Join(Environment.NewLine, lines);
    }

    private void RemoveSelected()
    {
        var d = SelectedDevice();
        // With nothing selected, the click does nothing.
        if (d is null) return;
        if (!Paid)
        {
            MessageBox.Show(this, "The free edition remembers nothing, so there is nothing to remove.", "RosterScan",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this, $"Remove {d.DisplayName} from the inventory? If it answers again it is added as new.",
                "RosterScan", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Removes the device from the store, then reloads everything from disk so the lists,
        // history and findings match what was saved.
        _service.Store.RemoveDevice(d.Key);
        LoadFromDisk();
        RefreshAll();
    }

    private void SaveSetup()
    {
        // Blank lines are dropped. If any line fails to parse, its error is shown and nothing is
        // saved, neither settings nor credentials.
        var ranges = _ranges.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        foreach (var line in ranges)
        {
            if (!IpRange.TryParse(line, out _, out var error))
            {
                MessageBox.Show(this, error, "RosterScan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        // Changing the WMI account drops its saved password; the new one is saved below if typed.
        if (!string.Equals(_settings.WindowsUser, _winUser.Text.Trim(), StringComparison.OrdinalIgnoreCase)
            && _winPassword.Text.Length == 0)
            CredentialStore.Remove("windows");
        // Settings are written before the credentials. An empty password or community box keeps
        // the stored secret, as the placeholders say.
        _settings.Ranges = ranges;
        _settings.UseActiveDirectory = _useAd.Checked;
        _settings.Domain = _domain.Text.Trim();
        _settings.WindowsUser = _winUser.Text.Trim();
        _settings.ReadWindowsDetail = _readWmi.Checked;
        _settings.UseSnmp = _useSnmp.Checked;
        _settings.ScheduledScans = _scheduled.Checked;
        SettingsStore.Save(_settings);
        // The password and community boxes are cleared after saving, and RefreshAll never fills
        // them back in.
        if (_winPassword.Text.Length > 0)
        {
            CredentialStore.Set("windows", _winPassword.Text);
            _winPassword.Clear();
        }
        if (_community.Text.Length > 0)
        {
            CredentialStore.Set("snmp", _community.Text);
            _community.Clear();
        }
        SetStatus("Settings saved.");
    }

    private async Task ScanAsync(bool scheduled)
    {
        // A second trigger while a scan is running returns at once instead of queueing.
        if (_scanning) return;
        if (_settings.Ranges.Count == 0 && !_settings.UseActiveDirectory)
        {
            // Only a manual scan explains the problem and jumps to the Scan setup tab (index 4). A
            // scheduled tick returns silently.
            if (!scheduled) { _tabs.SelectedIndex = 4; MessageBox.Show(this, "Add an address range (or turn on Active Directory) on the Scan setup tab first.", "RosterScan", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            return;
        }
        _scanning = true;
        // Recorded before the scan can fail, so ScheduledTickAsync waits 30 minutes before trying
        // again.
        _lastScanStart = DateTime.UtcNow;
        _cts = new CancellationTokenSource();
        _scanButton.Enabled = false;
        _cancelButton.Enabled = true;
        _progress.Visible = true;
        try
        {
            // The stored Windows password is looked up only when an account name is set, and the
            // SNMP community only when SNMP is on. Otherwise null is passed.
            var winPw = _settings.WindowsUser.Length > 0 ? CredentialStore.TryGet("windows", out _) : null;
            var community = _settings.UseSnmp ? CredentialStore.TryGet("snmp", out _) : null;
            // The edition and device limit are captured once on the UI thread, so a license change
            // mid-scan does not alter this scan.
            var paid = Paid;
            var limit = DevicePlan.ScanLimit();
            // The scan runs on a thread-pool thread. SetStatus is passed as the progress callback,
            // which is why SetStatus marshals to the UI thread. After the await, the code resumes
            // on the UI thread.
            var outcome = await Task.Run(() =>
                _service.RunAsync(_settings, winPw, community, paid, limit, SetStatus, _cts.Token));
            _inventory = outcome.Inventory;
            _findings = outcome.Findings;
            // Only the paid edition has saved history. The free edition shows no changes.
            _changes = paid ? _service.Store.LoadHistory() : [];
            RefreshAll();
            // Messages from the scan are appended after RefreshAll has written the status text, so
            // they are not overwritten.
            if (outcome.Messages.Count > 0)
                _status.Text += "   " + string.Join(" ", outcome.Messages);
            // The balloon is shown only for scheduled scans that found changes, since the user is
            // probably not watching the window.
            if (scheduled && outcome.Changes.Count > 0)
                _tray.ShowBalloonTip(5000, "RosterScan", $"{outcome.Changes.Count} change(s) since the last scan; {outcome.Findings.Count(f => f.Severity > Severity.Info)} finding(s).", ToolTipIcon.Info);
        }
        catch (OperationCanceledException)
        {
            SetStatus("Scan cancelled.");
        }
        catch (ArgumentException ex)
        {
            SetStatus(ex.Message); // bad range or setting
            MessageBox.Show(this, ex.Message, "RosterScan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            Serilog.Log.Warning(ex, "Saving the inventory failed");
            SetStatus("The inventory could not be saved: " + ex.Message);
        }
        finally
        {
            // Runs on success, cancellation and handled errors, so the buttons and progress bar
            // are always reset.
            _scanning = false;
            _scanButton.Enabled = true;
            _cancelButton.Enabled = false;
            _progress.Visible = false;
        }
    }

    private async Task ScheduledTickAsync()
    {
        // Scheduled scans are a paid feature, need the setting on, and never overlap a running
        // scan.
        if (!Paid || !_settings.ScheduledScans || _scanning) return;
        // Waits until the configured number of hours has passed since the last completed scan,
        // with a floor of 1 hour. A value of 0 behaves like 1. With no scan recorded, the check is
        // skipped.
        if (_inventory.LastScanUtc is { } last && (DateTime.UtcNow - last).TotalHours < Math.Max(1, _settings.ScanEveryHours))
            return;
        // This also applies after a manual scan: a tick within 30 minutes of any scan start does
        // nothing.
        if ((DateTime.UtcNow - _lastScanStart).TotalMinutes < 30) return; // grace window after a failed attempt
        await ScanAsync(scheduled: true);
    }

    private void Export(string filter, string name, Action<string> write)
    {
        // With nothing scanned there is nothing to write, so no file dialog is shown.
        if (_inventory.Devices.Count == 0)
        {
            MessageBox.Show(this, "Scan first: there is nothing to export yet.", "RosterScan", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dialog = new SaveFileDialog { Filter = filter, FileName = name, InitialDirectory = Paths.ReportDir };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Makes sure the chosen folder exists before the writer runs.
            Directory.CreateDirectory(Path.GetDirectoryName(dialog.FileName)!);
            write(dialog.FileName);
            SetStatus("Saved " + dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "RosterScan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static string Truncate(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>
    /// Safe to call from a background thread: BeginInvoke marshals to the UI thread, and the
    /// window may already be closing or gone by then.
    /// </summary>
    private void SetStatus(string text)
    {
        if (IsDisposed || Disposing) return;
        // The check runs after the disposal check, so a queued call re-checks disposal when it
        // runs on the UI thread.
        if (InvokeRequired)
        {
            try { BeginInvoke(() => SetStatus(text)); }
            catch (InvalidOperationException) { /* the window closed between the check and the call */ }
            return;
        }
        _status.Text = text;
    }

    // -------------------------------------------------------------- Tray icon

    private void BuildTray()
    {
        _tray.Icon = Icon;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open RosterScan", null, (_, _) => ShowWindow());
        menu.Items.Add("Scan now", null, async (_, _) => await ScanAsync(scheduled: false));
        // Sets the flag before Close, so OnFormClosing really exits instead of hiding to the tray.
        menu.Items.Add("Exit", null, (_, _) => { _reallyExit = true; Close(); });
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowWindow();
    }

    private void ShowWindow()
    {
        // Shows and restores the window. It may have been hidden by OnFormClosing or minimized.
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Hides to the tray only when the user closes the window and the app is paid, has
        // scheduled scans on and has something to scan. Any other close, including Exit from the
        // tray, shuts down.
        if (!_reallyExit && e.CloseReason == CloseReason.UserClosing && Paid && _settings.ScheduledScans
            && (_settings.Ranges.Count > 0 || _settings.UseActiveDirectory))
        {
            e.Cancel = true;
            Hide();
            _tray.ShowBalloonTip(4000, "RosterScan is still running",
                "Scheduled scans continue. Use the tray icon to open it or exit.", ToolTipIcon.Info);
            return;
        }
        // On a real close: cancel any running scan, remove the tray icon, and stop the timer so no
        // further ticks start scans.
        _cts?.Cancel();
        _tray.Visible = false;
        _tray.Dispose();
        _schedule.Stop();
    }

    private async Task RevalidateAsync()
    {
        try
        {
            // Any failure is logged and does not stop startup. A successful revalidation refreshes
            // the license text.
            await AppLicense.RevalidateIfDueAsync();
            RefreshAll();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "License revalidation failed");
        }
    }

    /// <summary>RosterScan shows a notice bar, but never a modal messagebox (see UpdateNoticeModel).</summary>
    private async Task CheckForUpdateAsync()
    {
        try
        {
            // Only cancellation is handled here. Any other exception passes to the Load handler
            // that awaits this method.
            var result = await _updateModel.CheckAsync();
            ShowNotices(_updateModel.NoticesFor(result));
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>The notice bar at the top of RosterScan: a clickable link per notice, plus acknowledge buttons.</summary>
    private void ShowNotices(IReadOnlyList<UpdateNotice> notices)
    {
        // Rebuilds the bar from scratch, with one row per notice.
        _updates.Controls.Clear();
        foreach (var notice in notices)
        {
            // Row and text widths follow the window width at the time the bar is built, with a
            // minimum of 300. They do not change if the window is resized later.
            var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, MaximumSize = new Size(Math.Max(300, ClientSize.Width - 30), 0) };
            var text = new LinkLabel { Text = notice.Text, AutoSize = true, MaximumSize = new Size(Math.Max(300, ClientSize.Width - 40), 0) };
            // A LinkLabel starts with one link covering its whole text. Clearing it leaves only
            // the URL ranges found in the notice, each with its URL as the link data.
            text.Links.Clear();
            foreach (var (from, length, url) in UpdateNoticeModel.LinksIn(notice.Text))
                text.Links.Add(from, length, url);
            text.LinkClicked += (_, e) => OpenUrl(e.Link?.LinkData as string);
            row.Controls.Add(text);
            // A new-version notice offers release notes, skip and opt-out. Any other notice offers
            // the reminder actions.
            if (notice.Kind == UpdateNoticeKind.NewVersion)
            {
                if (notice.ReleaseNotesUrl is not null) AddButton("Release notes", () => OpenUrl(notice.ReleaseNotesUrl));
                AddButton("Skip this version", () => _updateModel.SkipVersion(notice));
                AddButton("Don't show update messages", () => _updateModel.SetMessages(false));
            }
            else
            {
                if (notice.OfferAddToRatchet)
                {
                    var add = new Button { Text = "Add to Ratchet", AutoSize = true };
                    add.Click += async (_, _) =>
                    {
                        add.Enabled = false;
                        var (ok, message) = await _updateModel.AddToRatchetAsync();
                        SetStatus(message);
                        // On success the row goes away, and the bar with its last row. On failure the
                        // button is re-enabled so the user can retry.
                        if (ok) { row.Dispose(); _updates.Visible = _updates.Controls.Count > 0; } else add.Enabled = true;
                    };
                    row.Controls.Add(add);
                }
                AddButton("Remind me later", () => _updateModel.ReminderShown());
                AddButton("Don't show again", () => _updateModel.DontShowReminderAgain());
            }
            _updates.Controls.Add(row);
            // Each button runs its action, then removes its own row. The bar is hidden once no
            // rows remain.
            void AddButton(string label, Action a)
            {
                var b = new Button { Text = label, AutoSize = true };
                b.Click += (_, _) =>
                {
                    a();
                    row.Dispose();
                    _updates.Visible = _updates.Controls.Count > 0;
                };
                row.Controls.Add(b);
            }
        }
        _updates.Visible = _updates.Controls.Count > 0;
    }

    private static void OpenUrl(string? url)
    {
        // Only text that the update model accepts as a web link is opened through the shell. A
        // missing handler (Win32Exception) is ignored.
        if (!UpdateNoticeModel.IsWebLink(url)) return;
        try
        {
            Process.Start(new ProcessStartInfo(url!) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }
}
