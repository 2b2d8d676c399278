/*
 * Maintains HKCU Run entries so the app starts at sign-in. The value name and flag follow
 * ConnectSessionProfile.IsWorker, so the profile must be initialized first. Unregister and
 * IsRegistered swallow registry errors.
 */
using Microsoft.Win32;

namespace EltaVik.Config;

/// <summary>
/// Manages Windows auto-start for FentaZa Connect.
/// Adds/removes an entry under HKCU\...\Run so the app launches on user sign-in.
/// </summary>
public static class StartupRegistrar
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static string AppName =>
        ConnectSessionProfile.IsWorker ? "EltaVik" : "EltaVik.User";

    /// <summary>
    /// Rewrites a bare quoted-path EltaVik entry: ApiKey installs gain --worker; others move to
    /// EltaVik.User with --user.
    /// </summary>
    public static void PreserveLegacyRegistration()
    {
        var legacy = ConnectionSettingsLoader.LoadFrom(ConnectSessionProfile.LegacySettingsFile);
        if (legacy is null) return;
        var exe = Environment.ProcessPath;
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        // Only a value that is exactly the quoted current executable path, with no arguments, is
        // migrated; entries with flags, a different path or a missing Run key stop here.
        if (key?.GetValue("EltaVik")?.ToString() != $"\"{exe}\"") return;
        if (legacy.AuthenticationMode == AuthenticationMode.ApiKey)
        {
            // ApiKey installs keep the EltaVik name and gain --worker, matching what
            // EnsureRegistered writes for the worker.
            key.SetValue("EltaVik", $"\"{exe}\" --worker");
            return;
        }
        // An existing EltaVik.User entry is left untouched; in either case the bare EltaVik value
        // is then removed.
        if (key.GetValue("EltaVik.User") is null)
            key.SetValue("EltaVik.User", $"\"{exe}\" --user");
        key.DeleteValue("EltaVik", throwOnMissingValue: false);
    }

    public static void EnsureRegistered()
    {
        var exe = Environment.ProcessPath ?? Environment.GetCommandLineArgs()[0];
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        // A missing Run key is not created; registration is simply skipped.
        if (key is null) return;
        // Example: a worker at C:\A\EltaVik.exe expects "\"C:\A\EltaVik.exe\" --worker" under
        // EltaVik. A missing value compares as empty and is written; the comparison ignores case,
        // so a path differing only in case is left alone.
        var expected = $"\"{exe}\" {(ConnectSessionProfile.IsWorker ? "--worker" : "--user")}";
        var current = key.GetValue(AppName)?.ToString() ?? "";
        if (current.Equals(expected, StringComparison.OrdinalIgnoreCase)) return;
        key.SetValue(AppName, expected);
    }

    public static void Unregister()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            key?.DeleteValue(AppName, throwOnMissingValue: false);
        }
        catch { }
    }

    public static bool IsRegistered()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return key?.GetValue(AppName) is not null;
        }
        catch { return false; }
    }
}
