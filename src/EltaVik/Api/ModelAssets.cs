namespace EltaVik.Api;

/// <summary>
/// Preview files of a model publish: a PNG thumbnail and a GLB, either of which may be absent.
/// </summary>
public sealed record ModelAssetFiles(string? ThumbnailPath, string? GlbPath, string? ThumbnailWarning)
{
    public bool HasFiles => !string.IsNullOrWhiteSpace(ThumbnailPath) || !string.IsNullOrWhiteSpace(GlbPath);
}

/// <summary>
/// Stored file ids of the uploaded previews (null when not uploaded) and any warning.
/// </summary>
public sealed record ModelAssetsResult(int? ThumbnailStoredFileId, int? GlbStoredFileId, string? Warning)
{
    public GlbOptimizationReport? Optimization { get; init; }
}
