/*
 * Decides, once per process, whether the executable runs as the worker or the user profile, and
 * derives the storage folder, settings file and instance suffix from that choice. Initialize must
 * run first. It reads the legacy EltaVik.json beside the executable, picks the profile through
 * SelectWorker, and when needed seeds the User subfolder from those legacy settings. Until
 * Initialize sets it, IsWorker stays false, so early callers get the user paths.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;

namespace EltaVik.Config;

/// <summary>
/// Selects and prepares the executable's session profile: worker or user.
/// </summary>
public static class ConnectSessionProfile
{
    public static bool IsWorker { get; private set; }
    public static string Name => IsWorker ? "Worker" : "User";

    public static string StorageDirectory =>
        StorageDirectoryFor(IsWorker, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

    /// <summary>
    /// The worker uses the EltaVik folder itself (empty segment); the user profile adds a User
    /// subfolder one level below it.
    /// </summary>
    public static string StorageDirectoryFor(bool worker, string appData) =>
        Path.Combine(appData, "FentaZa", "EltaVik", worker ? "" : "User");

    /// <summary>
    /// The worker keeps reading EltaVik.json beside the executable; only the user profile keeps
    /// its settings in AppData.
    /// </summary>
    public static string SettingsFile => IsWorker ? LegacySettingsFile :
        Path.Combine(StorageDirectory, "connection.json");

    public static string LegacySettingsFile =>
        Path.Combine(AppContext.BaseDirectory, "EltaVik.json");

    /// <summary>
    /// Joins the profile name, the current Windows user's SID and the process session id with dots,
    /// so worker and user instances of the same account in the same session get distinct suffixes.
    /// </summary>
    public static string InstanceSuffix =>
        Name + "." + WindowsIdentity.GetCurrent().User!.Value + "." + Process.GetCurrentProcess().SessionId;

    public static void Initialize(string[] args)
    {
        var legacy = ReadLegacy();
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var userFolder = Path.Combine(appData, "FentaZa", "EltaVik", "User");
        var userSettings = Path.Combine(userFolder, "connection.json");
        // Whether user settings exist is checked before PrepareUserProfile can create them, so a
        // first run still sees them as missing.
        IsWorker = SelectWorker(args, legacy?.AuthenticationMode, File.Exists(userSettings));
        // A worker returns without migrating unless the legacy mode is User; a null legacy
        // compares as not User and also returns.
        if (IsWorker && legacy?.AuthenticationMode != AuthenticationMode.User) return;
        if (legacy is not null) PrepareUserProfile(legacy, userFolder);
    }

    public static void PrepareUserProfile(ConnectionSettings legacy, string userFolder)
    {
        var userSettings = Path.Combine(userFolder, "connection.json");
        // Existing user settings are never overwritten, so the migration happens at most once.
        if (File.Exists(userSettings)) return;
        Directory.CreateDirectory(userFolder);
        var wasUser = legacy.AuthenticationMode == AuthenticationMode.User;
        legacy.AuthenticationMode = AuthenticationMode.User;
        // The passed legacy object is changed in place; RememberMe is cleared only when the mode
        // is being switched to User from another mode.
        if (!wasUser) legacy.RememberMe = false;
        File.WriteAllText(userSettings, JsonSerializer.Serialize(legacy));
        // Only installs that were already in User mode carry their protected token and credential
        // files over.
        if (!wasUser) return;
        foreach (var name in new[] { "tokens.protected", "credentials.protected" })
        {
            // The source is the parent of userFolder, which is the worker's storage folder; a file
            // already in the target is kept.
            var source = Path.Combine(Path.GetDirectoryName(userFolder)!, name);
            var target = Path.Combine(userFolder, name);
            if (File.Exists(source) && !File.Exists(target)) File.Copy(source, target);
        }
    }

    public static bool SelectWorker(string[] args, AuthenticationMode? legacyMode, bool userConfigured)
    {
        // Explicit worker flags win even if --user is also present.
        if (args.Contains("--worker") || args.Contains("--headless-bundle")) return true;
        // Any legacy mode other than ApiKey, including no legacy file at all, selects the user
        // profile.
        if (args.Contains("--user") || args.Any(a => a.StartsWith("fentaza://", StringComparison.OrdinalIgnoreCase)) ||
            legacyMode != AuthenticationMode.ApiKey) return false;
        // Example: no flags and legacy ApiKey select the worker only while the user profile has no
        // connection.json; once it exists, the result is the user profile.
        return !userConfigured;
    }

    /// <summary>
    /// A missing file, an IO error or malformed JSON all yield null, the same as having no legacy
    /// settings.
    /// </summary>
    private static ConnectionSettings? ReadLegacy()
    {
        try
        {
            return File.Exists(LegacySettingsFile)
                ? JsonSerializer.Deserialize<ConnectionSettings>(File.ReadAllText(LegacySettingsFile))
                : null;
        }
        catch (IOException) { return null; }
        catch (JsonException) { return null; }
    }
}
