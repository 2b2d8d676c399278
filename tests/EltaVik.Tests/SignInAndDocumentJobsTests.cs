/*
 * Drives the client's sign-in and document calls end to end against ApiStub, a single local server
 * that the class fixture shares across every test in the class. Each test takes fresh clients,
 * AuthManagers and in-memory storage from stub.Session or stub.SignedIn, so whatever AuthManager
 * saves can be checked directly. Covers password, API key and browser sign-in, restoring,
 * refreshing and ending a session, checkout and check-in, and workspace lookup.
 */
using System.Net;
using System.Text;
using EltaVik.Api;
using EltaVik.Auth;
using EltaVik.Config;
using Microsoft.IdentityModel.JsonWebTokens;
using Xunit;

namespace EltaVik.Tests;

/// <summary>
/// The sign-in and document jobs of issue 6, run through the program's own classes against the
/// FentaZa API stand-in.
/// </summary>
public class SignInAndDocumentJobsTests(ApiStub stub) : IClassFixture<ApiStub>
{
    [Fact]
    public async Task PasswordSignIn_ResolvesTheWorkspace_AndAWrongPasswordStoresNothing()
    {
        // As SetupWindow: point the client at the server and slug, sign in, resolve, switch over.
        var (api, auth, storage) = stub.Session();
        // Only the core address and slug are known at this point, so the workspace must be found
        // through the core address before any tenant call.
        api.UpdateConnection(new ConnectionSettings { CoreBaseUrl = stub.Url, WorkspaceSlug = "acme" });
        await auth.LoginAsync(ApiStub.Email, ApiStub.Password);
        // The expected tenant address is trimmed so the comparison holds whether or not the server
        // address ends in a slash.
        var ws = await api.ResolveWorkspaceAsync("acme");
        Assert.Equal((7, "acme", "Acme Engineering", stub.Url.TrimEnd('/')), (ws.WorkspaceId, ws.Slug, ws.Name, ws.TenantApiBaseUrl));
        api.UpdateConnection(new ConnectionSettings
        {
            CoreBaseUrl = stub.Url, WorkspaceSlug = "acme", WorkspaceId = ws.WorkspaceId,
            TenantApiBaseUrl = ws.TenantApiBaseUrl.TrimEnd('/'), WorkspaceName = ws.Name,
        });
        Assert.True(auth.IsAuthenticated);
        Assert.Equal(ApiStub.Email, auth.CurrentUserEmail);
        // The saved tokens record the authentication mode and the core address of the sign-in they
        // came from.
        Assert.Equal((AuthenticationMode.User, api.CoreBaseUrl), (storage.Tokens?.AuthenticationMode, storage.Tokens?.CoreBaseUrl));
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(await api.DownloadFileAsync(103)));
        // A saved server address with a trailing slash and no tenant address reaches the same workspace.
        api.UpdateConnection(new ConnectionSettings { CoreBaseUrl = stub.Url + "/", WorkspaceId = 7 });
        // The settings above keep a trailing slash and omit the tenant address, and the download
        // must still reach workspace 7.
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(await api.DownloadFileAsync(103)));

        // A separate session over empty storage: a wrong password must raise ApiException with 401
        // and leave no signed-in user, no saved tokens and no saved key.
        var (_, refusedAuth, empty) = stub.Session();
        var refused = await Assert.ThrowsAsync<ApiException>(() => refusedAuth.LoginAsync(ApiStub.Email, "not-the-password"));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.False(refusedAuth.IsAuthenticated);
        Assert.Null(refusedAuth.CurrentUserEmail);
        Assert.Null(empty.Tokens);
        Assert.Null(empty.ApiKey);
    }

    [Fact]
    public async Task ApiKeySignIn_RemembersTheKey_AndDelegatesOnlyToMembers()
    {
        var (api, auth, storage) = stub.Session(AuthenticationMode.ApiKey);
        await auth.LoginWithApiKeyAsync(ApiStub.ClientId, ApiStub.ClientSecret);
        Assert.True(auth.IsAuthenticated);
        Assert.Equal((ApiStub.ClientId, ApiStub.ClientSecret, api.CoreBaseUrl),
            (storage.ApiKey?.ClientId, storage.ApiKey?.ClientSecret, storage.ApiKey?.CoreBaseUrl));
        Assert.Null(storage.Tokens);

        // The token is issued for a workspace member. ReadJsonWebToken only parses the token, so
        // the email claim is read without validating the signature.
        var token = await auth.GetDelegatedPublishingTokenAsync(ApiStub.Email);
        Assert.Equal(ApiStub.Email, new JsonWebTokenHandler().ReadJsonWebToken(token.Token).GetClaim("email").Value);
        using var http = new HttpClient();
        Assert.NotEmpty(await api.CreatePublishingClient(http, token.Token).DownloadFileAsync(103));

        // An address outside the workspace gets a 403 whose message says it is not a member.
        var refused = await Assert.ThrowsAsync<ApiException>(() => auth.GetDelegatedPublishingTokenAsync("eve@outsider.example"));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("not a member", refused.Message);
    }

    [Fact]
    public async Task ExternalSignIn_ThroughTheLoopbackListener_SignsInTheLinkedUser()
    {
        // Walks up from the test output folder to the first ancestor that holds EltaVik.slnx, the
        // root containing the stubs folder.
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repo.FullName, "EltaVik.slnx"))) repo = repo.Parent!;
        var stubs = Path.Combine(repo.FullName, "stubs");
        // Putting stubs first on PATH makes any lookup of xdg-open by name find this script before
        // any other.
        var browser = Path.Combine(stubs, "xdg-open");
        // The script must be executable to run, so missing execute bits are added. Unix modes are
        // skipped on Windows, where GetUnixFileMode is unsupported.
        if (!OperatingSystem.IsWindows() && !File.GetUnixFileMode(browser).HasFlag(UnixFileMode.UserExecute))
            File.SetUnixFileMode(browser, File.GetUnixFileMode(browser) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        var oldPath = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + oldPath);
        try
        {
            // Both providers must end signed in as the same linked account, with user-mode tokens
            // and access to exactly one workspace.
            foreach (var provider in new[] { "Microsoft", "Google" })
            {
                var (api, auth, storage) = stub.Session();
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                await auth.LoginExternalAsync(provider, timeout.Token);
                Assert.True(auth.IsAuthenticated);
                Assert.Equal("linus@acme.example", auth.CurrentUserEmail);
                Assert.Equal(AuthenticationMode.User, storage.Tokens?.AuthenticationMode);
                Assert.Single(await api.GetMyWorkspacesAsync());
            }
        }
        finally { Environment.SetEnvironmentVariable("PATH", oldPath); }
    }

    [Fact]
    public async Task SavedSession_IsRestoredAndRefreshed_AndLogoutForgetsTheKeyOnlyWhenAsked()
    {
        // A saved session restored at start, by a new session over the same storage.
        var (_, _, saved) = await stub.SignedIn();
        var (api, auth, _) = stub.Session(storage: saved);
        Assert.True(await auth.TryRestoreSessionAsync());
        Assert.Equal(ApiStub.Email, auth.CurrentUserEmail);
        Assert.NotEmpty(await api.DownloadFileAsync(103));
        auth.Logout();
        Assert.False(auth.IsAuthenticated);
        Assert.Null(saved.Tokens);

        // A token expiring within the minute is replaced before the call.
        var brief = new ApiStub { TokenLifetime = TimeSpan.FromSeconds(30) };
        // This second server is not fixture-managed, so it is started and disposed here. Its
        // 30-second tokens fall inside the one-minute window, so EnsureValidTokenAsync must
        // refresh at once.
        await brief.InitializeAsync();
        try
        {
            var (briefApi, briefAuth, briefStorage) = await brief.SignedIn();
            var before = briefStorage.Tokens!;
            await briefAuth.EnsureValidTokenAsync();
            Assert.NotEqual(before.AccessToken, briefStorage.Tokens?.AccessToken);
            Assert.NotEqual(before.RefreshToken, briefStorage.Tokens?.RefreshToken);
            Assert.Equal(ApiStub.Email, briefAuth.CurrentUserEmail);
            Assert.NotEmpty(await briefApi.DownloadFileAsync(103));
        }
        finally { await brief.DisposeAsync(); }

        // Key mode: a plain logout keeps the saved key for the next start; forgetting clears it.
        var (_, keyAuth, keyStorage) = stub.Session(AuthenticationMode.ApiKey);
        await keyAuth.LoginWithApiKeyAsync(ApiStub.ClientId, ApiStub.ClientSecret);
        keyAuth.Logout();
        Assert.False(keyAuth.IsAuthenticated);
        Assert.NotNull(keyStorage.ApiKey);
        var (_, restarted, _) = stub.Session(AuthenticationMode.ApiKey, keyStorage);
        Assert.True(await restarted.TryRestoreSessionAsync());
        restarted.Logout(forgetApiKey: true);
        Assert.Null(keyStorage.ApiKey);
        Assert.False(await stub.Session(AuthenticationMode.ApiKey, keyStorage).Auth.TryRestoreSessionAsync());
    }

    [Fact]
    public async Task DocumentCalls_CheckOutDownloadCheckInAndUndo_AndRefuseAnotherUsersCheckout()
    {
        var (api, _, _) = await stub.SignedIn();
        var path = Path.Combine(Path.GetTempPath(), "EltaVik-" + Guid.NewGuid().ToString("N") + ".ipt");
        try
        {
            // Check out, download, change and check in, twice: each check-in is a new version.
            var id = 101;
            var versions = new List<FentaZaApiClient.CheckInResult>();
            foreach (var text in new[] { "BRK-100 revision B\n", "BRK-100 revision C\n" })
            {
                // Each pass checks out the current file id, downloads it, overwrites it and checks
                // it in. The result's StoredFileId names the new version's file and becomes the id
                // checked out on the next pass.
                await api.CheckOutAsync(id, "ADA-PC");
                await File.WriteAllBytesAsync(path, await api.DownloadFileAsync(id));
                if (id == 101) Assert.Equal("Stand-in Inventor part BRK-100, revision A.\n", await File.ReadAllTextAsync(path));
                await File.WriteAllTextAsync(path, text);
                var result = await api.CheckInAsync(id, path);
                Assert.Equal(text, Encoding.UTF8.GetString(await api.DownloadFileAsync(result.StoredFileId)));
                versions.Add(result);
                id = result.StoredFileId;
            }
            // Both check-ins belong to entity 1002, the second version id is higher, and the
            // original file id and the two new ones are all distinct.
            Assert.All(versions, v => Assert.Equal(1002, v.EntityId));
            Assert.True(versions[1].EntityVerId > versions[0].EntityVerId);
            Assert.Equal(3, new[] { 101, versions[0].StoredFileId, versions[1].StoredFileId }.Distinct().Count());

            // Undo: the checkout is released, so a check-in is refused.
            await api.CheckOutAsync(103, "ADA-PC");
            await api.UndoCheckOutAsync(103);
            var notMine = await Assert.ThrowsAsync<ApiException>(() => api.CheckInAsync(103, path));
            Assert.Equal(HttpStatusCode.Conflict, notMine.StatusCode);

            // Held by grace.
            var held = await Assert.ThrowsAsync<ApiException>(() => api.CheckOutAsync(102, "ADA-PC"));
            // File 102 is checked out by another account, and the 409 message must name that
            // account's address.
            Assert.Equal(HttpStatusCode.Conflict, held.StatusCode);
            Assert.Contains("grace@acme.example", held.Message);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task Workspaces_ListTheUsersWorkspace_AndItsDefault()
    {
        var (api, _, _) = await stub.SignedIn();
        var only = Assert.Single(await api.GetMyWorkspacesAsync());
        Assert.Equal((7, "acme", "Acme Engineering"), (only.WorkspaceId, only.Slug, only.Name));
        Assert.Equal(7, await api.GetDefaultWorkspaceIdAsync());

        // A user without a default workspace gets none.
        var (graceApi, graceAuth, _) = stub.Session();
        // This account has no default workspace, so GetDefaultWorkspaceIdAsync must return null
        // rather than throw.
        await graceAuth.LoginAsync("grace@acme.example", "Grace-Hopper-1906");
        Assert.Null(await graceApi.GetDefaultWorkspaceIdAsync());
    }
}
