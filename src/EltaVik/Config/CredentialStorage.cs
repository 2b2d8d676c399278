/*
 * Remembers an email and password for the active profile. The credential is serialized to JSON and
 * encrypted with DPAPI in CurrentUser scope plus fixed entropy, then written as
 * credentials.protected in ConnectSessionProfile.StorageDirectory. Worker and user profiles
 * therefore keep separate files.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EltaVik.Config;

/// <summary>
/// Remembered sign-in credential.
/// DPAPI bound to the current Windows user profile.
/// </summary>
public sealed class StoredCredential
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
}

public static class CredentialStorage
{
    /// <summary>
    /// The same bytes must be passed to Protect and Unprotect; any other value makes Unprotect
    /// fail, which Load turns into null.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("EltaVik.v1.credentials");

    private static string FilePath =>
        Path.Combine(ConnectSessionProfile.StorageDirectory, "credentials.protected");

    public static void Save(StoredCredential credential)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(credential);
        var protectedBlob = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
        // Each save replaces the whole file.
        File.WriteAllBytes(FilePath, protectedBlob);
    }

    public static StoredCredential? Load()
    {
        if (!File.Exists(FilePath))
            return null;
        try
        {
            var protectedBlob = File.ReadAllBytes(FilePath);
            var json = ProtectedData.Unprotect(
                protectedBlob, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<StoredCredential>(json);
        }
        catch
        {
            // Any failure (unreadable file, a blob from another Windows user, or bad JSON) is
            // reported as null, the same as no saved credential.
            return null;
        }
    }

    public static void Clear()
    {
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }
}
