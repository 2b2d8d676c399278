/*
 * Exercises session pieces that need no API server: ConnectUserIdentityProtocol's identity line
 * and the named pipe that serves it from an AuthManager, the loopback listener that waits for a
 * sign-in redirect, the logger's debug switch and the thumbnail extractor's failure path. Only the
 * logger test touches shared state: it toggles the static ConnectLogger.IsDebugMode and restores
 * it.
 */
using System.Net.Sockets;
using System.Text;
using EltaVik.Api;
using EltaVik.Auth;
using EltaVik.Config;
using EltaVik.Diagnostics;
using EltaVik.Inventor;
using FentaZa.Connect.Identity;
using Xunit;

namespace EltaVik.Tests;

public class SessionPartsTests
{
    /// <summary>
    /// Builds a valid identity whose CapturedAtUtc defaults to now in round-trip "O" format;
    /// callers override fields to build the rejected cases.
    /// </summary>
    static ConnectUserIdentity Identity(string email = "ada@acme.example", string? captured = null) => new()
    {
        Email = email, UserId = "u-1", CapturedAtUtc = captured ?? DateTimeOffset.UtcNow.ToString("O"),
    };

    [Fact]
    public void IdentityLine_AcceptsOnlyAFreshPlainUserIdentity()
    {
        var decoded = ConnectUserIdentityProtocol.Decode(ConnectUserIdentityProtocol.Encode(Identity()));
        Assert.Equal(("ada@acme.example", "u-1"), (decoded.Email, decoded.UserId));
        // Decode must throw InvalidOperationException for each case: a capture 31 seconds old, the
        // time written with a +02:00 offset or in "u" format, an email ending in a newline, and an
        // identity that carries only an Error.
        foreach (var bad in new[]
                 {
                     Identity(captured: DateTimeOffset.UtcNow.AddSeconds(-31).ToString("O")),
                     Identity(captured: DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(2)).ToString("O")),
                     Identity(captured: DateTime.UtcNow.ToString("u")),
                     Identity("ada@acme.example\n"),
                     new ConnectUserIdentity { Error = "No FentaZa user is signed in." },
                 })
            Assert.Throws<InvalidOperationException>(() => ConnectUserIdentityProtocol.Decode(ConnectUserIdentityProtocol.Encode(bad)));
        // Validate alone rejects an address that includes a display name.
        Assert.Throws<InvalidOperationException>(() => Identity("Ada <ada@acme.example>").Validate());
        Assert.Throws<InvalidOperationException>(() => ConnectUserIdentityProtocol.Decode(new string(' ', 5000)));
    }

    [Fact]
    public async Task IdentityPipe_ServesTheSignedInUserOrAnError()
    {
        // The pipe name is unique per run, so one run does not meet another server's pipe.
        var pipe = "EltaVik.Tests." + Guid.NewGuid().ToString("N");
        // The stored unsigned token is valid for an hour, yet the AuthManager counts as signed out
        // until TryRestoreSessionAsync loads it.
        var storage = new MemoryAuthStorage
        {
            Tokens = new StoredTokens { AccessToken = TestJwt.Create("ada@acme.example", "u-7", DateTime.UtcNow.AddHours(1)) },
        };
        var auth = new AuthManager(new FentaZaApiClient(new HttpClient(), new ConnectionSettings { CoreBaseUrl = "" }),
            AuthenticationMode.User, storage) { PersistTokens = true };
        using var stop = new CancellationTokenSource();
        var serving = ConnectUserIdentityProtocol.ServeAsync(pipe, auth, stop.Token);

        // ReadFrom is synchronous, so it runs on a pool thread. Before the restore, the server
        // answers with an error that ReadFrom throws.
        var error = await Task.Run(() => Assert.Throws<InvalidOperationException>(() => ConnectUserIdentityProtocol.ReadFrom(pipe)));
        Assert.Contains("Sign into FentaZa Connect", error.Message);
        // After the restore, the pipe serves the user taken from the token, whose sub claim is
        // u-7.
        Assert.True(await auth.TryRestoreSessionAsync());
        var identity = await Task.Run(() => ConnectUserIdentityProtocol.ReadFrom(pipe));
        Assert.Equal(("ada@acme.example", "u-7"), (identity.Email, identity.UserId));

        stop.Cancel();
        await serving;
    }

    /// <summary>
    /// The query is URL-decoded, so %2B becomes + and + becomes a space. A callback with neither a
    /// code nor an error yields a fixed message, and each case still gets a 200 page.
    /// </summary>
    [Theory]
    [InlineData("/callback?code=a%2Bb&state=1", "a+b", null)]
    [InlineData("/callback?error=access+denied", null, "access denied")]
    [InlineData("/callback", null, "Sign-in did not return a code.")]
    public async Task LoopbackListener_ReturnsTheCodeOrTheError(string target, string? code, string? error)
    {
        using var listener = new LoopbackAuthListener();
        listener.Start();
        var waiting = listener.WaitForCodeAsync(CancellationToken.None);
        using (var client = new TcpClient())
        {
            await client.ConnectAsync("127.0.0.1", listener.Port);
            var stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"GET {target} HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));
            // ReadToEndAsync completes only once the listener closes the connection, so the whole
            // page is read.
            var page = await new StreamReader(stream).ReadToEndAsync();
            Assert.StartsWith("HTTP/1.1 200 OK", page);
            Assert.Contains(code is null ? "Sign-in failed" : "Signed in", page);
        }
        // An error faults the wait with an InvalidOperationException whose message is the decoded
        // error.
        if (code is not null) Assert.Equal(code, await waiting);
        else Assert.Equal(error, (await Assert.ThrowsAsync<InvalidOperationException>(() => waiting)).Message);
    }

    [Fact]
    public async Task LoopbackListener_PassesOverAnIdleConnectionAndOtherPaths()
    {
        using var listener = new LoopbackAuthListener();
        listener.Start();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var waiting = listener.WaitForCodeAsync(timeout.Token);
        // A browser's speculative connection that sends nothing, then a request for another path.
        using var idle = new TcpClient();
        await idle.ConnectAsync("127.0.0.1", listener.Port);
        var clients = new List<TcpClient>();
        // The favicon request must not end the wait; only the callback carrying a code completes
        // it.
        foreach (var target in new[] { "/favicon.ico", "/callback?code=abc" })
        {
            var client = new TcpClient();
            clients.Add(client);
            await client.ConnectAsync("127.0.0.1", listener.Port);
            await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes($"GET {target} HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));
        }
        Assert.Equal("abc", await waiting);
        clients.ForEach(c => c.Dispose());
    }

    [Fact]
    public void Logger_WritesInformationOnlyInDebugModeAndErrorsAlways()
    {
        // IsDebugMode is static, so its value is saved here and restored for the other tests.
        var was = ConnectLogger.IsDebugMode;
        var marker = Guid.NewGuid().ToString("N");
        try
        {
            ConnectLogger.IsDebugMode = false;
            ConnectLogger.Log("Test", "quiet " + marker);
            ConnectLogger.LogError("Test", "error " + marker);
            ConnectLogger.IsDebugMode = true;
            ConnectLogger.Log("Test", "debug " + marker);
        }
        finally { ConnectLogger.IsDebugMode = was; }
        // Both calls are expected to append "[category] message" lines to LogFile, with Log
        // writing only while IsDebugMode is on.
        var log = File.ReadAllText(ConnectLogger.LogFile);
        Assert.DoesNotContain("quiet " + marker, log);
        Assert.Contains("[Test] error " + marker, log);
        Assert.Contains("[Test] debug " + marker, log);
    }

    [Fact]
    public async Task ThumbnailExtractor_ReportsAnErrorWithoutTheWindowsShell()
    {
        // Three bytes are not a valid part file, so ExtractAsync must report the failure in Error
        // with a null Png rather than throw.
        var part = Path.Combine(Directory.CreateTempSubdirectory().FullName, "bracket.ipt");
        await File.WriteAllBytesAsync(part, [1, 2, 3]);
        var thumbnail = await InventorThumbnailExtractor.ExtractAsync(part);
        Assert.Null(thumbnail.Png);
        Assert.False(string.IsNullOrWhiteSpace(thumbnail.Error));
    }
}
