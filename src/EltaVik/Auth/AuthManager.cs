/*
 * Keeps one sign-in session in one of two modes and mirrors it into the API client and,
 * optionally, into local storage. In User mode, a login (password or browser-based external)
 * yields access and refresh tokens. These are validated, stored, and applied as the client's
 * bearer token, and EnsureValidTokenAsync refreshes them under a lock when they are within a
 * minute of expiry. In ApiKey mode, a client id and secret are verified against the server and set
 * as a key connection, and per-user delegated tokens are fetched on demand for publishing. Saved
 * material is tied to the mode and the server URL it was issued under, and is dropped when either
 * differs.
 */
using System.Globalization;
using System.Net;
using System.Security.Claims;
using Microsoft.IdentityModel.JsonWebTokens;
using EltaVik.Api;
using EltaVik.Config;
using EltaVik.Diagnostics;

namespace EltaVik.Auth;

/// <summary>
/// Owns the active session: login, silent refresh, and token persistence.
/// </summary>
public sealed class AuthManager
{
    /// <summary>
    /// The client is the one that actually carries credentials; this class pushes state into it
    /// through SetBearerToken, SetKeyConnection and ClearBearerToken.
    /// </summary>
    private readonly FentaZaApiClient _api;
    private readonly IAuthStorage _storage;
    /// <summary>
    /// User-mode session only; the ApiKey paths set it to null.
    /// </summary>
    private StoredTokens? _tokens;
    /// <summary>
    /// Kept in memory so re-verification and delegated tokens can reuse it without reading storage.
    /// </summary>
    private StoredApiKey? _apiKey;
    /// <summary>
    /// Set only after a key verification succeeds; ApplyToken and Logout reset it, so it never
    /// coexists with a user bearer token.
    /// </summary>
    private bool _keyConnected;

    public AuthManager(
        FentaZaApiClient api,
        AuthenticationMode authenticationMode = AuthenticationMode.User,
        IAuthStorage? storage = null)
    {
        _api = api;
        AuthenticationMode = authenticationMode;
        _storage = storage ?? new ProtectedAuthStorage();
    }

    public AuthenticationMode AuthenticationMode { get; private set; }
    public string? CurrentUserEmail { get; private set; }
    public string? CurrentUserId { get; private set; }
    public event Action? AuthStateChanged;

    /// <summary>True once we believe a valid session exists.</summary>
    public bool IsAuthenticated =>
        _keyConnected || _tokens is not null
        && !string.IsNullOrWhiteSpace(_tokens.AccessToken)
        && !IsExpired(_tokens.AccessToken, TimeSpan.Zero);

    /// <summary>
    /// Whether tokens are written to protected local storage. When off, tokens are kept in
    /// memory for the current session only.
    /// </summary>
    public bool PersistTokens { get; set; }

    /// <summary>
    /// One permit, so at most one refresh runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    /// <summary>
    /// Try to restore a saved session on startup, then refresh it. Safe to call on a
    /// background thread. Returns false when the user must log in interactively.
    /// </summary>
    public async Task<bool> TryRestoreSessionAsync(CancellationToken ct = default)
    {
        // With persistence off, anything left over from an earlier persisted session is wiped, so
        // stored credentials do not outlive the setting.
        if (!PersistTokens)
        {
            _storage.ClearTokens();
            _storage.ClearApiKey();
            return false;
        }
        _tokens = _storage.LoadTokens();
        // Tokens saved under the other mode or a different server are ignored; an empty stored
        // server URL is accepted as matching.
        if (_tokens is not null
            && (_tokens.AuthenticationMode != AuthenticationMode
                || (!string.IsNullOrEmpty(_tokens.CoreBaseUrl) && !SameCore(_tokens.CoreBaseUrl))))
            _tokens = null;

        // ApiKey mode never uses user tokens and also deletes them from storage; success requires
        // a live verification call.
        if (AuthenticationMode == AuthenticationMode.ApiKey)
        {
            StoredApiKey? credential = _storage.LoadApiKey();
            _apiKey = credential is not null && SameCore(credential.CoreBaseUrl) ? credential : null;
            _tokens = null;
            _storage.ClearTokens();
            return _apiKey is not null && await TryRefreshAsync(ct);
        }

        if (_tokens is null) return false;

        // Still comfortably valid: attach it, no network hit needed yet.
        if (!IsExpired(_tokens.AccessToken, TimeSpan.FromMinutes(1)))
        {
            // A token expiring within the next minute is sent to refresh instead; for example, one
            // with 30 seconds left is not applied here.
            ApplyToken(_tokens.AccessToken);
            return true;
        }

        // Expired: try the refresh token once.
        return await TryRefreshAsync(ct);
    }

    /// <summary>Interactive login against the configured FentaZa API.</summary>
    public async Task LoginAsync(string email, string password, CancellationToken ct = default)
    {
        // The mode and state change only after the call succeeds; a failed login throws before
        // anything is touched.
        var response = await _api.LoginAsync(email, password, ct);
        AuthenticationMode = AuthenticationMode.User;
        _apiKey = null;
        AcceptLogin(response);
    }

    public async Task LoginWithApiKeyAsync(string clientId, string clientSecret, CancellationToken ct = default)
    {
        // The id is trimmed before use and storage, but the secret is kept exactly as entered.
        var workspace = await _api.VerifyApiKeyConnectionAsync(clientId.Trim(), clientSecret, ct);
        AuthenticationMode = AuthenticationMode.ApiKey;
        _apiKey = new StoredApiKey
        {
            CoreBaseUrl = _api.CoreBaseUrl,
            ClientId = clientId.Trim(),
            ClientSecret = clientSecret,
        };
        AcceptKeyConnection(workspace);
    }

    /// <summary>
    /// A key connection has no user identity. With _tokens null, StoreTokens deletes stored tokens
    /// and saves the key only when persisting.
    /// </summary>
    private void AcceptKeyConnection(WorkspaceResolveDto workspace)
    {
        _tokens = null;
        _keyConnected = true;
        CurrentUserEmail = null;
        CurrentUserId = null;
        StoreTokens();
        _api.SetKeyConnection(workspace);
        AuthStateChanged?.Invoke();
    }

    public async Task<TokenResponse> GetDelegatedPublishingTokenAsync(
        string executingUserEmail, CancellationToken ct = default)
    {
        if (AuthenticationMode != AuthenticationMode.ApiKey)
            throw new InvalidOperationException("Delegated publishing requires an integration API key.");
        if (string.IsNullOrWhiteSpace(executingUserEmail))
            throw new InvalidOperationException("The releasing user's Autodesk account email is required; publishing cannot proceed without an executing user.");
        // Falls back to the stored key only when persistence is on.
        var credential = _apiKey ?? (PersistTokens ? _storage.LoadApiKey() : null);
        if (credential is null || !SameCore(credential.CoreBaseUrl))
            throw new InvalidOperationException("Configure the integration API key in Connect before publishing.");
        var token = await _api.LoginWithApiKeyAsync(
            credential.ClientId, credential.ClientSecret, ct, executingUserEmail.Trim());
        // The returned token must be well formed and unexpired, carry the caller's email (compared
        // case-insensitively after trimming), and carry a delegate-workspace claim equal to the
        // client's WorkspaceId in invariant form (workspace 42 must appear as "42"). It must also
        // not be flagged integration-only. It is returned to the caller and never applied to the
        // client.
        ValidateAccessToken(token.Token);
        var jwt = new JsonWebTokenHandler().ReadJsonWebToken(token.Token);
        var hasWorkspace = jwt.Claims.Any(c =>
            c.Type == "fentaza_delegate_workspace"
            && c.Value == _api.WorkspaceId.ToString(CultureInfo.InvariantCulture));
        if (!string.Equals(ReadEmailFromJwt(token.Token), executingUserEmail.Trim(), StringComparison.OrdinalIgnoreCase)
            || !hasWorkspace || jwt.Claims.Any(c => c.Type == "fentaza_integration_only" && c.Value == "true"))
            throw new InvalidOperationException("The API did not authorize this releasing user for the configured workspace.");
        return token;
    }

    /// <summary>
    /// Opens the system browser at the API's external-login page and waits for the API to bounce
    /// back to the loopback listener with a one-time code, which is exchanged for a normal session.
    /// <paramref name="provider"/> is "Google" or "ADSK" and must match the API's external cookie
    /// scheme name.
    /// </summary>
    public async Task LoginExternalAsync(string provider, CancellationToken ct = default)
    {
        // The using block disposes the listener on every exit, including cancellation and errors
        // from the exchange.
        using var listener = new LoopbackAuthListener();
        listener.Start();
        var url = _api.ExternalLoginUrl(provider, listener.RedirectUrl);
        ConnectLogger.Log("Auth", $"External sign-in via {provider}, listening on {listener.RedirectUrl}", false);
        // Shell execute hands the URL to the system's default browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        var code = await listener.WaitForCodeAsync(ct);
        var response = await _api.ExchangeExternalCodeAsync(code, ct);
        AuthenticationMode = AuthenticationMode.User;
        _apiKey = null;
        AcceptLogin(response);
    }

    /// <summary>
    /// The token is checked before anything is stored. The current mode and server URL are saved
    /// with it so a later restore can reject mismatches.
    /// </summary>
    private void AcceptLogin(LoginResponse response)
    {
        ValidateAccessToken(response.TokenInfo.Token);
        _tokens = new StoredTokens
        {
            AuthenticationMode = AuthenticationMode,
            CoreBaseUrl = _api.CoreBaseUrl,
            AccessToken = response.TokenInfo.Token,
            RefreshToken = response.TokenInfo.RefreshToken,
        };
        StoreTokens();
        // ApplyToken raises AuthStateChanged, so it runs last, after the tokens are already set
        // and stored.
        ApplyToken(_tokens.AccessToken);
    }

    /// <summary>
    /// Storage always ends up matching memory: tokens are saved only if present and persisting,
    /// otherwise cleared. The key is saved only when persisting in ApiKey mode with a key held,
    /// otherwise cleared.
    /// </summary>
    private void StoreTokens()
    {
        if (_tokens is not null && PersistTokens)
            _storage.SaveTokens(_tokens);
        else
            _storage.ClearTokens();
        if (PersistTokens && AuthenticationMode == AuthenticationMode.ApiKey && _apiKey is not null)
            _storage.SaveApiKey(_apiKey);
        else
            _storage.ClearApiKey();
    }

    /// <summary>Clear the local session (e.g. the user hits log out).</summary>
    public void Logout(bool forgetApiKey = false)
    {
        _tokens = null;
        _apiKey = null;
        _keyConnected = false;
        CurrentUserEmail = null;
        CurrentUserId = null;
        _storage.ClearTokens();
        // A persisted key survives a plain logout, so ApiKey mode can reconnect on the next
        // restore; forgetApiKey removes it too.
        if (forgetApiKey || !PersistTokens) _storage.ClearApiKey();
        _api.ClearBearerToken();
        AuthStateChanged?.Invoke();
    }

    /// <summary>
    /// Makes sure the in-memory bearer token is valid right now, refreshing it first
    /// under a lock so concurrent commands don't all refresh at once. Throws when
    /// the session can no longer be renewed.
    /// </summary>
    public async Task EnsureValidTokenAsync(CancellationToken ct = default)
    {
        // User-mode only; key connections never hold a bearer token to renew.
        if (AuthenticationMode == AuthenticationMode.ApiKey)
            throw new InvalidOperationException("API-key publishing requires the executing user's email from the publish request. Use User login for interactive file operations.");
        if (_tokens is null)
            throw new InvalidOperationException("Not authenticated.");
        // Refuses to send tokens issued by a different server after the configured endpoint
        // changes.
        if (!string.IsNullOrEmpty(_tokens.CoreBaseUrl) && !SameCore(_tokens.CoreBaseUrl))
            throw new InvalidOperationException("The authentication server changed. Please reconnect.");
        // Fast path without the lock when more than a minute of validity remains.
        if (!IsExpired(_tokens.AccessToken, TimeSpan.FromMinutes(1))) return;

        await _refreshLock.WaitAsync(ct);
        try
        {
            // Another caller may have refreshed while we waited.
            if (_tokens is not null && !IsExpired(_tokens.AccessToken, TimeSpan.FromMinutes(1)))
                return;
            // A failed refresh has already logged out inside TryRefreshAsync, so this exception
            // follows a cleared session.
            if (!await TryRefreshAsync(ct))
                throw new InvalidOperationException("Session expired. Please log in again.");
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Cheap check used before publish: confirms we have a live session without
    /// forcing a refresh on every command.
    /// </summary>
    public async Task<bool> TryEnsureAuthenticatedAsync(CancellationToken ct = default)
    {
        // In ApiKey mode this reports the last verification result and makes no network call.
        if (AuthenticationMode == AuthenticationMode.ApiKey) return _keyConnected;
        if (_tokens is null) return false;
        try
        {
            // Any failure, including the mode and server checks, becomes false instead of an
            // exception.
            await EnsureValidTokenAsync(ct);
            return IsAuthenticated;
        }
        catch { return false; }
    }

    /// <summary>
    /// For keys, a 401 logs out and forgets the stored key, while a 403 logs out but keeps it.
    /// Caller cancellation is rethrown, and any other error returns false and keeps the session as
    /// it is. For user tokens, any exception from the refresh logs out and returns false.
    /// </summary>
    private async Task<bool> TryRefreshAsync(CancellationToken ct)
    {
        if (AuthenticationMode == AuthenticationMode.ApiKey)
        {
            if (_apiKey is null || !SameCore(_apiKey.CoreBaseUrl)) return false;
            try
            {
                AcceptKeyConnection(await _api.VerifyApiKeyConnectionAsync(_apiKey.ClientId, _apiKey.ClientSecret, ct));
                return true;
            }
            catch (ApiException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                Logout(forgetApiKey: ex.StatusCode == HttpStatusCode.Unauthorized);
                return false;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return false; }
        }

        // Without a refresh token the session cannot be renewed, and nothing is cleared here.
        if (_tokens is null || string.IsNullOrWhiteSpace(_tokens.RefreshToken)) return false;
        try
        {
            var response = await _api.RefreshAsync(_tokens.AccessToken, _tokens.RefreshToken, ct);
            // Both tokens are replaced; the server may issue a new refresh token on every call.
            _tokens = new StoredTokens
            {
                AuthenticationMode = AuthenticationMode.User,
                CoreBaseUrl = _api.CoreBaseUrl,
                AccessToken = response.Token,
                RefreshToken = response.RefreshToken,
            };
            StoreTokens();
            ApplyToken(_tokens.AccessToken);
            return true;
        }
        catch
        {
            Logout();
            return false;
        }
    }

    /// <summary>
    /// Also ends any key connection. The user id is the first claim in token order whose type is in
    /// the list, so token order decides, not list order.
    /// </summary>
    private void ApplyToken(string accessToken)
    {
        _keyConnected = false;
        _api.SetBearerToken(accessToken);
        CurrentUserEmail = ReadEmailFromJwt(accessToken);
        var claims = new JsonWebTokenHandler().ReadJsonWebToken(accessToken).Claims;
        CurrentUserId = claims.FirstOrDefault(c =>
            c.Type is "sub" or "uid" or "UserId" or "nameid"
              or "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
        AuthStateChanged?.Invoke();
    }

    /// <summary>Whether token material issued under <paramref name="core"/> may be used with the current endpoint.</summary>
    private bool SameCore(string core) =>
        string.Equals(core.TrimEnd('/'), _api.CoreBaseUrl, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rejects empty tokens and tokens already past expiry, with no skew.
    /// </summary>
    private static void ValidateAccessToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token) || IsExpired(token, TimeSpan.Zero))
            throw new InvalidOperationException("The authentication server returned an invalid or expired token.");
    }

    /// <summary>True if the token is past (or within <paramref name="skew"/> of) its expiry.</summary>
    private static bool IsExpired(string jwt, TimeSpan skew)
    {
        // With ValidTo at 12:00 and a one-minute skew, the token counts as expired from 11:59. A
        // string that cannot be parsed counts as expired.
        try
        {
            var token = new JsonWebTokenHandler().ReadJsonWebToken(jwt);
            return DateTime.UtcNow >= token.ValidTo - skew;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Returns null when the token cannot be parsed or has neither email claim type.
    /// </summary>
    private static string? ReadEmailFromJwt(string jwt)
    {
        try
        {
            var token = new JsonWebTokenHandler().ReadJsonWebToken(jwt);
            return token.Claims.FirstOrDefault(c =>
                c.Type is "email" or "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")
                ?.Value;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>Production protected storage for access, refresh, and integration credentials.</summary>
internal sealed class ProtectedAuthStorage : IAuthStorage
{
    /// <summary>
    /// Each member forwards to the static TokenStorage or ApiKeyStorage.
    /// </summary>
    public StoredTokens? LoadTokens() => TokenStorage.Load();
    public void SaveTokens(StoredTokens tokens) => TokenStorage.Save(tokens);
    public void ClearTokens() => TokenStorage.Clear();
    public StoredApiKey? LoadApiKey() => ApiKeyStorage.Load();
    public void SaveApiKey(StoredApiKey credential) => ApiKeyStorage.Save(credential);
    public void ClearApiKey() => ApiKeyStorage.Clear();
}
