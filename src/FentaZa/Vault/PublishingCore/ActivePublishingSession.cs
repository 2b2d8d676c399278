/*
 * Pins the API client's connection when constructed, then checks before and after each delegated
 * publishing token request that Connect is still signed in with an API key and still points at the
 * same workspace and base URLs. Any change throws PublishingValidationException.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EltaVik.Api;
using EltaVik.Auth;
using EltaVik.Config;
namespace FentaZa.Vault.PublishingCore;
public sealed class ActivePublishingSession
{
    private readonly FentaZaApiClient api;
    private readonly AuthManager auth;
    public ConnectionSettings Connection { get; }
    public ActivePublishingSession(FentaZaApiClient api, AuthManager auth)
    {
        this.api = api;
        this.auth = auth;
        // This snapshot is taken once, and every later EnsureActive call compares the live
        // connection against it.
        Connection = api.GetConnectionSnapshot();
        PublisherSettings.ValidateActiveConnection(Connection);
        EnsureActive();
    }
    private void EnsureActive()
    {
        var current = api.GetConnectionSnapshot();
        if (!auth.IsAuthenticated || auth.AuthenticationMode != AuthenticationMode.ApiKey) throw new PublishingValidationException("Connect must be signed in with an API key to publish a Vault job.");
        if (current.WorkspaceId != Connection.WorkspaceId || !string.Equals(current.CoreBaseUrl.TrimEnd('/'), Connection.CoreBaseUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) || !string.Equals(current.TenantApiBaseUrl.TrimEnd('/'), Connection.TenantApiBaseUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) throw new PublishingValidationException("Connect's workspace changed during publishing. Retry the job in the intended workspace.");
    }
    public async Task<TokenResponse> GetTokenAsync(string email, CancellationToken ct)
    {
        // The check after the await stops a token from being returned if the workspace changed
        // while the request was in flight.
        EnsureActive(); var token = await auth.GetDelegatedPublishingTokenAsync(email, ct); EnsureActive(); return token;
    }
}
