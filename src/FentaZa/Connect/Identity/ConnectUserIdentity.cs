/*
 * Carries the signed-in Connect user's identity from the Connect process to a caller running as
 * the same Windows user in the same session, over a named pipe. ServeAsync answers each pipe
 * connection with one JSON-encoded identity followed by a newline. Read and ReadFrom connect,
 * collect bytes up to that newline and pass them to Decode, which deserializes and then runs
 * Validate. Both ends build their pipe name from PipeName, so they meet only when they share the
 * user and session. Validate accepts a capture time no more than 30 seconds away, so each answer
 * is fresh for a single read.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Mail;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Text;

namespace FentaZa.Connect.Identity;

/// <summary>
/// The capture time travels as a round-trip "O" string, so Validate can require that exact format
/// and a zero offset.
/// </summary>
[DataContract]
public sealed class ConnectUserIdentity
{
    [DataMember]
    public string Email { get; set; } = "";

    [DataMember]
    public string UserId { get; set; } = "";

    [DataMember]
    public string CapturedAtUtc { get; set; } = "";

    [DataMember]
    public string Error { get; set; } = "";

    /// <summary>
    /// Every failure in the first check throws the same sign-in message. For example, an identity
    /// carrying Error, a capture time 31 seconds from now in either direction, or a time ending in
    /// "+01:00" is rejected.
    /// </summary>
    public void Validate()
    {
        if (!string.IsNullOrEmpty(Error) ||
            string.IsNullOrWhiteSpace(Email) || Email.Length > 320 ||
            string.IsNullOrWhiteSpace(UserId) || UserId.Length > 256 ||
            Email.IndexOfAny(['\r', '\n']) >= 0 || UserId.IndexOfAny(['\r', '\n']) >= 0 ||
            !DateTimeOffset.TryParseExact(CapturedAtUtc, "O",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var captured) ||
            captured.Offset != TimeSpan.Zero ||
            Math.Abs((DateTimeOffset.UtcNow - captured).TotalSeconds) > 30)
        {
            throw new InvalidOperationException(
                "Sign into FentaZa Connect using User login before publishing or releasing in Vault.");
        }
        if (!string.Equals(new MailAddress(Email).Address, Email, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The FentaZa Connect user identity is invalid.");
    }
}

public static class ConnectUserIdentityProtocol
{
    public static string PipeName
    {
        get
        {
            // Each read of the property opens a fresh identity and process handle and disposes
            // both. The name joins the user's SID and the session ID, so another user, or the same
            // user in another session, gets a different pipe.
            using var user = WindowsIdentity.GetCurrent();
            using var process = Process.GetCurrentProcess();
            var sid = user.User?.Value
                ?? throw new InvalidOperationException("Windows user identity is unavailable.");
            return "EltaVik.UserIdentity." + sid + "." +
                process.SessionId.ToString();
        }
    }

    public static string Encode(ConnectUserIdentity identity)
    {
        using var stream = new MemoryStream();
        new DataContractJsonSerializer(typeof(ConnectUserIdentity)).WriteObject(stream, identity);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static ConnectUserIdentity Decode(string json)
    {
        // This 4096-character cap matches the byte cap in ReadAsync.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 4096)
            throw new InvalidOperationException("Invalid FentaZa Connect identity response.");
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
        // A null or non-identity result is rejected before Validate, so callers of Decode receive
        // only validated identities.
        if (new DataContractJsonSerializer(typeof(ConnectUserIdentity)).ReadObject(stream)
            is not ConnectUserIdentity identity)
            throw new InvalidOperationException("Invalid FentaZa Connect identity response.");
        identity.Validate();
        return identity;
    }

    public static ConnectUserIdentity Read()
    {
        return ReadFrom(PipeName);
    }

    public static ConnectUserIdentity ReadFrom(string pipeName)
    {
        // Blocks the calling thread until the asynchronous exchange finishes or fails.
        return ReadAsync(pipeName).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Connect's side of the pipe: answers each connection with one encoded identity and a
    /// newline, the signed-in user's, or one carrying Error when no user is signed in. Runs until
    /// <paramref name="ct"/> is cancelled.
    /// </summary>
    public static async Task ServeAsync(string pipeName, EltaVik.Auth.AuthManager auth, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // This allows one server instance at a time. Each loop pass creates a new instance
                // and disposes it after its single reply, which frees the name for the next pass.
                await using var server = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                // Only a user login has a releasing user; an API-key connection has none.
                var identity = auth.IsAuthenticated && auth.AuthenticationMode == EltaVik.Config.AuthenticationMode.User
                    ? new ConnectUserIdentity
                    {
                        Email = auth.CurrentUserEmail ?? "",
                        UserId = auth.CurrentUserId ?? "",
                        CapturedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
                    }
                    : new ConnectUserIdentity { Error = "No FentaZa user is signed in." };
                // The newline frames the reply; the reader stops at it and ignores anything after
                // it.
                var line = Encoding.UTF8.GetBytes(Encode(identity) + "\n");
                await server.WriteAsync(line, ct).ConfigureAwait(false);
                await server.FlushAsync(ct).ConfigureAwait(false);
                // Windows discards what the reader has not taken yet when the server closes.
                if (OperatingSystem.IsWindows()) server.WaitForPipeDrain();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (IOException)
            {
                // A reader that left early, or a pipe that could not be created: pause, then
                // serve again.
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
        }
    }

    private static async Task<ConnectUserIdentity> ReadAsync(string pipeName)
    {
        try
        {
            // Four seconds covers the whole exchange, and the connect step waits at most 1500 ms.
            // CurrentUserOnly refuses a pipe server that another user owns.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using var pipe = new NamedPipeClientStream(".", pipeName,
                PipeDirection.In, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await pipe.ConnectAsync(1500, timeout.Token).ConfigureAwait(false);
            var character = new byte[1];
            using var response = new MemoryStream();
            // The loop reads one byte at a time, so it never takes bytes past the newline. It
            // stops once more than 4096 bytes have been collected, or when the server closes the
            // pipe first. Both cases throw the invalid-response error.
            while (response.Length <= 4096)
            {
                var read = await pipe.ReadAsync(character, 0, 1, timeout.Token).ConfigureAwait(false);
                if (read == 0) break;
                // The bytes are decoded only after the newline arrives, so a multi-byte UTF-8
                // character is never split.
                if (character[0] == '\n') return Decode(Encoding.UTF8.GetString(response.ToArray()));
                response.WriteByte(character[0]);
            }
            throw new InvalidOperationException("Invalid FentaZa Connect identity response.");
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException
            or UnauthorizedAccessException)
        {
            // Connect failures, timeouts and access denials all become one sign-in message. The
            // InvalidOperationException from Decode or Validate is outside the filter and passes
            // through unchanged.
            throw new InvalidOperationException(
                "Start FentaZa Connect and sign in using User login before publishing or releasing in Vault.");
        }
    }
}
