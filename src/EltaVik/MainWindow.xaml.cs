/*
 * Hosts the main window: a queue list bound to an observable collection, a timestamped log box and
 * a status bar showing sign-in state. The public update methods route through the Dispatcher, so
 * code on other threads can add rows, change statuses and write log lines. Menu handlers open the
 * login and settings dialogs, log out, switch startup registration and debug mode, and save those
 * choices through the settings loader. Closing the window hides it instead of ending the app.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using EltaVik.Api;
using EltaVik.Auth;
using EltaVik.Config;
using EltaVik.Diagnostics;

namespace EltaVik;

public partial class MainWindow : Window
{
    private readonly FentaZaApiClient _api;
    private readonly AuthManager _auth;
    /// <summary>
    /// Rows shown by QueueList; changed only inside Dispatcher.Invoke so the ListView sees updates
    /// on the UI thread.
    /// </summary>
    private readonly ObservableCollection<QueueEntry> _queue = new();

    public MainWindow(FentaZaApiClient api, AuthManager auth)
    {
        InitializeComponent();
        Title = $"FentaZa Connect — {ConnectSessionProfile.Name}";
        Title = $"FentaZa Connect — {AppVersion.Display}";

        _api = api;
        _auth = auth;

        // UpdateStatusBar runs its work through Dispatcher.Invoke, so this event may be raised
        // from any thread.
        _auth.AuthStateChanged += UpdateStatusBar;
        QueueList.ItemsSource = _queue;

        // Sync start-on-logon menu item with registry state
        MenuStartOnLogon.IsChecked = StartupRegistrar.IsRegistered();

        // Sync debug menu item with persisted settings
        MenuDebugMode.IsChecked = ConnectionSettingsLoader.Load()?.DebugMode ?? false;
        // The Checked handlers are already wired by InitializeComponent, so setting IsChecked to
        // true above also runs them, repeating the registration and the settings save with the
        // same values.
        ConnectLogger.IsDebugMode = MenuDebugMode.IsChecked;

        UpdateStatusBar();
        UpdateMenuState();
    }

    // ─── Public update methods ─────────────────────────────────────────────

    public void AddQueueEntry(QueueEntry entry) =>
        Dispatcher.Invoke(() => _queue.Add(entry));

    public void UpdateQueueEntry(QueueEntry entry, string status) =>
        Dispatcher.Invoke(() => entry.Status = status);

    /// <summary>
    /// Remove a queue row from the UI list.
    /// </summary>
    public void RemoveQueueEntry(QueueEntry entry) =>
        Dispatcher.Invoke(() => _queue.Remove(entry));

    public void AddLog(string message) =>
        Dispatcher.Invoke(() =>
        {
            // Produces lines such as "14:05  Logged out." with the time as hours and minutes only.
            LogTextBox.AppendText($"{DateTime.Now:HH:mm}  {message}{Environment.NewLine}");
            LogTextBox.ScrollToEnd();
        });

    public void UpdateStatusBar() =>
        Dispatcher.Invoke(() =>
        {
            if (_auth.IsAuthenticated)
            {
                var settings = ConnectionSettingsLoader.Load();
                // Uses WorkspaceName if it is not blank, else WorkspaceSlug, else "Unknown", which
                // is also the result when no settings load.
                var workspace = string.IsNullOrWhiteSpace(settings?.WorkspaceName)
                    ? (settings?.WorkspaceSlug ?? "Unknown")
                    : settings.WorkspaceName;
                // A null email means the session has no user address and is shown as an API key
                // connection.
                TxtStatusBar.Text = $"Connected — {workspace}  ({_auth.CurrentUserEmail ?? "API key connection"})";
                StatusDot.Fill    = new SolidColorBrush(Color.FromRgb(40, 167, 69));
            }
            else
            {
                TxtStatusBar.Text = "Not connected";
                StatusDot.Fill    = new SolidColorBrush(Color.FromRgb(170, 170, 170));
            }
            // Keeps Log in and Log out in step with the new auth state.
            UpdateMenuState();
        });

    private void UpdateMenuState()
    {
        MenuLogin.IsEnabled  = !_auth.IsAuthenticated;
        MenuLogout.IsEnabled = _auth.IsAuthenticated;
    }

    // ─── Menu handlers ──────────────────────────────────────────────────────

    private void MenuLogin_Click(object sender, RoutedEventArgs e)
    {
        var win = new SetupWindow(_api, _auth) { Owner = this };
        // ShowDialog returns a nullable bool, and only an explicit true counts as a completed
        // login.
        if (win.ShowDialog() == true)
        {
            UpdateStatusBar();
            AddLog($"Logged in as {_auth.CurrentUserEmail}");
        }
    }

    private void MenuLogout_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Are you sure you want to log out?",
            "FentaZa Connect",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Any answer other than Yes leaves the session untouched.
        if (result != MessageBoxResult.Yes) return;

        _auth.Logout(false);
        AddLog("Logged out.");
        UpdateStatusBar();
    }

    /// <summary>
    /// Opens (and creates if necessary) the EltaVik application data folder
    /// in Explorer so the user can inspect the log files.
    /// </summary>
    private void MenuLogFiles_Click(object sender, RoutedEventArgs e)
    {
        string logFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FentaZa",
            "EltaVik");

        // Does nothing if the folder exists, and guarantees Explorer is given a folder that
        // exists.
        Directory.CreateDirectory(logFolder);
        Process.Start("explorer.exe", logFolder);
    }

    /// <summary>
    /// This is the real way to end the app, since Window_Closing cancels every close.
    /// </summary>
    private void MenuExit_Click(object sender, RoutedEventArgs e) =>
        Application.Current.Shutdown();

    /// <summary>
    /// One handler serves both Checked and Unchecked and reads the item's current state.
    /// </summary>
    private void MenuStartOnLogon_Changed(object sender, RoutedEventArgs e)
    {
        if (MenuStartOnLogon.IsChecked)
            StartupRegistrar.EnsureRegistered();
        else
            StartupRegistrar.Unregister();
    }

    private void MenuDebugMode_Changed(object sender, RoutedEventArgs e)
    {
        ConnectLogger.IsDebugMode = MenuDebugMode.IsChecked;
        // Reloads the stored settings so only DebugMode changes and the other fields are written
        // back as they were.
        var s = ConnectionSettingsLoader.Load() ?? new ConnectionSettings();
        s.DebugMode = MenuDebugMode.IsChecked;
        ConnectionSettingsLoader.Save(s);
    }

    private void MenuApplicationSettings_Click(object sender, RoutedEventArgs e)
    {
        var win = new SettingsWindow { Owner = this };
        if (win.ShowDialog() == true)
        {
            // Re-syncs the menu with what the dialog saved; turning a check on here fires its
            // handler again.
            MenuStartOnLogon.IsChecked = StartupRegistrar.IsRegistered();
            MenuDebugMode.IsChecked    = ConnectionSettingsLoader.Load()?.DebugMode ?? false;
        }
    }

    // ─── Window close → minimise to tray ───────────────────────────────────

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // The window object stays alive, so later Dispatcher-based updates still reach it.
        e.Cancel = true;
        Hide();
    }
}
