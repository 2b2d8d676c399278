/*
 * Immutable record of byte, triangle and component counts before and after a GLB upload, plus
 * quality, error and reason.
 */
namespace EltaVik.Api;

public sealed record GlbOptimizationReport(
    string Quality,
    bool Applied,
    long OriginalBytes,
    long UploadedBytes,
    int OriginalTriangles,
    int UploadedTriangles,
    int Nodes,
    int Meshes,
    int Primitives,
    int OriginalComponents,
    int UploadedComponents,
    float MaximumRelativeError,
    string Reason)
{
    public long? TargetBytes { get; init; }

    /// <summary>
    /// Stays null unless set in an initializer, which is distinct from false.
    /// </summary>
    public bool? TargetReached { get; init; }

    public string? Warning { get; init; }
}
