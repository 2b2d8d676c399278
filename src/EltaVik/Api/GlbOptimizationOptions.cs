/*
 * Builds the 3D model optimization settings from an optional JSON node and rejects them if they
 * fall outside the allowed values. A null node or a missing key falls back to the record's
 * defaults: Full, 5, 0 and 10.
 */
using System.Text.Json.Nodes;

namespace EltaVik.Api;

public sealed record GlbOptimizationOptions(
    string Quality = "Full", double MinimumSizeMb = 5, int TargetTriangles = 0, double TargetSizeMb = 10)
{
    public static GlbOptimizationOptions Read(JsonNode? node)
    {
        // The defaults here repeat the constructor defaults, so a key that is missing or null ends
        // up with the same value as a record created with no arguments.
        var options = new GlbOptimizationOptions(
            node?["Quality"]?.GetValue<string>() ?? "Full",
            node?["MinimumSizeMb"]?.GetValue<double>() ?? 5d,
            node?["TargetTriangles"]?.GetValue<int>() ?? 0,
            node?["TargetSizeMb"]?.GetValue<double>() ?? 10d);
        // Quality must be one of the three exact, case-sensitive names. Both sizes must lie
        // between 0 and 4096 inclusive, and triangles between 0 and 100,000,000. IsFinite is
        // needed because NaN fails both the < and > checks and would otherwise pass. For example,
        // TargetSizeMb 5000 throws.
        if (options.Quality is not ("Full" or "Balanced" or "Lightweight")
            || !double.IsFinite(options.MinimumSizeMb) || !double.IsFinite(options.TargetSizeMb)
            || options.TargetSizeMb < 0 || options.TargetSizeMb > 4096
            || options.MinimumSizeMb < 0 || options.MinimumSizeMb > 4096
            || options.TargetTriangles is < 0 or > 100_000_000)
            throw new InvalidOperationException("Choose valid 3D optimization settings in the Import Profile.");
        return options;
    }
}
