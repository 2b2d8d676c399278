/*
 * Publishes an exported drawing into a workspace: a metadata JSON file, a parts list, a BOM file
 * and a PDF. The result is a parent item for the referenced model, its BOM children and a linked
 * drawing document, and every piece is read back and checked afterwards. PublishAsync first checks
 * the source, the files and both import profiles, then resolves or creates the parent, publishes
 * or confirms the BOM, and attaches or reuses the PDF before aligning its revision. Two journals,
 * one keyed to the model and one to the drawing master, let a rerun skip the BOM step or replay a
 * finished receipt after checking it still holds. Workspace calls go through a local helper that
 * refreshes the bearer token and unwraps the response envelope. The public static checks
 * ValidateSourceVersion and ValidateBomRows are applied at several points along the way.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using EltaVik.Api;
using EltaVik.Auth;
using EltaVik.Config;

namespace FentaZa.Vault.PublishingCore;

public sealed class DrawingPublisher
{
    /// <summary>
    /// Metadata keys for the three tracking values. PublishAsync writes them into the exported
    /// metadata and finds the properties they map to through the metadata profile. It then reads
    /// them back from an existing item's custom properties to compare source versions.
    /// </summary>
    public const string IdentityMetadata = "Vault Source Identity";
    public const string VersionMetadata = "Vault File Version";
    public const string IterationMetadata = "Vault File Iteration Id";
    /// <summary>
    /// Case-insensitive property names apply to every deserialization here, including the metadata
    /// file and the parts-list rows.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Invoked once per PublishAsync call, and the client is disposed when that call ends. By
    /// default it creates a new client with a three-minute timeout.
    /// </summary>
    private readonly Func<HttpClient> clientFactory;
    /// <summary>
    /// May be null; it is passed unchanged to AuthManager.
    /// </summary>
    private readonly IAuthStorage? authStorage;

    public DrawingPublisher(Func<HttpClient>? clientFactory = null, IAuthStorage? authStorage = null)
        { this.clientFactory = clientFactory ?? (() => new HttpClient { Timeout = TimeSpan.FromMinutes(3) }); this.authStorage = authStorage; }

    /// <summary>
    /// Returns the parent, drawing document and stored file ids, or a replayed receipt. Any
    /// mismatch throws PublishingValidationException. When activeSession is given, its connection
    /// and tokens replace those read from settings and requested through AuthManager.
    /// </summary>
    public async Task<PublishingResult> PublishAsync(
        PublisherSettings settings, PublishingSource source, PublishingFiles files, CancellationToken ct = default,
        ActivePublishingSession? activeSession = null)
    {
        settings.ValidateConfiguration(modelOnly: false);
        var connection = activeSession?.Connection ?? settings.ReadConnection(false);
        // Tokens are requested for this user's email, so a blank email stops the run before any
        // file is read or any call is made.
        if (string.IsNullOrWhiteSpace(source.ExecutingUserEmail))
            throw new PublishingValidationException("The Vault release job is missing the initiating FentaZa user's email. Publishing cannot use the worker account instead.");
        // The source must name the configured server and vault, compared case-insensitively, and
        // must carry positive ids, a positive version and a revision.
        if (!string.Equals(source.Server, settings.VaultServer, StringComparison.OrdinalIgnoreCase)
         || !string.Equals(source.Vault, settings.VaultName, StringComparison.OrdinalIgnoreCase)
         || source.MasterId <= 0 || source.IterationId <= 0 || source.Version <= 0 || string.IsNullOrWhiteSpace(source.Revision))
            throw new PublishingValidationException("The source does not match the configured Vault route.");
        if (source.Model is not { } referencedModel) throw new PublishingValidationException(
            "The publisher requires the exact referenced model identity. Update the drawing exporter and worker.");
        if (referencedModel.MasterId <= 0 || referencedModel.IterationId <= 0 || referencedModel.Version <= 0 || string.IsNullOrWhiteSpace(referencedModel.Revision))
            throw new PublishingValidationException("The referenced model identity is invalid.");
        // Example: instance "ABC", vault "Main" and model master 42 give "abc|main|42". This value
        // is stored on the item and later compared with ordinal equality, so lowercasing keeps
        // case differences from breaking the match. The journal key adds the core URL and
        // workspace, so runs against different targets keep separate state.
        var incomingIdentity = $"{settings.SourceInstanceId.ToLowerInvariant()}|{source.Vault.ToLowerInvariant()}|{referencedModel.MasterId}";
        var drawingIdentity = $"{connection.CoreBaseUrl}|{connection.WorkspaceId}|{incomingIdentity}";
        // Every drawing of the same model shares the model journal key. The drawing journal key
        // also includes the drawing master id.
        using var modelJournal = new PublishJournal(
            settings.StateDirectory, drawingIdentity + "|model", referencedModel.Version, referencedModel.IterationId);
        using var journal = new PublishJournal(
            settings.StateDirectory, drawingIdentity + "|drawing|" + source.MasterId, source.Version, source.IterationId);
        var metadataText = await File.ReadAllTextAsync(files.MetadataPath, ct);
        var metadata = JsonSerializer.Deserialize<Dictionary<string, string?>>(metadataText, Json)
            ?? throw new PublishingValidationException("Drawing metadata is invalid.");
        if (!metadata.TryGetValue("Model Part Number", out var modelPart) || string.IsNullOrWhiteSpace(modelPart))
            throw new PublishingValidationException("The referenced model's Part Number is missing.");
        // The parent item stands for the referenced model, not the drawing. Part number, revision
        // and the tracking values come from the model, while the drawing's own revision is applied
        // later to the PDF document.
        metadata["Part Number"] = modelPart;
        metadata["Revision"] = metadata["Vault Revision"] = referencedModel.Revision;
        metadata[IdentityMetadata] = incomingIdentity;
        metadata[VersionMetadata] = referencedModel.Version.ToString(CultureInfo.InvariantCulture);
        metadata[IterationMetadata] = referencedModel.IterationId.ToString(CultureInfo.InvariantCulture);
        metadata["Vault Release Account Email"] = source.ExecutingUserEmail ?? "";
        var pdf = await File.ReadAllBytesAsync(files.PdfPath, ct);
        // Convert.ToHexString yields uppercase hex and the comparison is ordinal, so PdfSHA256
        // matches only in that form. The same comparison is repeated after every download below.
        if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pdf)) != files.PdfSHA256)
            throw new PublishingValidationException("The PDF changed after export.");

        using var http = clientFactory();
        var api = new FentaZaApiClient(http, connection);
        var auth = new AuthManager(api, connection.AuthenticationMode, authStorage) { PersistTokens = true };
        // The first token is set before the profiles are resolved. Later calls renew it through
        // EnsureTokenAsync.
        var publishingToken = await (activeSession is null
            ? auth.GetDelegatedPublishingTokenAsync(source.ExecutingUserEmail, ct)
            : activeSession.GetTokenAsync(source.ExecutingUserEmail, ct));
        api.SetBearerToken(publishingToken.Token);
        var metadataProfileId = await api.ResolveImportProfileAsync(settings.MetadataProfile, ct);
        var bomProfileId = await api.ResolveImportProfileAsync(settings.BomProfile, ct);
        async Task EnsureTokenAsync()
        {
            // The token is refreshed within a minute of expiry, before each workspace call made
            // through CallApiAsync.
            if (publishingToken.Expiration <= DateTime.UtcNow.AddMinutes(1))
            {
                publishingToken = await (activeSession is null
                    ? auth.GetDelegatedPublishingTokenAsync(source.ExecutingUserEmail, ct)
                    : activeSession.GetTokenAsync(source.ExecutingUserEmail, ct));
                api.SetBearerToken(publishingToken.Token);
            }
        }
        // The path is relative to the workspace. A null body sends a GET and any other body a JSON
        // POST, and the result is the envelope's data node. Example: "entities/7/uses" becomes
        // {TenantApiBaseUrl}/api/wid/{WorkspaceId}/entities/7/uses.
        async Task<JsonNode> CallApiAsync(string path, object? body = null)
        {
            await EnsureTokenAsync();
            var url = $"{connection.TenantApiBaseUrl.TrimEnd('/')}/api/wid/{connection.WorkspaceId}/{path}";
            using var r = body is null ? await http.GetAsync(url, ct) : await http.PostAsJsonAsync(url, body, ct);
            return await Envelope(r, ct);
        }
        var profile = await CallApiAsync($"imports/defs/{metadataProfileId}");
        var bomProfile = await CallApiAsync($"imports/defs/{bomProfileId}");
        // Both profiles must be enabled, the metadata profile must have configuration 2 and the
        // parts-list profile configuration 3. A missing value counts as a failure.
        if (profile["isEnabled"]?.GetValue<bool>() != true || bomProfile["isEnabled"]?.GetValue<bool>() != true
         || profile["configuration"]?.GetValue<int>() != 2
         || bomProfile["configuration"]?.GetValue<int>() != 3)
            throw new PublishingValidationException("Enable the metadata and parts-list import profiles with their expected configurations.");
        // This must be assigned before TargetProperty runs on the next line, because that local
        // function reads it.
        var mainMaps = profile["maps"]!.AsArray();
        int? identityProperty = TargetProperty(IdentityMetadata), versionProperty = TargetProperty(VersionMetadata), iterationProperty = TargetProperty(IterationMetadata);
        // Posts the adjusted metadata to find the item it would update. A missing or non-positive
        // entityId leaves item null, which means a new parent will be created.
        var resolvedItem = await CallApiAsync($"imports/defs/{metadataProfileId}/resolve-item", metadata);
        var item = resolvedItem["entityId"]?.GetValue<int>() is > 0
            ? await CallApiAsync($"entities/definitions/{resolvedItem["entityId"]!.GetValue<int>()}") : null;
        // Only mapped tracking fields take part. Mapping two of them to the same property is
        // rejected, because each needs its own stored value.
        var tracking = new[] { identityProperty, versionProperty, iterationProperty }.Where(p => p.HasValue).Select(p => p!.Value).ToArray();
        if (tracking.Distinct().Count() != tracking.Length) throw new PublishingValidationException("The Vault tracking fields must map to separate properties.");
        // True only when an enabled BeforeMainItem automation exists. In that case the category
        // comes from the classification preview; otherwise it comes from targetCategoryId, which
        // is 0 when absent.
        var classifyOnPublish = profile["automations"]?.AsArray().Any(a => Text(a?["trigger"]) == "BeforeMainItem" && a?["isEnabled"]?.GetValue<bool>() == true) == true;
        var targetCategory = profile["targetCategoryId"]?.GetValue<int>() ?? 0;
        if (classifyOnPublish)
        {
            // The preview receives the existing item's category, if any. If any property it would
            // set is a tracking property, the run is rejected so the exported values are kept.
            var preview = await CallApiAsync(
                $"imports/defs/{metadataProfileId}/classification-preview",
                new { Metadata = metadata, ExistingCategoryId = item?["categoryId"]?.GetValue<int>() });
            targetCategory = preview["categoryId"]!.GetValue<int>();
            if (preview["properties"]!.AsArray().Any(property => tracking.Contains(property!["propertyDefId"]!.GetValue<int>())))
                throw new PublishingValidationException("Classification cannot override exported Vault tracking values.");
        }
        if (targetCategory <= 0) throw new PublishingValidationException("Configure a main item category or a matching classification automation.");
        // Every mapped tracking property must be assigned to the target category, or its value
        // would have nowhere to be stored.
        var assigned = (await CallApiAsync($"categories/{targetCategory}/assigned-properties")).AsArray()
            .Select(p => p!["propertyDefId"]!.GetValue<int>()).ToHashSet();
        if (tracking.Any(p => !assigned.Contains(p))) throw new PublishingValidationException("Assign mapped Vault tracking properties to the metadata profile's target category.");
        if (!mainMaps.Any(m => (Text(m?["sourceColumn"]) == "Revision" || Text(m?["sourceColumn"]) == "Vault Revision") && Text(m?["targetField"]) == "sys_Revision"))
            throw new PublishingValidationException("Map the Vault Revision in the metadata profile.");

        var bomMaps = bomProfile["maps"]!.AsArray();
        // Exactly one non-main key map is allowed, and it must target sys_Name. ValidateBomRows
        // relies on that when it matches use rows by name.
        var key = bomMaps.Where(m => m?["isMainItem"]?.GetValue<bool>() == false && m?["isKey"]?.GetValue<bool>() == true).ToArray();
        if (key.Length != 1 || Text(key[0]["targetField"]) != "sys_Name") throw new PublishingValidationException("The BOM profile must use a single Library item-name match key.");
        var sourceText = await File.ReadAllTextAsync(files.PartsListPath, ct);
        var sourceRows = JsonSerializer.Deserialize<List<Dictionary<string, string?>>>(sourceText, Json)
            ?? throw new PublishingValidationException("The exported parts list is invalid.");
        var keyColumn = Text(key[0]["sourceColumn"]);
        // The parts list needs at least one row, and each row needs a nonblank key. Keys must be
        // distinct case-insensitively: "A-1" and "a-1" count as duplicates, matching the
        // case-insensitive lookup in ValidateBomRows.
        if (sourceRows.Count == 0 || sourceRows.Any(r => !r.TryGetValue(keyColumn, out var k) || string.IsNullOrWhiteSpace(k))
         || sourceRows.Select(r => r[keyColumn]!).Distinct(StringComparer.OrdinalIgnoreCase).Count() != sourceRows.Count)
            throw new PublishingValidationException("The drawing must provide one nonempty Library item key per parts-list row.");
        var classifyComponents = bomProfile["automations"]?.AsArray().Any(a => Text(a?["trigger"]) == "BeforeBomItem" && a?["isEnabled"]?.GetValue<bool>() == true) == true;
        // With component classification enabled, every row must carry the status "Valid". A
        // missing status fails too.
        if (classifyComponents && sourceRows.Any(r => !r.TryGetValue("Component Metadata Status", out var status) || status != "Valid"))
            throw new PublishingValidationException("Component classification requires an updated export with valid, unambiguous model metadata for every BOM row.");

        // Only an existing item can hold an older or conflicting saved version.
        if (item is not null) ValidateSourceVersion(HeaderValue(item, identityProperty), HeaderValue(item, versionProperty),
            HeaderValue(item, iterationProperty), incomingIdentity, referencedModel.Version, referencedModel.IterationId);
        // Requires all three saved tracking values to equal the incoming ones exactly. An unmapped
        // field reads back as empty from HeaderValue, so unless all three are mapped this is false
        // and the run takes the full metadata and BOM publication path.
        bool assertedIdentity = item is not null && HeaderValue(item, identityProperty) == incomingIdentity
            && HeaderValue(item, versionProperty) == referencedModel.Version.ToString(CultureInfo.InvariantCulture)
            && HeaderValue(item, iterationProperty) == referencedModel.IterationId.ToString(CultureInfo.InvariantCulture);
        // Snapshot of the parent's linked children before any write. It is used to detect removals
        // and to check who owns an existing PDF.
        var beforeUses = item is null ? new JsonArray() : (await CallApiAsync($"entities/{item["entityId"]}/uses"))["rows"]!.AsArray();
        // The BOM is treated as already in place when the identity is asserted and either journal
        // records progress or the parent already has children. In that case BOM publication is
        // skipped.
        bool hasConfirmedBomState = assertedIdentity && (modelJournal.BomPublished || journal.Complete || beforeUses.Count > 0);
        if (assertedIdentity && Text(item!["revision"]) != referencedModel.Revision) throw new PublishingValidationException(
            "The previously published model revision changed; review it before publishing another drawing.");

        // The BOM is kept, but classification may change or the category differs. The rows are
        // verified against the current uses first, then the metadata is republished, and it must
        // resolve the same parent and land in the target category.
        if (hasConfirmedBomState
            && (classifyOnPublish || item!["categoryId"]?.GetValue<int>() != targetCategory))
        {
            ValidateBomRows(bomProfile, files.PartsListPath,
                (await CallApiAsync($"entities/{item!["entityId"]}/uses"))["rows"]!.AsArray());
            var reclassified = await api.PublishAsync(metadataProfileId, metadata, ct);
            if (!reclassified.Success || reclassified.MainEntityId is not { } publishedParent || publishedParent != item!["entityId"]!.GetValue<int>())
                throw new PublishingValidationException("Classification did not resolve the existing model parent.");
            item = await CallApiAsync($"entities/definitions/{reclassified.MainEntityId}");
            if (item!["categoryId"]?.GetValue<int>() != targetCategory) throw new PublishingValidationException("The import did not apply the configured model category.");
        }

        // Replay path: nothing is written. The receipt must still name the same parent, the
        // drawing must remain linked under it with the drawing revision, and the stored PDF must
        // hash to the export before the result is returned with Replayed set.
        if (journal.Complete && assertedIdentity)
        {
            var done = journal.Result ?? throw new PublishingValidationException("The completed synchronization receipt is invalid.");
            if (!assertedIdentity || item?["entityId"]?.GetValue<int>() != done.ParentEntityId)
                throw new PublishingValidationException("The previously published model ownership was changed in FentaZa.");
            var drawing = await CallApiAsync($"entities/definitions/{done.DrawingEntityId}");
            var doneUses = (await CallApiAsync($"entities/{done.ParentEntityId}/uses"))["rows"]!.AsArray();
            ValidateBomRows(bomProfile, files.PartsListPath, doneUses);
            await EnsureClassificationAsync(bomProfileId, sourceRows);
            if (!doneUses.Any(r => r?["linkChildEntityId"]?.GetValue<int>() == done.DrawingEntityId)
             || Text(drawing!["revision"]) != source.Revision
             || Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(await api.DownloadFileAsync(drawing["storedFileId"]!.GetValue<int>(), ct))) != files.PdfSHA256)
                throw new PublishingValidationException("A previously synchronized item or PDF was changed in FentaZa; review it before republishing.");
            return done with { Replayed = true };
        }

        var existingParentId = item?["entityId"]?.GetValue<int>();
        // When no item exists, beforeUses is empty, so any existing document with the PDF's file
        // name blocks publishing.
        var priorPdf = await FindAsync(Path.GetFileName(files.PdfPath));
        if (priorPdf is not null && !beforeUses.Any(r => r?["linkChildEntityId"]?.GetValue<int>() == priorPdf["entityId"]!.GetValue<int>()))
            throw new PublishingValidationException("An existing PDF with this name belongs to another parent; resolve the document identity before publishing.");

        int parent;
        if (hasConfirmedBomState)
        {
            // The parent already exists, so its current children are only checked against the
            // parts list.
            parent = existingParentId!.Value;
            ValidateBomRows(bomProfile, files.PartsListPath, beforeUses);
        }
        else
        {
            var published = await api.PublishAsync(metadataProfileId, metadata, ct);
            // The metadata import must return a positive parent id. If an item was resolved
            // earlier, the id must be that item's.
            if (!published.Success || published.MainEntityId is not { } parsedParent || parsedParent <= 0 || (existingParentId is not null && parsedParent != existingParentId))
                throw new PublishingValidationException("The metadata publication did not resolve the expected BOM parent.");
            parent = parsedParent;
            // A copy, so the name override below does not reach the metadata used by later
            // classification calls.
            var bomMetadata = new Dictionary<string, string?>(metadata);
            var matchingSettings = Text(bomProfile["settingsJson"]);
            // An empty settingsJson is parsed as "{}", which leaves the mode null. The override
            // applies unless the mode is one of the two named. SingleOrDefault throws
            // InvalidOperationException if more than one main-item key map qualifies.
            var matchingMode = JsonNode.Parse(matchingSettings.Length > 0 ? matchingSettings : "{}")?["Matching"]?["Mode"]?.GetValue<string>();
            if (matchingMode is not ("PrimaryThenSecondary" or "OrderedLookups")
                && bomProfile["maps"]!.AsArray().SingleOrDefault(m => m?["isMainItem"]?.GetValue<bool>() == true
                    && m["isKey"]?.GetValue<bool>() == true
                    && Text(m["sourceType"]) == "Metadata"
                    && Text(m["targetField"]) is "sys_Name" or "Name") is { } nameKeyMap)
            {
                var bomItem = await CallApiAsync($"entities/definitions/{parent}");
                // The BOM import's main-item key then carries the parent's stored name rather than
                // the exported value.
                bomMetadata[Text(nameKeyMap["sourceColumn"])] = Text(bomItem!["name"]);
            }
            var bomPublished = await api.PublishAsync(
                bomProfileId, files.BomPath, bomMetadata, updateLatestVersion: true, ct, sourceRows);
            // Each parts-list row needs its own non-Error result, with no warnings and the same
            // parent. Example: 12 rows in and 11 results back fails.
            if (!bomPublished.Success || bomPublished.MainEntityId != parent
                || bomPublished.RowResults.Count == 0 || bomPublished.RowResults.Any(r => r.Action == "Error")
                || bomPublished.Warnings.Count > 0 || sourceRows.Count != bomPublished.RowResults.Count)
                throw new PublishingValidationException("BOM publication returned row errors or warnings; the synchronization is incomplete.");
        }
        // Each child linked before the BOM step must still be present afterwards, matched by
        // linkChildEntityId.
        var afterBom = (await CallApiAsync($"entities/{parent}/uses"))["rows"]!.AsArray();
        foreach (var previous in beforeUses)
            if (!afterBom.Any(r => r?["linkChildEntityId"]?.GetValue<int>() == previous?["linkChildEntityId"]?.GetValue<int>()))
                throw new PublishingValidationException("An existing linked child was removed during BOM publication.");
        ValidateBomRows(bomProfile, files.PartsListPath, afterBom);
        // Marked only after the rows verify, so a later run for the same model identity can take
        // the confirmed-state path.
        modelJournal.MarkBomPublished();
        // Component classification runs here only on the path that skipped BOM publication.
        if (hasConfirmedBomState) await EnsureClassificationAsync(bomProfileId, sourceRows);

        // Looked up again after the BOM step.
        var existingPdf = await FindAsync(Path.GetFileName(files.PdfPath));
        // The PDF is reused, with no upload, only when the stored file hashes to the export and
        // the document is already linked under the parent.
        bool reusePdf = existingPdf?["storedFileId"]?.GetValue<int>() is int storedId and > 0
            && Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(await api.DownloadFileAsync(storedId, ct))) == files.PdfSHA256
            && afterBom.Any(r => r?["linkChildEntityId"]?.GetValue<int>() == existingPdf!["entityId"]!.GetValue<int>());
        int documentId = reusePdf ? existingPdf!["entityId"]!.GetValue<int>()
            : await api.PublishDrawingDocumentAsync(parent, files.PdfPath, ct);
        // An upload must update the existing same-named document; a different id is rejected.
        if (existingPdf is not null && documentId != existingPdf["entityId"]!.GetValue<int>()) throw new PublishingValidationException("PDF publication created a different drawing document.");
        // Records the document id before the revision and hash checks below.
        journal.PdfPublished(documentId);
        var drawingEntity = await CallApiAsync($"entities/definitions/{documentId}");
        if (Text(drawingEntity!["revision"]) != source.Revision)
        {
            // This PUT bypasses CallApiAsync, so the token is renewed here. The expected version
            // id and revision make the update depend on the entity not having changed since it was
            // read, and the document is read again afterwards.
            await EnsureTokenAsync();
            using var revisionResponse = await http.PutAsJsonAsync(connection.TenantApiBaseUrl.TrimEnd('/') + "/api/wid/"
                + connection.WorkspaceId + "/entities/" + documentId + "/revision",
                new { revision = source.Revision, expectedEntityVerId = drawingEntity["entityVerId"]!.GetValue<int>(), expectedRevision = Text(drawingEntity["revision"]) }, ct);
            await Envelope(revisionResponse, ct);
            drawingEntity = await CallApiAsync($"entities/definitions/{documentId}");
        }
        var parentEntity = await CallApiAsync($"entities/definitions/{parent}");
        // The parent must carry the model revision and the document the drawing revision.
        if (Text(parentEntity!["revision"]) != referencedModel.Revision || Text(drawingEntity["revision"]) != source.Revision)
            throw new PublishingValidationException("FentaZa did not preserve the separate model and drawing revisions.");
        var pdfId = drawingEntity["storedFileId"]!.GetValue<int>();
        if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(await api.DownloadFileAsync(pdfId, ct))) != files.PdfSHA256)
            throw new PublishingValidationException("The downloaded FentaZa PDF does not match the export.");
        // Replayed is false for a fresh run. Finishing the journal with this result is what lets a
        // later run replay it.
        var result = new PublishingResult(parent, documentId, pdfId, source.Revision, false);
        journal.Finish(result);
        return result;

        // Looks for main-item metadata maps from the given column to a property. None returns
        // null, since the field is optional. More than one, or one without a propertyDefId,
        // throws.
        int? TargetProperty(string header)
        {
            var maps = mainMaps.Where(m => m?["isMainItem"]?.GetValue<bool>() == true && Text(m?["sourceType"]) == "Metadata" && Text(m?["sourceColumn"]) == header && Text(m?["targetType"]) == "Property").ToArray();
            if (maps.Length == 0) return null;
            if (maps.Length != 1 || maps[0]!["propertyDefId"] is null)
                throw new PublishingValidationException("Map each optional Vault tracking field at most once.");
            return maps[0]!["propertyDefId"]!.GetValue<int>();
        }
        // The server filter is a case-insensitive Name equality on one page of up to 100 rows, and
        // the hits are filtered again on properties.Name. Two matches throw; one match returns its
        // full definition.
        async Task<JsonNode?> FindAsync(string name)
        {
            var rows = (await CallApiAsync("entities/definitions/search", new { PageNumber = 1, PageSize = 100, Filters = new[] { new { Field = "Name", Op = "Equals", Value1 = name, IgnoreCase = true } } }))["rows"]!.AsArray()
                .Where(r => string.Equals(Text(r?["properties"]?["Name"]), name, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (rows.Length > 1) throw new PublishingValidationException("A FentaZa item name is ambiguous.");
            return rows.Length == 0 ? null : await CallApiAsync("entities/definitions/" + rows[0]!["entityId"]!.GetValue<int>());
        }
        // Does nothing unless an enabled BeforeBomItem automation exists. Otherwise it expects
        // exactly one non-Error action per row.
        async Task EnsureClassificationAsync(
            int importDefinitionId, IReadOnlyList<Dictionary<string, string?>> rows)
        {
            if (!classifyComponents) return;
            var actions = (await CallApiAsync(
                $"imports/defs/{importDefinitionId}/classify-components",
                new { Metadata = metadata, Rows = rows }))
                .AsArray();
            if (actions.Count != rows.Count || actions.Any(row => Text(row?["action"]) == "Error"))
                throw new PublishingValidationException(
                    "BOM component classification failed; review row errors, permissions and property assignments.");
        }
    }

    /// <summary>
    /// A success status with an unparseable body lets the JsonException escape, because the filter
    /// catches parse errors only on failures. Any failure, or a missing or false "ok", throws
    /// ApiException with the status code and the error.message or message text, or a generic text
    /// when neither has content.
    /// </summary>
    private static async Task<JsonNode> Envelope(HttpResponseMessage response, CancellationToken ct)
    {
        var body = await response.Content.ReadAsStringAsync(ct);
        JsonNode? root = null;
        // A failure whose body is empty or not JSON (a gateway page) still reaches the status check.
        try { root = JsonNode.Parse(body); }
        catch (JsonException) when (!response.IsSuccessStatusCode) { }
        if (!response.IsSuccessStatusCode || root?["ok"]?.GetValue<bool>() != true)
            throw new ApiException(Text(root?["error"]?["message"] ?? root?["message"]) is { Length: > 0 } m ? m
                : "A FentaZa API operation was rejected; inspect account permissions, profile configuration and lifecycle access.", response.StatusCode);
        return root["data"] ?? throw new PublishingValidationException("FentaZa returned no result.");
    }

    public static void ValidateSourceVersion(string? claim, string? version, string? iteration,
        string incomingClaim, int incomingVersion, long incomingIteration)
    {
        // Pre-association items can lack tracking metadata. Strict ordering begins after the adapter
        // has asserted its immutable source-instance, vault and master identity.
        if (string.IsNullOrWhiteSpace(claim) || claim != incomingClaim) return;
        // Without both a saved version and a saved iteration, nothing can be ordered, so the check
        // passes.
        if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(iteration)) return;
        if (!int.TryParse(version, out var savedVersion) || !long.TryParse(iteration, out var savedIteration) || savedVersion <= 0 || savedIteration <= 0)
            throw new PublishingValidationException("Saved Vault version tracking is invalid.");
        // Example with saved 5/100: incoming 6 passes, incoming 5/100 passes, incoming 5/101 and
        // incoming 4 both throw.
        if (savedVersion > incomingVersion || (savedVersion == incomingVersion && savedIteration != incomingIteration))
            throw new PublishingValidationException("An older or conflicting Vault version cannot overwrite FentaZa.");
    }

    /// <summary>
    /// Reads the parts list from disk on each call. Each row must match exactly one use row whose
    /// definitionName, or name when that is absent, equals its key case-insensitively. Use rows
    /// that no parts-list row names are not checked, so a linked drawing document can sit alongside
    /// them.
    /// </summary>
    public static void ValidateBomRows(JsonNode profile, string partsListPath, JsonArray uses)
    {
        var maps = profile["maps"]!.AsArray();
        var keyMap = maps.SingleOrDefault(m => m?["isMainItem"]?.GetValue<bool>() == false
            && m?["isKey"]?.GetValue<bool>() == true && Text(m["targetField"]) == "sys_Name")
            ?? throw new PublishingValidationException("Configure the BOM item-name key in its import profile.");
        // SingleOrDefault throws InvalidOperationException if more than one quantity map exists.
        var quantityMap = maps.SingleOrDefault(m => Text(m?["targetType"]) == "LinkField" && Text(m?["targetField"]) == "Qty")
            ?? throw new PublishingValidationException("Configure the BOM quantity column in its import profile.");
        var source = JsonSerializer.Deserialize<List<Dictionary<string, string?>>>(File.ReadAllText(partsListPath), Json)
            ?? throw new PublishingValidationException("The exported parts list is invalid.");
        foreach (var row in source)
        {
            // The dictionary indexer throws KeyNotFoundException when a row lacks the mapped
            // column.
            var key = row[Text(keyMap["sourceColumn"])];
            var quantityText = row[Text(quantityMap["sourceColumn"])];
            var matching = uses.Where(r => string.Equals(Text(r?["definitionName"] ?? r?["name"]), key, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matching.Length != 1) throw new PublishingValidationException("A published BOM row is missing or duplicated.");
            // Example: "2,5 m" gives 2.5 with unit "m", "4" gives 4 with no unit, and "x4" fails.
            // Decimal equality treats 2.50 and 2.5 as equal.
            var match = Regex.Match(quantityText!, @"^\s*(\d+(?:[.,]\d+)?)\s*(.*?)\s*$");
            if (!match.Success || !decimal.TryParse(match.Groups[1].Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var expectedQty)
             || matching[0]!["qty"]?.GetValue<decimal>() != expectedQty) throw new PublishingValidationException("A published BOM quantity does not match the drawing.");
            var unit = match.Groups[2].Value;
            // The unit is compared only when the drawing gives one.
            if (unit.Length > 0 && !string.Equals(unit, Text(matching[0]!["properties"]?["UoqSymbol"]), StringComparison.OrdinalIgnoreCase))
                throw new PublishingValidationException("A published BOM unit does not match the drawing.");
        }
    }

    /// <summary>
    /// A JSON string is returned without quotes, and any other node as its JSON text: 7 gives "7",
    /// true gives "true", and null gives "". This lets saved numeric and string values compare
    /// alike.
    /// </summary>
    private static string Text(JsonNode? value) => value is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : value?.ToJsonString() ?? "";

    /// <summary>
    /// Returns an empty string when the field is unmapped or the item lacks the property.
    /// SingleOrDefault throws if the item holds two entries for the same property.
    /// </summary>
    internal static string HeaderValue(JsonNode item, int? property)
    {
        if (!property.HasValue) return "";
        return Text(item["customProperties"]!.AsArray()
            .SingleOrDefault(p => p is null ? !property.HasValue : p["propertyDefId"]?.GetValue<int>() == property)?["value"]);
    }
}
