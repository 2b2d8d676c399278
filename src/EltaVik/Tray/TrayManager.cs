/*
 * Owns the notification-area icon and its context menu and keeps both in step with login and
 * checkout state. The constructor builds the menu before creating the icon, then subscribes to
 * auth and checkout events, whose handlers move onto the WPF dispatcher before touching menu
 * items. UpdateUserState rewrites the user, connection and logout items, redraws the status icon
 * and rebuilds the checked-out file list. That list sits between a fixed header item and its
 * separator.
 */
using EltaVik.Api;
using EltaVik.Auth;
using EltaVik.Checkout;
using EltaVik.Config;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;

namespace EltaVik.Tray;

public sealed class TrayManager : IDisposable
{
    private readonly MainWindow _mainWindow;
    private readonly AuthManager _auth;
    private readonly FentaZaApiClient _api;
    private readonly CheckoutManager _checkout;
    private readonly NotifyIcon _trayIcon;
    private readonly ContextMenuStrip _menu;

    /// <summary>
    /// Assigned in BuildMenu, which the constructor calls before any event subscription or
    /// UpdateUserState can read them; null! only silences the nullable warning.
    /// </summary>
    private ToolStripMenuItem _menuUser = null!;
    private ToolStripMenuItem _menuCheckedOutFiles = null!;
    private ToolStripSeparator _menuCheckedOutSeparator = null!;
    private ToolStripMenuItem _menuConnection = null!;
    private ToolStripMenuItem _menuLogout = null!;

    public TrayManager(AuthManager auth, FentaZaApiClient api, CheckoutManager checkout, MainWindow mainWindow)
    {
        _auth = auth;
        _api = api;
        _checkout = checkout;
        _mainWindow = mainWindow;

        _menu = BuildMenu();

        _trayIcon = new NotifyIcon
        {
            Icon = TrayIconFactory.Create(_auth.IsAuthenticated),
            Text = $"FentaZa Connect — {ConnectSessionProfile.Name}",
            ContextMenuStrip = _menu,
            Visible = true
        };

        _trayIcon.DoubleClick += (_, _) => ShowMainWindow();
        _checkout.CheckoutStateChanged += OnCheckoutStateChanged;
        _auth.AuthStateChanged += OnAuthStateChanged;
    }

    public void UpdateUserState()
    {
        if (_auth.IsAuthenticated)
        {
            // An authenticated session without a user email is shown as an API-key connection.
            _menuUser.Text = _auth.CurrentUserEmail ?? "API key connection";
            _menuConnection.Text = "Change workspace...";
            _menuLogout.Visible = true;
        }
        else
        {
            _menuUser.Text = "Not logged in";
            _menuConnection.Text = "Log in...";
            _menuLogout.Visible = false;
        }
        SetStatusIcon(_auth.IsAuthenticated);
        RefreshCheckedOutFiles();
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();

        var menuOpen = new ToolStripMenuItem("Open");
        menuOpen.Click += (_, _) => ShowMainWindow();
        menu.Items.Add(menuOpen);

        menu.Items.Add(new ToolStripSeparator());

        _menuUser = new ToolStripMenuItem("Not logged in") { Enabled = false };
        menu.Items.Add(_menuUser);

        menu.Items.Add(new ToolStripSeparator());

        _menuCheckedOutFiles = new ToolStripMenuItem("No files checked out") { Enabled = false };
        menu.Items.Add(_menuCheckedOutFiles);
        _menuCheckedOutSeparator = new ToolStripSeparator();
        menu.Items.Add(_menuCheckedOutSeparator);

        var menuOpenAnotherConnection = new ToolStripMenuItem(
            ConnectSessionProfile.IsWorker ? "Open User login connection..." : "Open Worker API key connection...");
        menuOpenAnotherConnection.Click += (_, _) =>
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Arguments = ConnectSessionProfile.IsWorker ? "--user" : "--worker"
            });
        };
        menu.Items.Add(menuOpenAnotherConnection);

        var menuStartup = new ToolStripMenuItem("Start at login")
        {
            Checked = StartupRegistrar.IsRegistered(),
            CheckOnClick = true
        };
        menuStartup.CheckedChanged += (_, _) =>
        {
            if (menuStartup.Checked)
                StartupRegistrar.EnsureRegistered();
            else
                StartupRegistrar.Unregister();
        };
        menu.Items.Add(menuStartup);

        _menuConnection = new ToolStripMenuItem("Log in...");
        _menuConnection.Click += (_, _) => OpenSetup();
        menu.Items.Add(_menuConnection);

        var menuSettings = new ToolStripMenuItem("Settings...");
        menuSettings.Click += (_, _) => OpenSettings();
        menu.Items.Add(menuSettings);

        _menuLogout = new ToolStripMenuItem("Log out");
        _menuLogout.Click += (_, _) => Logout();
        _menuLogout.Visible = false;
        menu.Items.Add(_menuLogout);

        menu.Items.Add(new ToolStripSeparator());

        var menuExit = new ToolStripMenuItem("Exit");
        menuExit.Click += (_, _) => ExitApplication();
        menu.Items.Add(menuExit);

        return menu;
    }

    private void RefreshCheckedOutFiles()
    {
        // Old file items are found by their CheckedOutFile tag. ToList snapshots them so removal
        // does not modify the collection while it is enumerated.
        foreach (var old in _menu.Items.OfType<ToolStripMenuItem>().Where(i => i.Tag is CheckedOutFile).ToList())
            _menu.Items.Remove(old);

        var checkedOut = _checkout.CheckedOutFiles;
        if (checkedOut.Count == 0)
        {
            _menuCheckedOutFiles.Text = "No files checked out";
            _menuCheckedOutSeparator.Visible = false;
            return;
        }

        _menuCheckedOutFiles.Text = checkedOut.Count == 1 ? "1 file checked out" : $"{checkedOut.Count} files checked out";
        _menuCheckedOutSeparator.Visible = true;

        // Each file is inserted at the separator's position, and then the position advances. With
        // the header at 4 and the separator at 5, the first file goes to 5 and the second to 6,
        // keeping the CheckedOutFiles order above the separator.
        var insertAt = _menu.Items.IndexOf(_menuCheckedOutSeparator);
        foreach (var file in checkedOut)
        {
            var fileName = Path.GetFileName(file.LocalPath);
            var item = new ToolStripMenuItem(fileName)
            {
                Tag = file,
                ToolTipText = file.LocalPath
            };

            var checkIn = new ToolStripMenuItem("Check in...");
            // Each handler captures its own file, so a submenu always acts on the entry it was
            // built for.
            checkIn.Click += async (_, _) => await CheckInAsync(file);
            item.DropDownItems.Add(checkIn);

            var undo = new ToolStripMenuItem("Undo checkout");
            undo.Click += async (_, _) => await UndoCheckOutAsync(file);
            item.DropDownItems.Add(undo);

            var show = new ToolStripMenuItem("Show in Explorer");
            show.Click += (_, _) => ShowInExplorer(file.LocalPath);
            item.DropDownItems.Add(show);

            _menu.Items.Insert(insertAt, item);
            insertAt++;
        }
    }

    private void ShowMainWindow()
    {
        _mainWindow.Show();
        _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    private void OpenSetup()
    {
        new SetupWindow(_api, _auth).ShowDialog();
        UpdateUserState();
    }

    private void OpenSettings()
    {
        new SettingsWindow().ShowDialog();
    }

    private void Logout()
    {
        if (System.Windows.MessageBox.Show("Are you sure you want to log out?", "FentaZa Desktop",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        _auth.Logout(false);
        UpdateUserState();
    }

    private async Task CheckInAsync(CheckedOutFile file)
    {
        await _checkout.CheckInAsync(file, default, true);
        // Refreshes right after the call completes instead of waiting for a change event.
        RefreshCheckedOutFiles();
    }

    private async Task UndoCheckOutAsync(CheckedOutFile file)
    {
        if (System.Windows.MessageBox.Show(
                $"Undo checkout for {Path.GetFileName(file.LocalPath)}?\n\nAny changes you made will be discarded.",
                "FentaZa Desktop", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        await _checkout.UndoCheckOutAsync(file);
        RefreshCheckedOutFiles();
    }

    private static void ShowInExplorer(string path)
    {
        // Does nothing if the file is gone; /select opens Explorer with the file highlighted.
        if (File.Exists(path))
            Process.Start("explorer.exe", $"/select,\"{path}\"");
    }

    private static void ExitApplication()
    {
        System.Windows.Application.Current.Shutdown();
    }

    private void OnCheckoutStateChanged()
    {
        // Invoke blocks the raising thread until the refresh has run on the UI thread, whereas the
        // auth handler uses BeginInvoke and returns at once.
        System.Windows.Application.Current.Dispatcher.Invoke(RefreshCheckedOutFiles);
    }

    private void SetStatusIcon(bool connected)
    {
        // The old icon is disposed only after its replacement is assigned, because each Create
        // call returns a fresh icon that this manager owns.
        var oldIcon = _trayIcon.Icon;
        _trayIcon.Icon = TrayIconFactory.Create(connected);
        var status = connected ? $"FentaZa {ConnectSessionProfile.Name} — {_auth.CurrentUserEmail ?? "API key connected"}" : $"FentaZa Connect {ConnectSessionProfile.Name} — not connected";
        // The tooltip is capped at 63 characters; a 70-character status keeps only its first 63.
        _trayIcon.Text = status.Length <= 63 ? status : status.Substring(0, 63);
        oldIcon?.Dispose();
    }

    private void OnAuthStateChanged()
    {
        System.Windows.Application.Current.Dispatcher.BeginInvoke(UpdateUserState);
    }

    public void Dispose()
    {
        // Unsubscribes first so no handler can run against the icon and menu disposed below.
        _checkout.CheckoutStateChanged -= OnCheckoutStateChanged;
        _auth.AuthStateChanged -= OnAuthStateChanged;
        _trayIcon.Visible = false;
        _trayIcon.Icon?.Dispose();
        _trayIcon.Dispose();
        _menu.Dispose();
    }
}
