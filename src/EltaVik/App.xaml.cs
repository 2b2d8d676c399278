/*
 * The program's start. Chooses the session profile, keeps one primary process per profile (later
 * launches hand their arguments over and end), registers the executable and the fentaza:// scheme,
 * creates the API client, the session, the checkout manager, the main window, the tray and the
 * publish queue, restores the saved session, and then runs the command line: publish flags, rule
 * bundles and fentaza:// links, at start and when a later launch forwards them.
 */
using System.Web;
using System.Windows;
using EltaVik.Api;
using EltaVik.Auth;
using EltaVik.Checkout;
using EltaVik.Config;
using EltaVik.Diagnostics;
using EltaVik.Publishing;
using EltaVik.Tray;
using FentaZa.Connect.Identity;
using FentaZa.Vault.PublishingCore;

namespace EltaVik;

public partial class App : Application
{
    private readonly CancellationTokenSource _exit = new();
    private HttpClient? _http;
    private FentaZaApiClient? _api;
    private AuthManager? _auth;
    private CheckoutManager? _checkout;
    private MainWindow? _window;
    private TrayManager? _tray;
    private PublishQueue? _queue;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ConnectSessionProfile.Initialize(e.Args);
        if (!SingleInstance.TryBecomePrimary(e.Args, out _))
        {
            Shutdown();
            return;
        }
        ExecutableRegistrar.EnsureRegistered();
        UriSchemeRegistrar.EnsureRegistered();
        StartupRegistrar.PreserveLegacyRegistration();

        var settings = ConnectionSettingsLoader.Load() ?? new ConnectionSettings();
        ConnectLogger.IsDebugMode = settings.DebugMode;
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        _api = new FentaZaApiClient(_http, settings);
        _auth = new AuthManager(_api, settings.AuthenticationMode) { PersistTokens = settings.RememberMe };
        _checkout = new CheckoutManager(_api, _auth);
        _window = new MainWindow(_api, _auth);
        if (settings.WindowVisible) _window.Show();
        _tray = new TrayManager(_auth, _api, _checkout, _window);
        _queue = new PublishQueue(new PublishRunner(_api, _auth, _window.AddLog), _window);

        try { await _auth.TryRestoreSessionAsync(_exit.Token); }
        catch (Exception ex) { ConnectLogger.LogError("Startup", $"Session not restored: {ex.Message}"); }
        if (!ConnectSessionProfile.IsWorker)
            _ = ConnectUserIdentityProtocol.ServeAsync(ConnectUserIdentityProtocol.PipeName, _auth, _exit.Token);
        SingleInstance.StartListening(args => _ = HandleArgsAsync(args));
        await HandleArgsAsync(e.Args);
    }

    /// <summary>
    /// Runs one command line: the start's own or one a later launch handed over.
    /// </summary>
    private async Task HandleArgsAsync(string[] args)
    {
        if (PublishArgs.TryParse(args) is { } publish)
        {
            _queue!.Enqueue(publish);
        }
        else if (RuleBundleCommand.Matches(args))
        {
            try
            {
                await RuleBundleCommand.ExecuteAsync(args, _api!.GetConnectionSnapshot(), _auth!, _api,
                    _window!.AddLog, _exit.Token);
            }
            catch (Exception ex)
            {
                // The job that handed the bundle over waits for its result file.
                ConnectLogger.LogError("Bundle", ex.Message);
                await RuleBundleCommand.WriteFailureAsync(args, "FentaZa Connect could not run the rule bundle: " + ex.Message);
            }
        }
        else if (args.FirstOrDefault(a => a.StartsWith("fentaza://", StringComparison.OrdinalIgnoreCase)) is { } link)
        {
            // fentaza://open?storedFileId=42&fileName=bracket.ipt&checkout=true
            try
            {
                var query = HttpUtility.ParseQueryString(new Uri(link).Query);
                await _checkout!.OpenFileAsync(int.Parse(query["storedFileId"] ?? ""), query["fileName"] ?? "",
                    bool.TryParse(query["checkout"], out var checkout) && checkout, _exit.Token);
            }
            catch (Exception ex)
            {
                ConnectLogger.LogError("Open", ex.Message);
                _window!.AddLog($"[open] ❌ {ex.Message}");
                MessageBox.Show(ex.Message, "FentaZa Connect", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        else if (args.Length == 0 || args.All(a => a is "--user" or "--worker"))
        {
            _window!.Show();
            _window.Activate();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _exit.Cancel();
        _queue?.Dispose();
        _tray?.Dispose();
        _http?.Dispose();
        base.OnExit(e);
    }
}
