using System.Text;
using System.Text.Json;
using EltaVik.Auth;
using EltaVik.Config;

namespace EltaVik.Tests;

/// <summary>Keeps what AuthManager stores in memory (DPAPI does not run on Linux).</summary>
public sealed class MemoryAuthStorage : IAuthStorage
{
    public StoredTokens? Tokens { get; set; }
    public StoredApiKey? ApiKey { get; set; }
    public StoredTokens? LoadTokens() => Tokens;
    public void SaveTokens(StoredTokens tokens) => Tokens = tokens;
    public void ClearTokens() => Tokens = null;
    public StoredApiKey? LoadApiKey() => ApiKey;
    public void SaveApiKey(StoredApiKey credential) => ApiKey = credential;
    public void ClearApiKey() => ApiKey = null;
}

/// <summary>An unsigned JWT of the shape the client reads (it checks no signature).</summary>
public static class TestJwt
{
    public static string Create(string email, string sub, DateTime expires)
    {
        static string Part(object value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return Part(new { alg = "none", typ = "JWT" }) + "." +
               Part(new { email, sub, exp = new DateTimeOffset(expires).ToUnixTimeSeconds() }) + ".";
    }
}

/// <summary>
/// The FentaZa API stand-in on a free loopback port, and the program's own client and session
/// over it, joined as the start joins them.
/// </summary>
public sealed class ApiStub : Xunit.IAsyncLifetime
{
    public const string Email = "ada@acme.example", Password = "Ada-Lovelace-1815";
    public const string ClientId = "acme-connect-key", ClientSecret = "acme-secret-7f3c9d";
    private Microsoft.AspNetCore.Builder.WebApplication? _app;
    public string Url => _app!.Urls.First();
    public TimeSpan? TokenLifetime { get; init; }

    public async Task InitializeAsync() =>
        _app = await FentaZa.ApiStub.FentaZaApiStub.StartAsync("http://127.0.0.1:0", null, TokenLifetime);

    public async Task DisposeAsync() => await _app!.DisposeAsync();

    public ConnectionSettings Connection(AuthenticationMode mode = AuthenticationMode.User) => new()
    {
        CoreBaseUrl = Url, TenantApiBaseUrl = Url, WorkspaceId = 7, WorkspaceSlug = "acme",
        WorkspaceName = "Acme Engineering", AuthenticationMode = mode, RememberMe = true,
    };

    public (Api.FentaZaApiClient Api, AuthManager Auth, MemoryAuthStorage Storage) Session(
        AuthenticationMode mode = AuthenticationMode.User, MemoryAuthStorage? storage = null)
    {
        storage ??= new MemoryAuthStorage();
        var api = new Api.FentaZaApiClient(new HttpClient(), Connection(mode));
        return (api, new AuthManager(api, mode, storage) { PersistTokens = true }, storage);
    }

    /// <summary>A session signed in as ada, or with the API key.</summary>
    public async Task<(Api.FentaZaApiClient Api, AuthManager Auth, MemoryAuthStorage Storage)> SignedIn(
        AuthenticationMode mode = AuthenticationMode.User)
    {
        var session = Session(mode);
        if (mode == AuthenticationMode.ApiKey) await session.Auth.LoginWithApiKeyAsync(ClientId, ClientSecret);
        else await session.Auth.LoginAsync(Email, Password);
        return session;
    }
}
