/*
 * Persists the core URL, access and refresh tokens and authentication mode as JSON encrypted with
 * DPAPI for the current Windows user, in tokens.protected inside
 * ConnectSessionProfile.StorageDirectory. Save replaces the file, Load returns null when the file
 * is missing, cannot be decrypted or holds malformed JSON, and Clear deletes it. Because the
 * folder follows IsWorker, each profile keeps its own tokens.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EltaVik.Config;

/// <summary>
/// Stores tokens encrypted with Windows DPAPI.
/// Only the current Windows user account can decrypt the file.
/// </summary>
public sealed class StoredTokens
{
    public string CoreBaseUrl { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";

    /// <summary>
    /// A token file whose JSON lacks this property loads as User mode.
    /// </summary>
    public AuthenticationMode AuthenticationMode { get; set; } = AuthenticationMode.User;
}

public static class TokenStorage
{
    /// <summary>
    /// Must match between Save and Load; a different value makes every stored file undecryptable.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("EltaVik.v1.tokens");

    private static string FilePath =>
        Path.Combine(ConnectSessionProfile.StorageDirectory, "tokens.protected");

    public static void Save(StoredTokens tokens)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(tokens);
        var protectedBlob = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, protectedBlob);
    }

    public static StoredTokens? Load()
    {
        if (!File.Exists(FilePath))
            return null;

        try
        {
            var protectedBlob = File.ReadAllBytes(FilePath);
            var json = ProtectedData.Unprotect(
                protectedBlob, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<StoredTokens>(json);
        }
        catch
        {
            // Decryption or parse failures are treated like an absent file.
            return null;
        }
    }

    public static void Clear()
    {
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }

    /// <summary>
    /// Only checks that the file is present; a file that Load cannot decrypt still counts as
    /// existing.
    /// </summary>
    public static bool Exists() => File.Exists(FilePath);
}
