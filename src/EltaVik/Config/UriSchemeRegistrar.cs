using Microsoft.Win32;

namespace EltaVik.Config;

/// <summary>
/// Registers the fentaza:// URI scheme in the user registry so that a
/// browser click on a fentaza:// link launches EltaVik.
/// The handler is the running executable itself (no installer needed).
/// </summary>
public static class UriSchemeRegistrar
{
    private const string SchemeName = "FentaZa";
    private const string RegistryBase = @"Software\Classes\FentaZa";

    /// <summary>
    /// Registers the scheme handler. Idempotent — safe to call on every start.
    /// </summary>
    public static void EnsureRegistered()
    {
        var exePath = Environment.ProcessPath ?? Environment.GetCommandLineArgs()[0];
        // Skips writing while the open command names this executable; a moved executable rewrites
        // the keys.
        if (IsRegistered(exePath))
            return;

        using var key = Registry.CurrentUser.CreateSubKey(RegistryBase);
        key.SetValue("", "URL:FentaZa Protocol");
        // The empty URL Protocol value marks the key as a URL scheme handler.
        key.SetValue("URL Protocol", "");

        using var iconKey = key.CreateSubKey(@"DefaultIcon");
        iconKey.SetValue("", $"\"{exePath}\",0");

        using var commandKey = key.CreateSubKey(@"shell\open\command");
        // %1 receives the full link, which SelectWorker uses to choose the user profile.
        commandKey.SetValue("", $"\"{exePath}\" \"%1\"");
    }

    public static void Unregister()
    {
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(RegistryBase, throwOnMissingSubKey: false);
        }
        catch { }
    }

    private static bool IsRegistered(string exePath)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                RegistryBase + @"\shell\open\command");
            if (key is null)
                return false;
            var existing = key.GetValue("")?.ToString() ?? "";
            return existing.Contains(exePath, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
