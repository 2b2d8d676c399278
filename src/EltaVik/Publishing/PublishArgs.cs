/*
 * Turns a command-line argument array into a publish request. TryParse looks for one of four
 * command flags and hands off to one of two builders: the model path needs --key and --file, while
 * the entity, drawing and children paths need --profile and --metadata. Each flag's value is the
 * token right after it. A missing required value, or metadata that fails to read, yields null
 * rather than a partial object.
 */
using EltaVik.Api;
using System.IO;
using System.Text.Json;

namespace EltaVik.Publishing;

public sealed class PublishArgs
{
    public ModelAssetFiles? ModelAssets { get; init; }
    public string? ComponentRowsPath { get; set; }
    public EnumPublishCommandType CommandType { get; init; }
    public string? EntityKey { get; init; }
    /// <summary>
    /// Stays empty for model requests, which never read --profile.
    /// </summary>
    public string ProfileName { get; init; } = "";
    public Dictionary<string, string> Metadata { get; init; } = [];
    public string? FilePath { get; init; }
    public string? BomPath { get; init; }
    public string? ExecutingUserEmail { get; init; }
    /// <summary>
    /// Set by the bare presence of --update-latest-version, which takes no value.
    /// </summary>
    public bool UpdateLatestVersion { get; init; }

    /// <summary>
    /// The first flag present wins, in this order: entity, drawing, children, model. Returns null
    /// if no flag is present, required values are missing or the metadata cannot be read.
    /// </summary>
    public static PublishArgs? TryParse(string[] args)
    {
        if (args.Contains("--publish-entity"))
            return TryParseCommand(args, EnumPublishCommandType.Entity);
        if (args.Contains("--publish-drawing"))
            return TryParseCommand(args, EnumPublishCommandType.Drawing);
        if (args.Contains("--publish-children"))
            return TryParseCommand(args, EnumPublishCommandType.Children);
        if (args.Contains("--publish-model"))
            return TryParseModel(args);

        return null;
    }

    private static PublishArgs? TryParseModel(string[] args)
    {
        var key = GetFlag(args, "--key");
        var filePath = GetFlag(args, "--file");
        // A whitespace-only value counts as missing, so "--key ' '" fails the parse.
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(filePath))
            return null;

        return new PublishArgs
        {
            CommandType = EnumPublishCommandType.Model3D,
            EntityKey = key.Trim(),
            FilePath = filePath,
            ExecutingUserEmail = GetFlag(args, "--executing-user-email")
        };
    }

    private static PublishArgs? TryParseCommand(string[] args, EnumPublishCommandType type)
    {
        var profileName = GetFlag(args, "--profile");
        var metaArg = GetFlag(args, "--metadata");
        // Short-circuiting means ReadMetadata runs only when both values are present, and a null
        // from it fails the whole parse.
        if (string.IsNullOrWhiteSpace(profileName) || string.IsNullOrWhiteSpace(metaArg)
            || ReadMetadata(metaArg) is not { } metadata)
            return null;

        return new PublishArgs
        {
            CommandType = type,
            ProfileName = profileName,
            Metadata = metadata,
            FilePath = GetFlag(args, "--file"),
            BomPath = GetFlag(args, "--bom"),
            ExecutingUserEmail = GetFlag(args, "--executing-user-email"),
            UpdateLatestVersion = args.Contains("--update-latest-version")
        };
    }

    private static string? GetFlag(string[] args, string flag)
    {
        var index = Array.IndexOf(args, flag);
        // Only the first occurrence of a flag counts, and a flag followed by another flag takes
        // that flag as its value. With ["--file"] as the whole array, index is 0 and 0 + 1 < 1 is
        // false, so the result is null.
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    private static Dictionary<string, string>? ReadMetadata(string metaArg)
    {
        try
        {
            // An argument naming an existing file is read as UTF-8 JSON; any other text is parsed
            // directly as inline JSON. Values must be JSON strings, so {"rev": 2} throws and lands
            // in the catch.
            var json = File.Exists(metaArg)
                ? File.ReadAllText(metaArg, System.Text.Encoding.UTF8)
                : metaArg;
            // A JSON null yields empty metadata. Malformed JSON or an unreadable file is logged
            // and fails the parse, as missing metadata does.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                   ?? new Dictionary<string, string>();
        }
        catch (Exception ex)
        {
            Diagnostics.ConnectLogger.LogError("Publish", $"The metadata could not be read: {ex.Message}");
            return null;
        }
    }
}
