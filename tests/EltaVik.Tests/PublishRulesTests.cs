/*
 * Unit tests for the publishing rules that need no server. They cover command-line parsing,
 * reading optimisation options from JSON, the on-disk publish journal, source version checks, BOM
 * row checks against the published uses, and validation of a rule's skip result.
 */
using System.Text.Json.Nodes;
using EltaVik.Api;
using EltaVik.Publishing;
using FentaZa.Vault.PublishingCore;
using Xunit;

namespace EltaVik.Tests;

public class PublishRulesTests
{
    [Fact]
    public void TryParse_TakesTheFirstCommandAndItsValues()
    {
        // --metadata is given a path to a JSON file here, and inline JSON in the entity case
        // below.
        var metadataFile = Path.GetTempFileName();
        File.WriteAllText(metadataFile, "{\"Part Number\":\"P-1\"}");
        var drawing = PublishArgs.TryParse(["--publish-children", "--publish-drawing", "--profile", "Drawings",
            "--metadata", metadataFile, "--file", "d.pdf", "--bom", "b.xlsx", "--executing-user-email", "a@b.c", "--update-latest-version"])!;
        Assert.Equal(EnumPublishCommandType.Drawing, drawing.CommandType);
        Assert.Equal("Drawings", drawing.ProfileName);
        Assert.Equal("P-1", drawing.Metadata["Part Number"]);
        Assert.Equal(("d.pdf", "b.xlsx", "a@b.c", true), (drawing.FilePath, drawing.BomPath, drawing.ExecutingUserEmail, drawing.UpdateLatestVersion));

        var entity = PublishArgs.TryParse(["--publish-entity", "--profile", "Items", "--metadata", "{\"Name\":\"X\"}"])!;
        Assert.Equal(EnumPublishCommandType.Entity, entity.CommandType);
        Assert.Equal("X", entity.Metadata["Name"]);

        // The key is trimmed of its surrounding spaces.
        var model = PublishArgs.TryParse(["--publish-model", "--key", " P-1 ", "--file", "m.glb"])!;
        Assert.Equal((EnumPublishCommandType.Model3D, "P-1", "m.glb"), (model.CommandType, model.EntityKey, model.FilePath));
    }

    /// <summary>
    /// Returns null for no publish command, a missing --metadata, a --profile with no value after
    /// it, a model without --file, and metadata that is not valid JSON.
    /// </summary>
    [Theory]
    [InlineData("--open")]
    [InlineData("--publish-entity", "--profile", "Items")]
    [InlineData("--publish-children", "--metadata", "{}", "--profile")]
    [InlineData("--publish-model", "--key", "P-1")]
    [InlineData("--publish-entity", "--profile", "Items", "--metadata", "{oops")]
    public void TryParse_ReturnsNullWithoutACommandOrItsRequiredValues(params string[] args)
    {
        Assert.Null(PublishArgs.TryParse(args));
    }

    [Fact]
    public void OptimizationOptions_DefaultMissingValuesAndRejectInvalidOnes()
    {
        // A null node gives the default options.
        Assert.Equal(new GlbOptimizationOptions(), GlbOptimizationOptions.Read(null));
        Assert.Equal(new GlbOptimizationOptions("Balanced", 1, 500, 2),
            GlbOptimizationOptions.Read(JsonNode.Parse("{\"Quality\":\"Balanced\",\"MinimumSizeMb\":1,\"TargetTriangles\":500,\"TargetSizeMb\":2}")));
        // Quality is matched case-sensitively. A 5000 MB target is rejected, as are a negative
        // minimum size and a negative triangle count.
        foreach (var bad in new[] { "{\"Quality\":\"balanced\"}", "{\"TargetSizeMb\":5000}", "{\"MinimumSizeMb\":-1}", "{\"TargetTriangles\":-1}" })
            Assert.Throws<InvalidOperationException>(() => GlbOptimizationOptions.Read(JsonNode.Parse(bad)));
    }

    [Fact]
    public void Journal_RefusesOlderAndConflictingVersionsAndResetsOnNewer()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The identity string names the record, and 5 and 900 are the version and iteration it is
        // opened at.
        using (var journal = new PublishJournal(dir, "src|vault|42", 5, 900))
        {
            // One publisher per identity at a time.
            Assert.ThrowsAny<IOException>(() => new PublishJournal(dir, "src|vault|42", 5, 900));
            journal.MarkBomPublished();
            journal.PdfPublished(17);
        }
        // Reopening at the same version and iteration restores the BOM flag and the PDF document
        // id.
        using (var again = new PublishJournal(dir, "src|vault|42", 5, 900))
            Assert.Equal((true, (int?)17), (again.BomPublished, again.PdfDocumentId));
        // A lower version is refused, and so is the same version with another iteration.
        Assert.Throws<PublishingValidationException>(() => new PublishJournal(dir, "src|vault|42", 4, 900));
        Assert.Throws<PublishingValidationException>(() => new PublishJournal(dir, "src|vault|42", 5, 901));
        // A higher version starts a fresh record with nothing marked as published.
        using (var newer = new PublishJournal(dir, "src|vault|42", 6, 950))
        {
            Assert.Equal((6, false, (int?)null), (newer.Version, newer.BomPublished, newer.PdfDocumentId));
            newer.Finish(new PublishingResult(1, 2, 3, "B", false));
        }
        // Once Finish has run, reopening at that version reports completion and the stored result.
        using var done = new PublishJournal(dir, "src|vault|42", 6, 950);
        Assert.True(done.Complete);
        Assert.Equal("B", done.Result.Revision);
    }

    /// <summary>
    /// The columns are the stored claim, version and iteration, then the incoming version and
    /// iteration; "c" is the claim being published. A null or different claim and a blank stored
    /// version are accepted. With a matching claim, an equal pair or a higher version passes.
    /// Iteration 901 against 900 at the same version conflicts, version 4 is older, and an
    /// unparsable stored version fails even against 9.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, 1, 1L, true)]
    [InlineData("other", "9", "9", 1, 1L, true)]
    [InlineData("c", "", "900", 1, 1L, true)]
    [InlineData("c", "5", "900", 5, 900L, true)]
    [InlineData("c", "5", "900", 6, 1L, true)]
    [InlineData("c", "5", "900", 5, 901L, false)]
    [InlineData("c", "5", "900", 4, 900L, false)]
    [InlineData("c", "x", "900", 9, 900L, false)]
    public void SourceVersion_AcceptsOnlyTheSameOrANewerVaultVersion(string? claim, string? version, string? iteration, int incoming, long incomingIteration, bool accepted)
    {
        var error = Record.Exception(() => DrawingPublisher.ValidateSourceVersion(claim, version, iteration, "c", incoming, incomingIteration));
        Assert.Equal(accepted, error is null);
        if (!accepted) Assert.IsType<PublishingValidationException>(error);
    }

    /// <summary>
    /// Names match regardless of case, and "2,5" reads as 2.5. The unit is compared with the use's
    /// UoqSymbol regardless of case, so "mm" matches MM and no unit passes, while "in" fails. A
    /// quantity of 3 fails, and so does an item that is not among the uses.
    /// </summary>
    [Theory]
    [InlineData("[{\"Item\":\"P-2\",\"QTY\":\"2,5 mm\"}]", true)]
    [InlineData("[{\"Item\":\"p-2\",\"QTY\":\"2.5\"}]", true)]
    [InlineData("[{\"Item\":\"P-2\",\"QTY\":\"3\"}]", false)]
    [InlineData("[{\"Item\":\"P-2\",\"QTY\":\"2.5 in\"}]", false)]
    [InlineData("[{\"Item\":\"P-9\",\"QTY\":\"2.5\"}]", false)]
    public void BomRows_MustMatchThePublishedUsesByNameQuantityAndUnit(string rows, bool accepted)
    {
        var profile = JsonNode.Parse("""
            {"maps":[{"sourceColumn":"Item","targetType":"Field","targetField":"sys_Name","isMainItem":false,"isKey":true},
                     {"sourceColumn":"QTY","targetType":"LinkField","targetField":"Qty","isMainItem":false,"isKey":false}]}
            """)!;
        // A use may carry its name as either definitionName or name.
        var uses = JsonNode.Parse("""[{"definitionName":"P-2","qty":2.5,"properties":{"UoqSymbol":"MM"}},{"name":"P-3","qty":1}]""")!.AsArray();
        var path = Path.GetTempFileName();
        File.WriteAllText(path, rows);
        var error = Record.Exception(() => DrawingPublisher.ValidateBomRows(profile, path, uses));
        Assert.Equal(accepted, error is null);
        if (!accepted) Assert.IsType<PublishingValidationException>(error);
        // A profile with no column maps fails even for rows that would otherwise match.
        Assert.Throws<PublishingValidationException>(() =>
            DrawingPublisher.ValidateBomRows(JsonNode.Parse("{\"maps\":[]}")!, path, uses));
    }

    [Fact]
    public void SkipResult_MustEchoTheRequestAndBlankNumbers()
    {
        var id = Guid.NewGuid().ToString();
        const string message = "Skipped: both Part Number and Stock Number are empty.";
        // The positional values are a number, the correlation id, the operation, the part number,
        // the stock number, the validation-only flag and the message. Both numbers are blank: one
        // empty and one whitespace.
        var skip = new RuleSkipResult(1, id, "Model", "", " ", true, message);
        var response = skip.Validate(id, modelOnly: true, validationOnly: true);
        Assert.True(response.Success && response.Skipped);
        Assert.Equal(id, response.CorrelationId);
        // Each variant changes one field of the valid result: another operation, a filled or null
        // number, the flag turned off, another message, or a different correlation id.
        foreach (var bad in new[]
                 {
                     skip with { Operation = "Drawing" }, skip with { PartNumber = "P-1" }, skip with { StockNumber = null! },
                     skip with { ValidationOnly = false }, skip with { Message = "Skipped." }, skip with { CorrelationId = Guid.NewGuid().ToString() },
                 })
            Assert.Throws<PublishingValidationException>(() => bad.Validate(id, true, true));
    }
}
