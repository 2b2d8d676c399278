using System.IO;

namespace EltaVik.Diagnostics;

/// <summary>
/// Writes a daily log file into the EltaVik application-data folder, the one File > View log files opens.
/// Errors are always written; other lines only in debug mode.
/// </summary>
public static class ConnectLogger
{
    private static readonly object Gate = new();

    public static bool IsDebugMode { get; set; }

    internal static string LogFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "FentaZa", "EltaVik", $"EltaVik-{DateTime.Now:yyyyMMdd}.log");

    public static void Log(string tag, string message, bool error = false)
    {
        if (!error && !IsDebugMode) return;
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {(error ? "ERROR" : "INFO ")} [{tag}] {message}{Environment.NewLine}";
        // Logging never fails the operation that logs.
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
                File.AppendAllText(LogFile, line);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public static void LogError(string tag, string message) => Log(tag, message, error: true);
}
