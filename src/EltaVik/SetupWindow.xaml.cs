/*
 * Runs the sign-in dialog. It first restores the last workspace address, the address history and
 * any remembered password or API key from saved settings. It then signs in by password, by API key
 * or through a browser provider. Each path checks the workspace entry, splits it into a server
 * root and a slug, points the API client there and authenticates through AuthManager. All paths
 * then share CompleteConnectAsync, which resolves the workspace, saves the new settings and
 * history, and closes with DialogResult true. Failures appear in the TxtStatus line, and SetBusy
 * locks the inputs while a request is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EltaVik.Api;
using EltaVik.Auth;
using EltaVik.Config;

namespace EltaVik;

public partial class SetupWindow : Window
{
    /// <summary>
    /// Repointed twice per sign-in: first with only server and slug before authenticating, then
    /// with the full resolved settings once the workspace is known.
    /// </summary>
    private readonly FentaZaApiClient _api;
    private readonly AuthManager _auth;

    // Cancelled if the dialog is closed while an external sign-in is still
    // waiting on the browser, so the waiting listener doesn't outlive it.
    private CancellationTokenSource? _externalCts;

    public SetupWindow(FentaZaApiClient api, AuthManager auth)
    {
        _api = api;
        _auth = auth;
        InitializeComponent();
        // An editable ComboBox has no TextChanged event of its own, so the bubbling TextChanged
        // from its inner text box is caught here to keep the resolved-target preview live as the
        // user types.
        CboWorkspace.AddHandler(
            System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
            new System.Windows.Controls.TextChangedEventHandler(CboWorkspace_TextChanged));
        ConfigureFromExistingSettings();
        Closed += (_, _) => _externalCts?.Cancel();
    }

    private void ConfigureFromExistingSettings()
    {
        var existing = ConnectionSettingsLoader.Load();

        CboWorkspace.Items.Clear();
        if (existing?.WorkspaceHistory is { Count: > 0 } history)
            foreach (var entry in history) CboWorkspace.Items.Add(entry);

        // Restores exactly which address was active (an older settings file
        // cannot, so it falls back to the server root plus the workspace slug).
        var lastEntry = existing?.WorkspaceEntry;
        // With no saved entry, the bare slug becomes the entry, and the next check may turn it
        // into a full address.
        if (string.IsNullOrWhiteSpace(lastEntry) && !string.IsNullOrWhiteSpace(existing?.WorkspaceSlug))
            lastEntry = existing!.WorkspaceSlug;
        if (!string.IsNullOrWhiteSpace(lastEntry)
            && !Uri.TryCreate(lastEntry, UriKind.Absolute, out _)
            && Uri.TryCreate(existing?.CoreBaseUrl, UriKind.Absolute, out var legacyCoreUri)
            && legacyCoreUri.IsLoopback)
            // Connect sessions always used the /w/{slug} local-dev layout.
            lastEntry = legacyCoreUri.GetLeftPart(UriPartial.Authority) + "/w/" + existing!.WorkspaceSlug;

        CboWorkspace.Text = lastEntry ?? string.Empty;
        // The workspace panel is always visible — it is the only way to tell
        // Connect which instance to sign in at.
        PanelSlug.Visibility = Visibility.Visible;
        // Tab 1 is the API-key tab (see UsesApiKey), so worker sessions open on API-key sign-in
        // and user sessions on email and password.
        LoginTabs.SelectedIndex = ConnectSessionProfile.IsWorker ? 1 : 0;

        if (existing?.RememberMe == true)
        {
            // A stored password is only read back for the user profile in User mode, so a worker
            // session never fills the email fields.
            var storedCredential = !ConnectSessionProfile.IsWorker
                && existing.AuthenticationMode == AuthenticationMode.User
                    ? CredentialStorage.Load()
                    : null;
            if (storedCredential != null)
            {
                TxtEmail.Text = storedCredential.Email;
                TxtPassword.Password = storedCredential.Password;
                ChkRememberMe.IsChecked = true;
            }

            if (ConnectSessionProfile.IsWorker
                && existing.AuthenticationMode == AuthenticationMode.ApiKey)
            {
                ChkRememberMe.IsChecked = true;
                var storedApiKey = ApiKeyStorage.Load();
                // The saved key is only filled in when it was saved for the same server, comparing
                // case-insensitively and ignoring a trailing slash. Remember-me is still ticked on
                // a mismatch.
                if (storedApiKey != null
                    && string.Equals(storedApiKey.CoreBaseUrl.TrimEnd('/'), existing.CoreBaseUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                {
                    TxtClientId.Text = storedApiKey.ClientId;
                    TxtClientSecret.Password = storedApiKey.ClientSecret;
                }
            }
        }
    }

    private bool UsesApiKey => LoginTabs.SelectedIndex == 1;

    private void OpenOtherConnection_Click(object sender, RoutedEventArgs e)
    {
        // Always the opposite of the profile this window runs in.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = Environment.ProcessPath!,
            UseShellExecute = true,
            Arguments = ConnectSessionProfile.IsWorker ? "--user" : "--worker",
        });
    }

    private void ForgetApiKey_Click(object sender, RoutedEventArgs e)
    {
        _auth.Logout(true);
        TxtClientId.Clear();
        TxtClientSecret.Clear();
        ShowInfo("Saved API key removed. Enter credentials to connect again.");
    }

    private void LoginTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent is still building the tree, before
        // TxtStatus has been assigned.
        if (TxtStatus != null) HideStatus();
    }

    private void RemoveWorkspace_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Handling the press in the preview phase keeps it from reaching the dropdown row, so
        // removing an entry does not also select it. Because the Button then never raises Click,
        // the click handler is called directly.
        e.Handled = true;
        RemoveWorkspace_Click(sender, e);
    }

    private void RemoveWorkspace_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;

        // Each history row's remove button carries that row's address string as its DataContext.
        if (sender is not System.Windows.Controls.Button { DataContext: string entry })
            return;

        try
        {
            var current = ConnectionSettingsLoader.Load();
            if (current == null)
            {
                ShowError("Could not load saved workspaces. Please try again.");
                return;
            }

            // Removes every case-insensitive match from the saved history before the list in the
            // dialog is touched, so the file and the combo box agree.
            current.WorkspaceHistory.RemoveAll(x => string.Equals(x, entry, StringComparison.OrdinalIgnoreCase));
            ConnectionSettingsLoader.Save(current);

            // Removing items from an editable ComboBox can change its Text, so the typed address
            // is saved here and restored afterwards.
            var currentText = CboWorkspace.Text;
            // Materialised with ToList first, because the Items collection cannot be changed while
            // it is being enumerated.
            foreach (var item in CboWorkspace.Items.Cast<string>()
                         .Where(x => string.Equals(x, entry, StringComparison.OrdinalIgnoreCase))
                         .ToList())
            {
                CboWorkspace.Items.Remove(item);
            }

            CboWorkspace.Text = currentText;
            UpdateResolvedTarget();
        }
        catch (Exception ex)
        {
            ShowError("Could not remove saved workspace: " + ex.Message);
        }
    }

    private void TxtPassword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Goes through BtnConnect_Click rather than BtnConnectAsync so that Enter gets the same
        // error handling as the button.
        if (e.Key == Key.Enter)
            BtnConnect_Click(sender, e);
    }

    private async void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await BtnConnectAsync();
        }
        catch (ApiException apiEx)
        {
            // A 401 gets a message that matches the selected tab; any other API error shows the
            // server's own message.
            ShowError(apiEx.StatusCode == HttpStatusCode.Unauthorized 
                ? (UsesApiKey ? "API-key credentials or integration account are incorrect." : "Email or password incorrect.") 
                : apiEx.Message);
            // Busy is only cleared on failure. Validation returns happen before SetBusy(true), and
            // success closes the window.
            SetBusy(false);
        }
        catch (Exception ex)
        {
            ShowError("Could not connect: " + ex.Message);
            SetBusy(false);
        }
    }

    private async Task BtnConnectAsync()
    {
        HideStatus();

        var rawEntry = CboWorkspace.Text.Trim();
        var email = TxtEmail.Text.Trim();
        var password = TxtPassword.Password;

        if (string.IsNullOrWhiteSpace(rawEntry))
        {
            ShowError("Workspace is required.");
            return;
        }

        if (!UsesApiKey && string.IsNullOrWhiteSpace(email))
        {
            ShowError("Email is required.");
            return;
        }

        if (UsesApiKey)
        {
            if (string.IsNullOrWhiteSpace(TxtClientId.Text))
            {
                ShowError("Client ID is required.");
                return;
            }

            if (string.IsNullOrWhiteSpace(TxtClientSecret.Password))
            {
                ShowError("Client secret is required.");
                return;
            }
        }
        else if (string.IsNullOrWhiteSpace(password))
        {
            ShowError("Password is required.");
            return;
        }

        var (coreBaseUrl, slug) = ParseWorkspaceEntry(rawEntry);
        if (string.IsNullOrWhiteSpace(slug))
        {
            ShowError("That address has no workspace in it — add the workspace name after the host.");
            return;
        }

        SetBusy(true);
        // The API client must point at the parsed server before login, so the authentication
        // request reaches the right instance.
        PointApiAt(coreBaseUrl, slug);

        // Set before logging in so AuthManager knows whether to keep the tokens it receives.
        _auth.PersistTokens = ChkRememberMe.IsChecked == true;
        if (UsesApiKey)
            await _auth.LoginWithApiKeyAsync(TxtClientId.Text.Trim(), TxtClientSecret.Password);
        else
            await _auth.LoginAsync(email, password);

        // Password credentials are only persisted when "Remember me" is on.
        await CompleteConnectAsync(coreBaseUrl, slug, rawEntry, UsesApiKey
            ? null
            : new StoredCredential { Email = email, Password = password });
    }

    /// <summary>
    /// "Sign in with Google / Microsoft". Confirms that the workspace entry
    /// actually names a target, then waits for the browser round-trip
    /// before handing off to the same workspace resolution that the
    /// password path uses. Cancellation (window closed mid-sign-in) backs
    /// out cleanly and leaves the connect button usable again.
    /// </summary>
    private async void BtnExternal_Click(object sender, RoutedEventArgs e)
    {
        // async void is acceptable here: WPF event handlers have no other
        // way to await, and every failure is routed into ShowError rather
        // than allowed to escape.
        try
        {
            // The clicked button's Tag names the provider, and "microsoft" is used when no Tag
            // string is set.
            var provider = (sender as System.Windows.Controls.Button)?.Tag as string ?? "microsoft";
            await BtnExternalAsync(provider);
        }
        catch (OperationCanceledException)
        {
            // Raised when the window closes or the three-minute limit expires. No error is shown;
            // the inputs are simply unlocked.
            SetBusy(false);
        }
        catch (ApiException apiEx)
        {
            ShowError(apiEx.Message);
            SetBusy(false);
        }
        catch (Exception ex)
        {
            ShowError("Could not sign in: " + ex.Message);
            SetBusy(false);
        }
    }

    private async Task BtnExternalAsync(string provider)
    {
        HideStatus();

        var rawEntry = CboWorkspace.Text.Trim();
        if (string.IsNullOrWhiteSpace(rawEntry))
        {
            ShowError("Workspace is required — it tells Connect which server to sign in at.");
            return;
        }

        var (coreBaseUrl, slug) = ParseWorkspaceEntry(rawEntry);
        if (string.IsNullOrWhiteSpace(slug))
        {
            ShowError("That address has no workspace in it — add the workspace name after the host.");
            return;
        }

        SetBusy(true);
        ShowInfo("Finish signing in in your browser…");

        PointApiAt(coreBaseUrl, slug);
        _auth.PersistTokens = ChkRememberMe.IsChecked == true;

        // Cancels a still-pending external sign-in before its source is replaced, so only one
        // browser wait is live at a time.
        _externalCts?.Cancel();
        // If the browser round-trip takes longer than three minutes, LoginExternalAsync is
        // cancelled and BtnExternal_Click unlocks the dialog.
        _externalCts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        await _auth.LoginExternalAsync(provider, _externalCts.Token);
        HideStatus();

        // No credential is passed, so CompleteConnectAsync clears any stored password after an
        // external sign-in.
        await CompleteConnectAsync(coreBaseUrl, slug, rawEntry, null);
    }

    /// <summary>
    /// Where the unauthenticated part of the connection — the workspace
    /// resolve — should find the server. Called before authenticating so
    /// the first request already goes to the right instance.
    /// </summary>
    private void PointApiAt(string coreBaseUrl, string slug) =>
        _api.UpdateConnection(new ConnectionSettings
        {
            CoreBaseUrl = coreBaseUrl,
            WorkspaceSlug = slug,
        });

    /// <summary>
    /// Shared tail of all sign-in paths: resolve the workspace over the
    /// API, persist the new connection, and close with a successful
    /// DialogResult.
    /// </summary>
    private async Task CompleteConnectAsync(
        string coreBaseUrl,
        string slug,
        string rawEntry,
        StoredCredential? credential)
    {
        // A WorkspaceId of zero or less is treated as "not found", because no exception is raised
        // for it.
        var resolved = await _api.ResolveWorkspaceAsync(slug);
        if (resolved.WorkspaceId <= 0)
        {
            ShowError("Workspace not found. Check the workspace slug.");
            // This return path throws nothing, so the caller's catch blocks never unlock the
            // dialog and it must be done here.
            SetBusy(false);
            return;
        }

        var current = ConnectionSettingsLoader.Load();
        var updatedHistory = UpdateHistory(current?.WorkspaceHistory ?? new List<string>(), rawEntry);
        var rememberMe = ChkRememberMe.IsChecked == true;

        // Display and Inventor preferences are carried over from the previous file. With no file,
        // the defaults are DebugMode false, WindowVisible true and target "LinkedDefinition".
        var newSettings = new ConnectionSettings
        {
            CoreBaseUrl = coreBaseUrl,
            WorkspaceSlug = slug,
            WorkspaceId = resolved.WorkspaceId,
            TenantApiBaseUrl = resolved.TenantApiBaseUrl.TrimEnd('/'),
            WorkspaceName = resolved.Name,
            WorkspaceEntry = rawEntry,
            WorkspaceHistory = updatedHistory,
            DebugMode = current?.DebugMode ?? false,
            RememberMe = rememberMe,
            AuthenticationMode = _auth.AuthenticationMode,
            WindowVisible = current?.WindowVisible ?? true,
            InventorThumbnailPropertyDefId = current?.InventorThumbnailPropertyDefId,
            InventorThumbnailTarget = current?.InventorThumbnailTarget ?? "LinkedDefinition",
        };

        ConnectionSettingsLoader.Save(newSettings);

        // The stored password is kept only when remember-me is on and the password path supplied
        // it. API-key and browser sign-ins always clear it.
        if (rememberMe
            && credential != null)
        {
            CredentialStorage.Save(credential);
        }
        else
        {
            CredentialStorage.Clear();
        }

        // Replaces the partial connection set by PointApiAt with the full one, including the
        // tenant API URL.
        _api.UpdateConnection(newSettings);

        // DialogResult true tells whoever called ShowDialog that a connection was saved.
        DialogResult = true;
        Close();
    }

    internal static (string CoreBaseUrl, string Slug) ParseWorkspaceEntry(string entry) =>
        WorkspaceAddress.Parse(entry);

    private void CboWorkspace_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdateResolvedTarget();
    }

    private void UpdateResolvedTarget()
    {
        var entry = CboWorkspace.Text.Trim();
        if (string.IsNullOrWhiteSpace(entry))
        {
            TxtResolvedTarget.Text = string.Empty;
            return;
        }

        var (coreBaseUrl, slug) = ParseWorkspaceEntry(entry);
        // For an address that parses to an empty slug, the preview warns before Connect would
        // reject it.
        TxtResolvedTarget.Text = string.IsNullOrWhiteSpace(slug)
            ? $"Signs in at {coreBaseUrl} — no workspace name found in the address"
            : $"Signs in at {coreBaseUrl} · workspace \"{slug}\"";
    }

    /// <summary>
    /// Moves the entry to the front and drops case-insensitive duplicates. For example,
    /// ["b","A","c"] plus "a" gives ["a","b","c"].
    /// </summary>
    private static List<string> UpdateHistory(List<string> current, string entry)
    {
        var updated = new List<string> { entry };
        updated.AddRange(current.Where(x => !string.Equals(x, entry, StringComparison.OrdinalIgnoreCase)));
        // The history keeps at most ten addresses, so the oldest ones beyond the tenth are
        // dropped.
        if (updated.Count > 10) updated.RemoveRange(10, updated.Count - 10);
        return updated;
    }

    private void ShowError(string message)
    {
        TxtStatus.Text = message;
        TxtStatus.Foreground = System.Windows.Media.Brushes.Red;
        TxtStatus.Visibility = Visibility.Visible;
    }

    private void ShowInfo(string message)
    {
        TxtStatus.Text = message;
        TxtStatus.Foreground = System.Windows.Media.Brushes.Gray;
        TxtStatus.Visibility = Visibility.Visible;
    }

    private void HideStatus() => TxtStatus.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Locks every input and sign-in button, so no second sign-in can start while one is pending.
    /// </summary>
    private void SetBusy(bool busy)
    {
        BtnConnect.IsEnabled = !busy;
        BtnConnect.Content = busy ? "Connecting..." : "Connect";
        CboWorkspace.IsEnabled = !busy;
        TxtEmail.IsEnabled = !busy;
        TxtPassword.IsEnabled = !busy;
        LoginTabs.IsEnabled = !busy;
        TxtClientId.IsEnabled = !busy;
        TxtClientSecret.IsEnabled = !busy;
        BtnForgetApiKey.IsEnabled = !busy;
        ChkRememberMe.IsEnabled = !busy;
        BtnMicrosoft.IsEnabled = !busy;
        BtnGoogle.IsEnabled = !busy;
    }
}
