/*
 * Checks what an external rule run hands back before it is used. A bundle lists artifact paths and
 * import profile names, and its Validate throws PublishingValidationException unless the schema
 * version, GUID correlation id, operation, profile names and every required file hold up. Model
 * runs need only the metadata file plus optional previews, while drawings need four files. A skip
 * reply is instead checked against the request that caused it and turned into a successful
 * response flagged as skipped.
 */
namespace FentaZa.Vault.PublishingCore;

public sealed record RulePublishingContext(
    PublisherSettings Settings,
    PublishingSource Source);

public sealed class RuleBundle
{
    public int SchemaVersion { get; set; } = 1;
    public string Operation { get; set; } = "Drawing";
    public string CorrelationId { get; set; } = "";
    public string MetadataPath { get; set; } = "";
    public string PdfPath { get; set; } = "";
    public string BomPath { get; set; } = "";
    public string PartsListPath { get; set; } = "";
    public string? ThumbnailPath { get; set; }
    public string? GlbPath { get; set; }
    public string MetadataProfile { get; set; } = "Inventor Model Item";
    public string BomProfile { get; set; } = "Inventor Parts List";
    public string ExecutingUserEmail { get; set; } = "";
    public string VaultContextPath { get; set; } = "";
    public string? ThumbnailWarning { get; set; }
    public bool ValidateOnly { get; set; }
    /// <summary>
    /// The match is exact and case-sensitive. Validate rejects anything other than "Drawing" or
    /// "Model", so after validation a false value means a drawing.
    /// </summary>
    public bool IsModel => Operation == "Model";
    public EltaVik.Api.ModelAssetFiles ModelAssets => new(ThumbnailPath, GlbPath, ThumbnailWarning);
    public void Validate()
    {
        // Guid.TryParse accepts several layouts, so a braced id or one without hyphens also
        // passes. Only the parse is checked, not which format was used.
        if (SchemaVersion != 1 || !Guid.TryParse(CorrelationId, out _)) throw new PublishingValidationException("The rule returned an invalid bundle identifier.");
        if (Operation != "Drawing" && Operation != "Model") throw new PublishingValidationException("Unknown rule bundle operation.");
        // A BOM profile is required only for drawings.
        if (string.IsNullOrWhiteSpace(MetadataProfile) || !IsModel && string.IsNullOrWhiteSpace(BomProfile)) throw new PublishingValidationException("Both import profile names are required.");
        // Each path must be absolute, exist and have at least one byte. A drive-relative path such
        // as C:file fails IsPathFullyQualified.
        foreach (var path in IsModel ? new[] { MetadataPath } : new[] { MetadataPath, PdfPath, BomPath, PartsListPath })
            if (!Path.IsPathFullyQualified(path) || !File.Exists(path) || new FileInfo(path).Length == 0) throw new PublishingValidationException("A rule bundle artifact is missing or empty.");
        // Preview files are accepted only for model operations.
        foreach (var path in new[] { ThumbnailPath, GlbPath }.Where(p => !string.IsNullOrWhiteSpace(p)))
            if (!IsModel || !Path.IsPathFullyQualified(path!) || !File.Exists(path) || new FileInfo(path!).Length == 0) throw new PublishingValidationException("A model preview artifact is missing or invalid.");
        if (!string.IsNullOrWhiteSpace(GlbPath))
        {
            // The length test comes first in the || chain, so the three reads never run past the
            // end of the file. The chain's order also fixes which header field each read returns.
            using var stream = File.OpenRead(GlbPath); using var reader = new BinaryReader(stream);
            // BinaryReader reads little-endian, so the three reads are the GLB header's magic,
            // version 2 and declared total length. The length must equal the file size, which
            // rejects truncated files. 20 bytes is this header plus one chunk header.
            if (stream.Length < 20 || reader.ReadUInt32() != 0x46546C67 || reader.ReadUInt32() != 2 || reader.ReadUInt32() != stream.Length) throw new PublishingValidationException("Inventor did not produce a valid GLB 2.0 file.");
        }
    }
}

public sealed record RuleBundleResponse(
    string CorrelationId,
    bool Success,
    bool ValidationOnly,
    PublishingResult? Result,
    string? ErrorType,
    int? HttpStatus,
    string? Message)
{
    public ModelPublishingResult? ModelResult { get; init; }
    public bool Skipped { get; init; }
    public int? WorkspaceId { get; init; }
    public string? WorkspaceSlug { get; init; }
}

public sealed record RuleSkipResult(
    int SchemaVersion,
    string CorrelationId,
    string Operation,
    string PartNumber,
    string StockNumber,
    bool ValidationOnly,
    string Message)
{
    /// <summary>
    /// Returns a successful response with Skipped set and no Result, so callers have to look at
    /// Skipped, not Success, to tell a skip from a publish. For example, with modelOnly true, an
    /// Operation of "Drawing" throws even if every other field matches.
    /// </summary>
    public RuleBundleResponse Validate(string correlationId, bool modelOnly, bool validationOnly)
    {
        // A skip must echo this request's correlation, operation and validation mode. Both numbers
        // must be present but blank, and the message must match exactly.
        if (SchemaVersion != 1 || !Guid.TryParse(CorrelationId, out _) || CorrelationId != correlationId
            || Operation != (modelOnly ? "Model" : "Drawing") || ValidationOnly != validationOnly
            || PartNumber is null || StockNumber is null
            || !string.IsNullOrWhiteSpace(PartNumber) || !string.IsNullOrWhiteSpace(StockNumber)
            || Message != "Skipped: both Part Number and Stock Number are empty.")
            throw new PublishingValidationException("The rule returned an invalid or mismatched skip result.");
        return new(CorrelationId, true, ValidationOnly, null, null, null, Message) { Skipped = true };
    }
}
