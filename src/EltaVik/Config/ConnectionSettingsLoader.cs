using System.IO;
using System.Text.Json;

namespace EltaVik.Config;

/// <summary>
/// Loads saved FentaZa Connect settings for the current session profile.
/// </summary>
public static class ConnectionSettingsLoader
{
    private static string FilePath => ConnectSessionProfile.SettingsFile;

    /// <summary>
    /// Returns settings if any have been saved, null otherwise.
    /// </summary>
    public static ConnectionSettings? Load() => LoadFrom(FilePath);

    /// <summary>Loads settings from an explicit path.</summary>
    public static ConnectionSettings? LoadFrom(string path)
    {
        if (!File.Exists(path))
            return null;

        // An empty, unreadable or malformed file loads as null, the same as a missing one, so
        // callers treat it as never saved.
        try
        {
            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json))
                return null;

            // A file holding the JSON literal null also yields null here.
            var settings = JsonSerializer.Deserialize<ConnectionSettings>(json);

            // Older installs defaulted to the old api origin.
            // Self-heal so existing installs don't need a re-login.
            if (settings is not null &&
                string.Equals(settings.CoreBaseUrl?.TrimEnd('/'), "https://api.fentaza.example",
                    StringComparison.OrdinalIgnoreCase))
            {
                settings.CoreBaseUrl = "https://core.fentaza.example";
            }

            return settings;
        }
        catch (JsonException) { return null; }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Writes to the current profile's file; for a worker that is beside the executable, otherwise
    /// under AppData.
    /// </summary>
    public static void Save(ConnectionSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var json = JsonSerializer.Serialize(settings,
            new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(FilePath, json);
    }

    /// <summary>True if any saved settings exist.</summary>
    public static bool Exists() => Load() is not null;
}
