using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EltaVik.Auth;

/// <summary>
/// One-shot localhost HTTP listener for the external (Google/Autodesk) login flow: opens a free
/// port, hands the caller the local callback URL to point the system browser at, waits for the API
/// to bounce back with a code in the query string, and replies with a small "you can close this tab"
/// page.
/// </summary>
public sealed class LoopbackAuthListener : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port. Binding to loopback keeps it off other interfaces.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public int Port { get; private set; }
    /// <summary>
    /// Valid only after Start; until then Port is 0.
    /// </summary>
    public string RedirectUrl => $"http://127.0.0.1:{Port}/callback";

    public void Start()
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Blocks until the browser hits the callback URL (or <paramref name="ct"/> fires), writes a
    /// confirmation page, and returns the code the API placed on the query string. Throws
    /// InvalidOperationException if the API reported an error instead.
    /// </summary>
    public async Task<string> WaitForCodeAsync(CancellationToken ct)
    {
        // Accepts connections until one requests the callback path. A connection that sends no
        // request line within two seconds (a browser's speculative connection) or asks for another
        // path is closed unanswered.
        while (true)
        {
            using var client = await _listener.AcceptTcpClientAsync(ct);
            using var stream = client.GetStream();
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
            idle.CancelAfter(TimeSpan.FromSeconds(2));
            string requestLine;
            try { requestLine = await ReadRequestLineAsync(stream, idle.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { continue; }
            if (requestLine.Split(' ') is not [_, var target, ..] || target.Split('?')[0] != "/callback") continue;
            var query = ParseQuery(requestLine);

            query.TryGetValue("error", out var error);
            query.TryGetValue("code", out var code);
            var ok = string.IsNullOrWhiteSpace(error) && !string.IsNullOrWhiteSpace(code);
            // The page is written before any throw, so the browser always gets an answer.
            await RespondAsync(stream, ok, ct);

            if (!ok)
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                    ? "Sign-in did not return a code."
                    : error);
            // ok guarantees a non-blank code.
            return code!;
        }
    }

    private static async Task<string> ReadRequestLineAsync(NetworkStream stream, CancellationToken ct)
    {
        // Reads until the end of the request line, bounded by the buffer size.
        var buffer = new byte[8192];
        var total = 0;
        // Reads at most 8192 bytes; a longer request line is cut at that length.
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total), ct);
            if (read == 0) break;
            total += read;
            if (Encoding.ASCII.GetString(buffer, 0, total).Contains("\r\n")) break;
        }
        var raw = Encoding.ASCII.GetString(buffer, 0, total);
        var end = raw.IndexOf("\r\n", StringComparison.Ordinal);
        // If no CRLF arrived (early close or full buffer), the whole text is returned.
        return end < 0 ? raw : raw[..end];
    }

    private static Dictionary<string, string> ParseQuery(string requestLine)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var parts = requestLine.Split(' ');
        // E.g. "GET /callback?code=abc HTTP/1.1" gives a target of "/callback?code=abc".
        if (parts.Length < 2) return values;
        var q = parts[1].IndexOf('?');
        if (q < 0) return values;
        foreach (var pair in parts[1][(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
            // '+' becomes a space only in values. A key without '=' maps to "", and a repeated key
            // keeps its last value.
            var value = eq < 0 ? string.Empty : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
            values[key] = value;
        }
        return values;
    }

    private static async Task RespondAsync(NetworkStream stream, bool ok, CancellationToken ct)
    {
        var heading = ok ? "Signed in" : "Sign-in failed";
        var detail = ok
            ? "FentaZa Connect is signed in. You can close this tab and return to Connect."
            : "Sign-in did not complete. Return to FentaZa Connect for details.";
        var body = "<!doctype html><html><head><meta charset=\"utf-8\"><title>FentaZa Connect</title>"
                   + "<style>body{font-family:Segoe UI,system-ui,sans-serif;display:flex;align-items:center;"
                   + "justify-content:center;height:100vh;margin:0;color:#222}"
                   + ".card{border:1px solid #ddd;border-radius:8px;padding:32px 40px;max-width:420px;text-align:center}</style></head>"
                   + $"<body><div class=\"card\"><h2>{heading}</h2><p>{detail}</p></div></body></html>";
        var bytes = Encoding.UTF8.GetBytes(body);
        // Content-Length counts UTF-8 bytes, not characters. Connection: close because only one
        // response is ever sent.
        var head = "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nConnection: close\r\n"
                   + $"Content-Length: {bytes.Length}\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), ct);
        await stream.WriteAsync(bytes, ct);
        await stream.FlushAsync(ct);
    }

    public void Dispose()
    {
        // Errors from Stop are swallowed, so Dispose never throws.
        try { _listener.Stop(); }
        catch { }
    }
}
