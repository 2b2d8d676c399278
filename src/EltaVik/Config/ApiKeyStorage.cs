using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EltaVik.Config;

/// <summary>
/// Remembered integration API key, tied to the Core address it was verified against.
/// </summary>
public sealed class StoredApiKey
{
    public string CoreBaseUrl { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
}

/// <summary>
/// Stores the API key encrypted with Windows DPAPI, like TokenStorage.
/// </summary>
public static class ApiKeyStorage
{
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("EltaVik.v1.apikey");

    private static string FilePath =>
        Path.Combine(ConnectSessionProfile.StorageDirectory, "apikey.protected");

    public static void Save(StoredApiKey credential)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(credential);
        var protectedBlob = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, protectedBlob);
    }

    public static StoredApiKey? Load()
    {
        if (!File.Exists(FilePath))
            return null;
        try
        {
            var protectedBlob = File.ReadAllBytes(FilePath);
            var json = ProtectedData.Unprotect(
                protectedBlob, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<StoredApiKey>(json);
        }
        catch
        {
            // A wrong Windows user, a corrupted file or bad JSON all read as no saved key.
            return null;
        }
    }

    public static void Clear()
    {
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }
}
