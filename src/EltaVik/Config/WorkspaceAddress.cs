using System.Linq;

namespace EltaVik.Config;

/// <summary>
/// Workspace addressing: a bare workspace slug for the hosted cloud, or a
/// full http(s) URL whose path names the workspace.
/// </summary>
internal static class WorkspaceAddress
{
    internal const string HostedCore = "https://core.fentaza.example";

    /// <summary>
    /// Resolve (core origin, lowercased workspace slug).  Anything that
    /// doesn't parse as an http(s) URL is treated as a bare slug — so missing
    /// or unusual schemes can never crash the parser.
    /// </summary>
    internal static (string Core, string Slug) Parse(string entry)
    {
        entry = entry.Trim();
        if (!Uri.TryCreate(entry, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("https" or "http"))
        {
            // Bare entry, trimmed then lowercased: "  Acme " gives (hosted core, "acme").
            return (HostedCore, entry.ToLowerInvariant());
        }

        // /w/{slug}/... (web links) or /{slug}/...
        var parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var raw = parts.Length >= 2 && parts[0].Equals("w", StringComparison.OrdinalIgnoreCase)
            ? parts[1]
            : parts.FirstOrDefault() ?? "";
        var slug = raw.ToLowerInvariant();

        var core = uri.Scheme + "://" + uri.Authority;
        // Web hosts take the same workspace paste — drive the hosted cloud.
        if (uri.Host.Equals("app.fentaza.example", StringComparison.OrdinalIgnoreCase) ||
            uri.Host.Equals("manage.fentaza.example", StringComparison.OrdinalIgnoreCase) ||
            uri.Host.Equals("api.fentaza.example", StringComparison.OrdinalIgnoreCase))
        {
            core = HostedCore;
        }
        else if (uri.IsLoopback && uri.Port is 5055 or 5135 or 7053 or 7081 or 7239)
        {
            core = "https://localhost:7273";
        }
        return (core, slug);
    }
}
