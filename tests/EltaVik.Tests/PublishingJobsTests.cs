/*
 * Integration tests that drive each publishing route end to end against the HTTP server of the
 * ApiStub class fixture, then read the outcome back through that server's API. The routes are
 * PublishRunner command lines, RuleBundleCommand bundles with and without a publishing context
 * file, and DrawingPublisher and ModelPublisher with a remembered connection. Sessions come from
 * the fixture's SignedIn, in user or API-key mode, and inputs are written to a per-test temporary
 * directory. Every line the code under test logs is collected, so tests can pull stored ids out
 * with Logged. Item names carry random suffixes because all tests in the class share one server.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using EltaVik.Api;
using EltaVik.Auth;
using EltaVik.Config;
using EltaVik.Publishing;
using FentaZa.Vault.PublishingCore;
using Xunit;

namespace EltaVik.Tests;

/// <summary>
/// Every publishing job run through the program's own classes, joined as the start joins them,
/// against the FentaZa API stand-in; what each job did is read back from the stand-in.
/// </summary>
public sealed class PublishingJobsTests(ApiStub stub) : IClassFixture<ApiStub>, IDisposable
{
    /// <summary>
    /// Every settings object and publishing source here uses these two names, so contexts and
    /// publishers agree on where the source came from.
    /// </summary>
    private const string Server = "vault.acme.local", Vault = "Main";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory and log, and
    /// Dispose deletes the directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("eltavik-jobs-").FullName;
    /// <summary>
    /// The code under test receives _log.Add as its log callback.
    /// </summary>
    private readonly List<string> _log = [];
    /// <summary>
    /// Created on first use by Reader and reused for the rest of the test.
    /// </summary>
    private HttpClient? _reader;

    /// <summary>
    /// Deletes the directory recursively, including the journal state and every written input.
    /// </summary>
    public void Dispose() { _reader?.Dispose(); Directory.Delete(_dir, true); }

    // ── sessions, as the start joins them ───────────────────────────────────

    private PublishRunner Runner((FentaZaApiClient Api, AuthManager Auth, MemoryAuthStorage) session) =>
        new(session.Api, session.Auth, _log.Add);

    /// <summary>
    /// Parses the arguments as the command line would. An unparsable list throws instead of
    /// silently running nothing.
    /// </summary>
    private Task Publish((FentaZaApiClient, AuthManager, MemoryAuthStorage) session, params string[] args) =>
        Runner(session).RunAsync(PublishArgs.TryParse(args) ?? throw new ArgumentException("Unparsed: " + string.Join(' ', args)));

    /// <summary>
    /// Writes the bundle to disk, runs the command with a result file beside it, and returns the
    /// exit code with the deserialised result.
    /// </summary>
    private async Task<(int Code, RuleBundleResponse Result)> Run(
        (FentaZaApiClient Api, AuthManager Auth, MemoryAuthStorage) session, RuleBundle bundle)
    {
        // The GUID file name keeps repeated runs within one test from overwriting each other's
        // bundle or result.
        var path = WriteJson(Guid.NewGuid() + ".bundle.json", bundle);
        var code = await RuleBundleCommand.ExecuteAsync(["--publish-bundle", path, "--result", path + ".result"],
            session.Api.GetConnectionSnapshot(), session.Auth, session.Api, _log.Add);
        return (code, JsonSerializer.Deserialize<RuleBundleResponse>(File.ReadAllText(path + ".result"))!);
    }

    // ── test data ───────────────────────────────────────────────────────────

    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0, 0, 0, 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82];
    /// <summary>
    /// Appends eight uppercase hex characters from a new GUID, such as ENT-3F9A0C12, so items from
    /// different tests do not clash on the shared server.
    /// </summary>
    private static string Name(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
    /// <summary>
    /// Produces minimal bytes with a PDF header and end marker. The embedded text makes each file's
    /// content distinct, so content comparisons can tell files apart.
    /// </summary>
    private static byte[] Pdf(string text) => Encoding.ASCII.GetBytes($"%PDF-1.4\n%{text}\n%%EOF\n");
    /// <summary>
    /// Serialises the pairs as a JSON object of strings. A repeated key would throw in
    /// ToDictionary.
    /// </summary>
    private static string Meta(params (string Key, string Value)[] values) =>
        JsonSerializer.Serialize(values.ToDictionary(v => v.Key, v => v.Value));

    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Writes a JSON document to the test directory and returns its path.
    /// </summary>
    private string WriteJson(string name, object value) => Write(name, JsonSerializer.SerializeToUtf8Bytes(value));

    /// <summary>A minimal workbook: one sheet of inline strings, the first row its headers.</summary>
    private string Xlsx(string name, params string[][] rows)
    {
        // The OOXML namespaces and the content-type prefix shared by the package parts below.
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main",
            rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships",
            package = "http://schemas.openxmlformats.org/package/2006/relationships",
            type = "application/vnd.openxmlformats-officedocument.spreadsheetml.";
        var path = Path.Combine(_dir, name);
        // The workbook is written as a zip package with one entry per part.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Disposing the writer closes the entry before the next one is opened, because an archive
        // in create mode allows only one open entry at a time.
        void Part(string entry, string xml) { using var w = new StreamWriter(zip.CreateEntry(entry).Open()); w.Write(xml); }
        Part("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            $"<Override PartName=\"/xl/workbook.xml\" ContentType=\"{type}sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"{type}worksheet+xml\"/></Types>");
        Part("_rels/.rels", $"<Relationships xmlns=\"{package}\"><Relationship Id=\"r1\" Type=\"{rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Part("xl/workbook.xml", $"<workbook xmlns=\"{main}\" xmlns:r=\"{rel}\"><sheets><sheet name=\"BOM\" sheetId=\"1\" r:id=\"r1\"/></sheets></workbook>");
        Part("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"{package}\"><Relationship Id=\"r1\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
        // Each string becomes an inline-string cell with its value XML-escaped. Cells carry no
        // references, so their order within a row sets the column.
        Part("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{main}\"><sheetData>" + string.Concat(rows.Select(r => "<row>" + string.Concat(r.Select(v =>
            $"<c t=\"inlineStr\"><is><t>{SecurityElement.Escape(v)}</t></is></c>")) + "</row>")) + "</sheetData></worksheet>");
        return path;
    }

    /// <summary>A drawing bundle of the model <paramref name="part"/> (revision B, drawing revision 2) with one parts-list row.</summary>
    private RuleBundle DrawingBundle(string part, string child) => new()
    {
        CorrelationId = Guid.NewGuid().ToString(), ExecutingUserEmail = ApiStub.Email,
        MetadataPath = WriteJson(part + ".json", new Dictionary<string, string>
            { ["Part Number"] = part, ["Model Part Number"] = part, ["Model Revision"] = "B", ["Drawing Revision"] = "2", ["Description"] = "Frame" }),
        PdfPath = Write(part + ".pdf", Pdf(part)),
        BomPath = Xlsx(part + ".xlsx", ["Part Number", "QTY"], [child, "3 pcs"]),
        PartsListPath = WriteJson(part + "-parts.json", new[] { new Dictionary<string, string> { ["Part Number"] = child, ["QTY"] = "3 pcs", ["Description"] = "Bolt" } }),
    };

    /// <summary>
    /// A model variant of the bundle with operation Model, metadata with revision A, and thumbnail
    /// and GLB files.
    /// </summary>
    private RuleBundle ModelBundle(string part, byte[] glb) => new()
    {
        CorrelationId = Guid.NewGuid().ToString(), Operation = "Model", ExecutingUserEmail = ApiStub.Email,
        MetadataPath = WriteJson(part + ".json", new Dictionary<string, string> { ["Part Number"] = part, ["Revision"] = "A", ["Description"] = "Housing" }),
        ThumbnailPath = Write(part + ".png", Png), GlbPath = Write(part + ".glb", glb),
    };

    /// <summary>
    /// Each call gets a fresh source instance id, with journal state kept under the test directory.
    /// </summary>
    private PublisherSettings Settings() => new()
    {
        VaultServer = Server, VaultName = Vault, SourceInstanceId = Guid.NewGuid().ToString(), StateDirectory = Path.Combine(_dir, "state"),
    };

    /// <summary>Drawing 501 version 1 (revision 2) of model 77 at <paramref name="modelVersion"/> (revision B).</summary>
    private static PublishingSource DrawingSource(int modelVersion) =>
        new(Server, Vault, 501, 5001, 1, "2", ApiStub.Email) { Model = new(77, 7700 + modelVersion, modelVersion, "B") };

    /// <summary>
    /// Written to a file so that a bundle can reference it through VaultContextPath.
    /// </summary>
    private string Context(PublisherSettings settings, PublishingSource source) =>
        WriteJson(Guid.NewGuid() + ".context.json", new RulePublishingContext(settings, source));

    // ── reading back from the stand-in ──────────────────────────────────────

    private async Task<HttpClient> Reader()
    {
        if (_reader is not null) return _reader;
        // Workspace 7 is also the id the context bundle test expects back as WorkspaceId.
        _reader = new HttpClient { BaseAddress = new Uri(stub.Url + "/api/wid/7/") };
        // Logs in separately with the fixture's credentials, so the reads do not go through the
        // session under test.
        using var login = await _reader.PostAsJsonAsync(stub.Url + "/api/auth/login", new { email = ApiStub.Email, password = ApiStub.Password });
        var token = JsonNode.Parse(await login.Content.ReadAsStringAsync())!["data"]!["tokenInfo"]!["token"]!.GetValue<string>();
        _reader.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return _reader;
    }

    /// <summary>
    /// Every response wraps its payload in a data field.
    /// </summary>
    private async Task<JsonNode> Get(string path) => JsonNode.Parse(await (await Reader()).GetStringAsync(path))!["data"]!;
    /// <summary>
    /// Returns the raw bytes of a stored file, for byte-for-byte comparison with the input.
    /// </summary>
    private async Task<byte[]> Stored(int storedFileId) => await (await Reader()).GetByteArrayAsync($"documents/stored-files/{storedFileId}/content");
    private async Task<JsonArray> Uses(JsonNode item) => (await Get($"entities/{item["entityId"]}/uses"))["rows"]!.AsArray();
    /// <summary>
    /// Returns the value of a custom property by definition id, or null when the property is
    /// absent. Tests below read 201 as the description, 202 as the material, 203 as the thumbnail's
    /// stored file id, and 205 and 206 as values taken from the publishing source.
    /// </summary>
    private static string? Property(JsonNode item, int id) =>
        item["customProperties"]!.AsArray().SingleOrDefault(p => (int)p!["propertyDefId"]! == id)?["value"]?.GetValue<string>();

    /// <summary>The definition of the item of that name, or null when there is none.</summary>
    private async Task<JsonNode?> Find(string name)
    {
        // Searches for an exact name match, ignoring case.
        using var found = await (await Reader()).PostAsJsonAsync("entities/definitions/search",
            new { Filters = new[] { new { Field = "Name", Op = "Equals", Value1 = name, IgnoreCase = true } } });
        var rows = JsonNode.Parse(await found.Content.ReadAsStringAsync())!["data"]!["rows"]!.AsArray();
        // A second match fails the test through Assert.Single.
        return rows.Count == 0 ? null : await Get($"entities/definitions/{Assert.Single(rows)!["entityId"]}");
    }

    /// <summary>
    /// Fails the test with the name of the missing item, instead of a null dereference.
    /// </summary>
    private async Task<JsonNode> Item(string name) => await Find(name) ?? throw new Xunit.Sdk.XunitException($"No item {name}.");

    private Match Logged(string pattern)
    {
        // Joins the whole log into one string, so a pattern can span lines. On failure, the log is
        // shown as the assertion message.
        var match = Regex.Match(string.Join("\n", _log), pattern);
        Assert.True(match.Success, string.Join("\n", _log));
        return match;
    }

    /// <summary>The model item (revision B) holds the parts-list child and the drawing document (revision 2).</summary>
    private async Task AssertDrawing(string part, string child, string pdfPath, string? vaultVersion, PublishingResult? result = null)
    {
        // These checks are shared by every drawing route. vaultVersion is null where no publishing
        // source was given.
        var parent = await Item(part);
        var uses = await Uses(parent);
        var document = await Item(Path.GetFileName(pdfPath));
        // Revision B comes from Model Revision, and "2" comes from Drawing Revision in
        // DrawingBundle's metadata.
        Assert.Equal(("B", vaultVersion, "2"), ((string?)parent["revision"], Property(parent, 205), (string?)document["revision"]));
        Assert.Contains(uses, u => (int)u!["linkChildEntityId"]! == (int)document["entityId"]!);
        // The parts-list quantity "3 pcs" is stored as quantity 3 with unit pcs.
        Assert.Contains(uses, u => (string?)u!["name"] == child && (decimal)u["qty"]! == 3 && (string?)u["properties"]!["UoqSymbol"] == "pcs");
        Assert.Equal(File.ReadAllBytes(pdfPath), await Stored((int)document["storedFileId"]!));
        // When a publisher returned a result, its ids must be the ones now stored.
        if (result is not null)
            Assert.Equal(((int)parent["entityId"]!, (int)document["entityId"]!, (int)document["storedFileId"]!),
                (result.ParentEntityId, result.DrawingEntityId, result.StoredFileId));
    }

    // ── PublishRunner: the --publish-* command lines ────────────────────────

    [Fact]
    public async Task PublishEntity_WritesTheItemAndItsMappedProperties()
    {
        // The item profile writes Revision to the revision, and Description and Material to
        // properties 201 and 202, under category 10.
        var part = Name("ENT");
        await Publish(await stub.SignedIn(), "--publish-entity", "--profile", "Inventor Item", "--metadata",
            Meta(("Part Number", part), ("Revision", "B"), ("Description", "Bracket"), ("Material", "Aluminium")));

        var item = await Item(part);
        Assert.Equal(("B", 10, "Bracket", "Aluminium"),
            ((string?)item["revision"], (int?)item["categoryId"], Property(item, 201), Property(item, 202)));
    }

    [Fact]
    public async Task PublishEntity_AttachesThePdfToTheItem()
    {
        var part = Name("PDF");
        var pdf = Write(part + ".pdf", Pdf(part));
        await Publish(await stub.SignedIn(), "--publish-entity", "--profile", "Inventor Item", "--metadata", Meta(("Part Number", part)), "--file", pdf);

        Assert.Equal(File.ReadAllBytes(pdf), await Stored((int)(await Item(part))["storedFileId"]!));
    }

    [Fact]
    public async Task PublishEntity_UploadsTheThumbnailAndAGlbOptimizedByTheProfile()
    {
        // The 700,000 image bytes push the source past 1 MB.
        var part = Name("MOD");
        var source = GlbOptimizationTests.Glb(700_000);
        Assert.True(source.Length > 1_000_000, "The source must exceed the profile's 1 MB Balanced target.");
        await Runner(await stub.SignedIn()).RunAsync(new PublishArgs
        {
            CommandType = EnumPublishCommandType.Entity, ProfileName = "Inventor Model Item",
            Metadata = new() { ["Part Number"] = part, ["Revision"] = "A" },
            ModelAssets = new(Write(part + ".png", Png), Write(part + ".glb", source), null),
        });

        // The runner logs the stored file ids of the thumbnail and the GLB, which are captured
        // here.
        var ids = Logged(@"thumbnail (\d+), GLB (\d+)");
        Assert.Equal(ids.Groups[1].Value, Property(await Item(part), 203));
        Assert.Equal(Png, await Stored(int.Parse(ids.Groups[1].Value)));
        var glb = await Stored(int.Parse(ids.Groups[2].Value));
        Assert.True(glb.Length < source.Length, $"{glb.Length} bytes stored of {source.Length}");
        // Full quality reads a GLB without rewriting it, so OriginalTriangles counts what each
        // file actually holds.
        var full = new GlbOptimizationOptions("Full");
        Assert.True(GlbOptimization.Optimize(glb, full).Report.OriginalTriangles < GlbOptimization.Optimize(source, full).Report.OriginalTriangles);
    }

    [Fact]
    public async Task PublishDrawing_LinksTheDocumentUnderTheParentWithTheDrawingRevision()
    {
        var part = Name("DRW");
        var pdf = Write(part + "-sheet1.pdf", Pdf(part));
        await Publish(await stub.SignedIn(), "--publish-drawing", "--profile", "Inventor Item", "--metadata",
            Meta(("Part Number", part), ("Revision", "C"), ("Drawing Revision", "2")), "--file", pdf);

        var parent = await Item(part);
        var document = await Get($"entities/definitions/{Assert.Single(await Uses(parent))!["linkChildEntityId"]}");
        Assert.Equal(("C", Path.GetFileName(pdf), "2"), ((string?)parent["revision"], (string?)document["name"], (string?)document["revision"]));
        Assert.Equal(File.ReadAllBytes(pdf), await Stored((int)document["storedFileId"]!));
    }

    [Fact]
    public async Task PublishChildren_LinksTheWorkbookRowsAndReportsCountsAndRowErrors()
    {
        // The children are linked under a parent item that is published first.
        var (parent, a, b) = (Name("ASM"), Name("WSH"), Name("CBL"));
        var session = await stub.SignedIn();
        await Publish(session, "--publish-entity", "--profile", "Inventor Item", "--metadata", Meta(("Part Number", parent)));
        string[][] children = [["Part Number", "QTY", "Unit", "Description"], [a, "2", "pcs", "Washer"], [b, "1,5", "m", "Cable"]];
        string[] args = ["--publish-children", "--profile", "Inventor Parts List", "--metadata", Meta(("Part Number", parent)), "--bom"];

        // The fourth row has no part number. The run throws, but only after the other two rows are
        // written, as the counts in the log show.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Publish(session, [.. args, Xlsx("bad.xlsx", [.. children, ["", "1", "", "No key"]])]));
        Assert.Contains("'Part Number' is empty", error.Message);
        Assert.Contains("[publish-children] ✔ 2 inserted, 0 updated, 1 errors", _log);
        // The bad row is logged as Row 3, with its empty key in the parentheses.
        Assert.Contains(_log, l => l.StartsWith("[publish-children] ❌ Row 3 ():"));
        // Publishing the same rows again updates them instead of inserting them.
        await Publish(session, [.. args, Xlsx("good.xlsx", children)]);
        Assert.Contains("[publish-children] ✔ 0 inserted, 2 updated, 0 errors", _log);

        // The comma decimal "1,5" is stored as 1.5, and each use reads as name, quantity and unit.
        // Ordering sorts by the CBL and WSH prefixes.
        var uses = (await Uses(await Item(parent))).Select(u => $"{u!["name"]} {u["qty"]} {u["properties"]!["UoqSymbol"]}");
        Assert.Equal(new[] { $"{b} 1.5 m", $"{a} 2 pcs" }, uses.Order()); // CBL before WSH
        Assert.Equal("Washer", Property(await Item(a), 201));
    }

    [Fact]
    public async Task PublishModel_SignedInAsAUser_ExecutesOnlyAsThatUser()
    {
        // Uses a user session. A mismatched executing user must be refused, while the signed-in
        // email with extra spaces and upper case is accepted.
        var part = Name("VWR");
        var session = await stub.SignedIn();
        await Publish(session, "--publish-entity", "--profile", "Inventor Item", "--metadata", Meta(("Part Number", part)));
        var glb = GlbOptimizationTests.Glb();
        var refused = Write("refused.glb", glb);

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Publish(session, "--publish-model", "--key", part, "--file", refused, "--executing-user-email", "grace@acme.example"));
        // The refused file is left in place.
        Assert.True(File.Exists(refused));
        var file = Write(part + ".glb", glb);
        await Publish(session, "--publish-model", "--key", part, "--file", file, "--executing-user-email", $" {ApiStub.Email.ToUpperInvariant()} ");

        var attached = Logged(@"attached to entity (\d+) \(file (\d+)\)");
        Assert.Equal((await Item(part))["entityId"]!.ToString(), attached.Groups[1].Value);
        Assert.Equal(glb, await Stored(int.Parse(attached.Groups[2].Value)));
        // The published file no longer exists once publishing has succeeded.
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task PublishModel_WithAnApiKey_ExecutesAsTheDelegatedUser()
    {
        // Uses an API-key session, with the entity published on behalf of a delegated user.
        var part = Name("KEY");
        var session = await stub.SignedIn(AuthenticationMode.ApiKey);
        const string grace = "grace@acme.example";
        await Publish(session, "--publish-entity", "--profile", "Inventor Item", "--metadata", Meta(("Part Number", part)), "--executing-user-email", grace);
        var glb = GlbOptimizationTests.Glb();

        // A user outside the workspace is refused by the API with an ApiException saying "not a
        // member".
        var outsider = await Assert.ThrowsAsync<ApiException>(() => Publish(session,
            "--publish-model", "--key", part, "--file", Write("eve.glb", glb), "--executing-user-email", "eve@outsider.example"));
        Assert.Contains("not a member", outsider.Message);
        await Publish(session, "--publish-model", "--key", part, "--file", Write(part + ".glb", glb), "--executing-user-email", grace);

        Assert.Contains($"[publish-model] Executing as {grace}", _log);
        var attached = Logged(@"attached to entity (\d+) \(file (\d+)\)");
        Assert.Equal((await Item(part))["entityId"]!.ToString(), attached.Groups[1].Value);
        Assert.Equal(glb, await Stored(int.Parse(attached.Groups[2].Value)));
    }

    // ── rule bundles: the desktop route ─────────────────────────────────────

    [Fact]
    public async Task DesktopBundle_PublishesTheDrawingThenItsPartsList()
    {
        // This is the bundle route without VaultContextPath, so no source version is written.
        var (part, child) = (Name("DSK"), Name("BLT"));
        var bundle = DrawingBundle(part, child);
        var (code, result) = await Run(await stub.SignedIn(), bundle);

        Assert.True(result.Success, result.Message);
        // Expects exit code 0, not a validation-only run, and the correlation id echoed back.
        Assert.Equal((0, false, bundle.CorrelationId), (code, result.ValidationOnly, result.CorrelationId));
        await AssertDrawing(part, child, bundle.PdfPath, null);
    }

    [Fact]
    public async Task DesktopBundle_PublishesAModelWithItsPreviews()
    {
        var part = Name("DMD");
        var (code, result) = await Run(await stub.SignedIn(), ModelBundle(part, GlbOptimizationTests.Glb()));

        Assert.True(result.Success, result.Message);
        Assert.Equal(0, code);
        var item = await Item(part);
        // Revision A and the Housing description come from ModelBundle's metadata, and property
        // 203 holds the thumbnail's stored file id.
        Assert.Equal(("A", "Housing"), ((string?)item["revision"], Property(item, 201)));
        Assert.Equal(Png, await Stored(int.Parse(Property(item, 203)!)));
    }

    [Fact]
    public async Task DesktopBundle_ValidateOnly_ResolvesTheProfilesAndPublishesNothing()
    {
        // A validation-only run creates no item, yet still resolves the profiles, so an unknown
        // BOM profile gives exit code 1.
        var part = Name("VAL");
        var bundle = DrawingBundle(part, Name("VLC"));
        bundle.ValidateOnly = true;
        var (code, result) = await Run(await stub.SignedIn(), bundle);

        Assert.True(result.Success, result.Message);
        Assert.Equal((0, true), (code, result.ValidationOnly));
        Assert.Null(await Find(part));
        bundle.BomProfile = "No Such Profile";
        Assert.Equal(1, (await Run(await stub.SignedIn(), bundle)).Code);
    }

    [Fact]
    public async Task DesktopBundle_ValidateOnly_WithAnApiKeySession()
    {
        var bundle = DrawingBundle(Name("VKY"), Name("VKC"));
        bundle.ValidateOnly = true;
        var (code, result) = await Run(await stub.SignedIn(AuthenticationMode.ApiKey), bundle);

        Assert.True(result.Success, result.Message);
        Assert.Equal((0, true), (code, result.ValidationOnly));
    }

    [Fact]
    public async Task InvalidBundle_WritesAFailedResult()
    {
        var session = await stub.SignedIn();
        var bundle = DrawingBundle(Name("BAD"), Name("BDC"));
        // A correlation id that is not a GUID fails the bundle. The result names the error type,
        // and no PDF document is created.
        bundle.CorrelationId = "not-a-guid";
        var (code, result) = await Run(session, bundle);

        Assert.Equal((1, false, "PublishingValidationException"), (code, result.Success, result.ErrorType));
        Assert.Equal("The rule returned an invalid bundle identifier.", result.Message);
        Assert.Null(await Find(Path.GetFileNameWithoutExtension(bundle.PdfPath)));
        // A relative bundle path gives exit code 2, distinct from the 1 of a failed bundle.
        Assert.Equal(2, await RuleBundleCommand.ExecuteAsync(["--publish-bundle", "relative.json", "--result", Path.Combine(_dir, "r.json")],
            session.Api.GetConnectionSnapshot(), session.Auth, session.Api, _log.Add));
    }

    // ── rule bundles: the Vault route through ActivePublishingSession ──────

    [Fact]
    public async Task VaultBundle_PublishesADrawing_ReplaysIt_AndRefusesAnOlderVersion()
    {
        // With a context file, the same bundle goes through the local journal. The test publishes
        // first, then replays, then tries an older version.
        var (part, child) = (Name("VLT"), Name("NUT"));
        var session = await stub.SignedIn(AuthenticationMode.ApiKey);
        var settings = Settings();
        var bundle = DrawingBundle(part, child);
        // Model version 4 from DrawingSource becomes property 205.
        bundle.VaultContextPath = Context(settings, DrawingSource(4));

        var (code, first) = await Run(session, bundle);
        Assert.True(first.Success, first.Message);
        Assert.Equal((0, false, 7), (code, first.Result!.Replayed, first.WorkspaceId));
        await AssertDrawing(part, child, bundle.PdfPath, "4", first.Result);

        var (_, replay) = await Run(session, bundle);
        Assert.True(replay.Success, replay.Message);
        // The second run returns the first result, changed only by Replayed being set.
        Assert.Equal(first.Result with { Replayed = true }, replay.Result);

        // Refused by the local journal, and by the version FentaZa holds when the journal is gone.
        bundle.VaultContextPath = Context(settings, DrawingSource(3));
        var (older, journal) = await Run(session, bundle);
        // A new state directory leaves no journal, so only the version the server holds can refuse
        // the bundle.
        settings.StateDirectory = Path.Combine(_dir, "fresh-state");
        bundle.VaultContextPath = Context(settings, DrawingSource(3));
        var (_, server) = await Run(session, bundle);
        Assert.Equal((1, false, false), (older, journal.Success, server.Success));
        Assert.Contains("older or conflicting Vault version cannot overwrite the newer", journal.Message);
        Assert.Contains("older or conflicting Vault version cannot overwrite FentaZa", server.Message);
        // Property 205 still reads 4 after both refusals.
        Assert.Equal("4", Property(await Item(part), 205));
    }

    [Fact]
    public async Task VaultBundle_PublishesAModelWithAnOptimizedGlb()
    {
        // The 700,000-byte image pushes the source past 1 MB, so optimisation is applied.
        var part = Name("VMD");
        var glb = GlbOptimizationTests.Glb(700_000);
        var bundle = ModelBundle(part, glb);
        // The source has ids 88 and 8801, version 2 and revision A. Property 205 receives the
        // version 2 and property 206 receives 8801.
        bundle.VaultContextPath = Context(Settings(), new PublishingSource(Server, Vault, 88, 8801, 2, "A", ApiStub.Email));
        var (code, result) = await Run(await stub.SignedIn(AuthenticationMode.ApiKey), bundle);

        Assert.True(result.Success, result.Message);
        Assert.Equal(0, code);
        var assets = result.ModelResult!.Assets!;
        Assert.True(assets.Optimization!.Applied, assets.Optimization.Reason);
        var item = await Item(part);
        Assert.Equal((result.ModelResult.EntityId, "A", "2", "8801"),
            ((int)item["entityId"]!, (string?)item["revision"], Property(item, 205), Property(item, 206)));
        Assert.Equal(assets.ThumbnailStoredFileId.ToString(), Property(item, 203));
        // The stored GLB must be smaller than the source.
        Assert.True((await Stored(assets.GlbStoredFileId!.Value)).Length < glb.Length);
    }

    // ── the Vault direct route: the remembered API key and saved connection ─

    private async Task<(MemoryAuthStorage Storage, PublisherSettings Settings)> Remembered()
    {
        // The API-key sign-in leaves a key in the storage, which the direct publishers are given
        // instead of a session.
        var (_, _, storage) = await stub.SignedIn(AuthenticationMode.ApiKey);
        Assert.NotNull(storage.ApiKey);
        var settings = Settings();
        // The direct publishers take the saved connection file and the profile names from these
        // settings.
        settings.ConnectSettingsFile = WriteJson("connection.json", stub.Connection(AuthenticationMode.ApiKey));
        settings.MetadataProfile = settings.ModelMetadataProfile = "Inventor Model Item";
        settings.BomProfile = "Inventor Parts List";
        return (storage, settings);
    }

    [Fact]
    public async Task VaultDirect_DrawingPublisher_ReadsTheSavedConnection()
    {
        var (storage, settings) = await Remembered();
        var (part, child) = (Name("DIR"), Name("PIN"));
        var b = DrawingBundle(part, child);
        // The last value is the uppercase hex SHA-256 of the PDF bytes.
        var files = new PublishingFiles(b.PdfPath, b.BomPath, b.MetadataPath, b.PartsListPath,
            Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(b.PdfPath))));

        // Uses DrawingSource(4), so property 205 must read "4".
        var result = await new DrawingPublisher(authStorage: storage).PublishAsync(settings, DrawingSource(4), files);

        Assert.False(result.Replayed);
        await AssertDrawing(part, child, b.PdfPath, "4", result);
    }

    [Fact]
    public async Task VaultDirect_ModelPublisher_ReadsTheSavedConnection()
    {
        var (storage, settings) = await Remembered();
        var part = Name("DMP");
        // Uses Glb() without an image, and its stored bytes are later compared with the file.
        var b = ModelBundle(part, GlbOptimizationTests.Glb());

        var result = await new ModelPublisher(authStorage: storage).PublishAsync(settings,
            new PublishingSource(Server, Vault, 99, 9901, 1, "A", ApiStub.Email), b.MetadataPath, assets: b.ModelAssets);

        var item = await Item(part);
        Assert.Equal((result.EntityId, "A", "1"), ((int)item["entityId"]!, (string?)item["revision"], Property(item, 205)));
        Assert.Equal(result.Assets!.ThumbnailStoredFileId.ToString(), Property(item, 203));
        // The stored GLB matches the input file byte for byte.
        Assert.Equal(File.ReadAllBytes(b.GlbPath!), await Stored(result.Assets.GlbStoredFileId!.Value));
    }
}
