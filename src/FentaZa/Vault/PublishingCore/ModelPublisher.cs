/*
 * Publishes a model's metadata as one main item in a workspace and then publishes its assets.
 * PublishAsync checks the settings and source, reads a flat JSON metadata file, stamps source
 * provenance into it and holds a PublishJournal keyed by connection and source identity. It gets a
 * bearer token and checks the import profile, its mappings, the classification preview and the
 * category's assigned properties before calling the import. It then reads the entity back,
 * compares name, category, revision and mapped provenance, and publishes the assets.
 * PublicationRequest only groups settings, source and files.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using EltaVik.Api;
using EltaVik.Auth;
using EltaVik.Config;

namespace FentaZa.Vault.PublishingCore;

/// <summary>
/// EntityId is the verified main entity id from the import, Revision echoes the source revision,
/// and Assets holds whatever asset publishing returned.
/// </summary>
public sealed record ModelPublishingResult(int EntityId, string Revision) {
    public ModelAssetsResult? Assets { get; init; }
}

public sealed class ModelPublisher {
    /// <summary>
    /// When null, each publish creates its own HttpClient with a three-minute timeout.
    /// </summary>
    private readonly Func<HttpClient>? _clientFactory;
    /// <summary>
    /// Passed as is to AuthManager, which is built with PersistTokens set.
    /// </summary>
    private readonly IAuthStorage? _authStorage;
    public ModelPublisher(
        Func<HttpClient>? clientFactory = null,
        IAuthStorage? authStorage = null
    ) {
        _clientFactory = clientFactory;
        _authStorage = authStorage;
    }

    public async Task<ModelPublishingResult> PublishAsync(
        PublisherSettings settings,
        PublishingSource source,
        string metadataPath,
        CancellationToken ct = default,
        ModelAssetFiles? assets = null,
        ActivePublishingSession? activeSession = null
    ) {
        settings.ValidateConfiguration(modelOnly: true);
        // An active session's connection wins, so the settings connection is read only when no
        // session is given.
        var connection = activeSession?.Connection ?? settings.ReadConnection(
            modelOnly: true
        );
        // Server and vault names compare case-insensitively against the settings. A source that
        // carries a Model, or has a non-positive master id, iteration id or version, or a blank
        // revision or account email, is rejected.
        if (
            source.Model != null ||
            string.IsNullOrWhiteSpace(source.ExecutingUserEmail) ||
            !string.Equals(
                source.Server,
                settings.VaultServer,
                StringComparison.OrdinalIgnoreCase
            ) ||
            !string.Equals(
                source.Vault,
                settings.VaultName,
                StringComparison.OrdinalIgnoreCase
            ) ||
            source.MasterId <= 0 || source.IterationId <= 0 ||
            source.Version <= 0 || string.IsNullOrWhiteSpace(source.Revision)
        )
            throw new PublishingValidationException(
                "The model source, Vault route or executing Autodesk account is invalid."
            );
        // The file must hold one JSON object with string values; the JSON literal null
        // deserializes to null and is rejected below.
        var text = await File.ReadAllTextAsync(metadataPath, ct);
        var metadata = JsonSerializer.Deserialize<
            Dictionary<string, string>
        >(text) ?? throw new PublishingValidationException(
            "Model metadata is missing."
        );
        // The key lookup and the value comparison are both ordinal, so "revision" or "B " do not
        // match "B".
        if (!metadata.TryGetValue("Revision", out var actualRevision) ||
            actualRevision != source.Revision)
            throw new PublishingValidationException(
                "The saved model revision differs from the exact Vault revision."
            );
        // For example, instance "ABC", vault "Main" and master id 42 give "abc|main|42".
        var identity = settings.SourceInstanceId.ToLowerInvariant() + "|" +
            source.Vault.ToLowerInvariant() + "|" + source.MasterId;
        // The journal key adds base URL and workspace in front of the identity and a "|model"
        // suffix. The journal is disposed when the method returns or throws.
        using var lease = new PublishJournal(
            settings.StateDirectory,
            connection.CoreBaseUrl + "|" + connection.WorkspaceId + "|" + identity +
            "|model",
            source.Version,
            source.IterationId
        );
        // These assignments overwrite same-named fields from the file, so the import always sees
        // the source values. Revision is written under both names so either mapping below finds
        // it.
        metadata["Vault Source Identity"] = identity;
        metadata["Vault File Version"] = source.Version.ToString(
            System.Globalization.CultureInfo.InvariantCulture
        );
        metadata["Vault File Iteration Id"] = source.IterationId.ToString(
            System.Globalization.CultureInfo.InvariantCulture
        );
        metadata["Revision"] = source.Revision;
        metadata["Vault Revision"] = source.Revision;
        metadata["Vault Release Account Email"] = source.ExecutingUserEmail;
        // Disposed at method end, even when supplied by the factory.
        using var http = _clientFactory?.Invoke() ?? new HttpClient {
            Timeout = TimeSpan.FromMinutes(3)
        };
        // Sends GET when body is null, otherwise POSTs the body as JSON, and returns the
        // response's "data" node.
        async Task<JsonNode> CallApiAsync(
            string path,
            object? body = null
        ) {
            using var response = body == null
                ? await http.GetAsync(
                    ApiUrl(path),
                    ct
                )
                : await http.PostAsJsonAsync(
                    ApiUrl(path),
                    body,
                    ct
                );
            var raw = await response.Content.ReadAsStringAsync(ct);
            JsonNode? element = null;
            // A failure whose body is empty or not JSON (a gateway page) still reaches the status
            // check.
            try { element = JsonNode.Parse(raw); }
            catch (JsonException) when (!response.IsSuccessStatusCode) { }
            // Success needs both a 2xx status and "ok": true. A 2xx body that is not JSON is not
            // caught above, so its JsonException propagates.
            if (!response.IsSuccessStatusCode ||
                element?["ok"]?.GetValue<bool>() != true)
            {
                // Prefers error.message, then a top-level message, else falls back to the generic
                // text.
                var detail = Text(element?["error"]?["message"] ??
                    element?["message"]);
                throw new ApiException(
                    string.IsNullOrEmpty(detail)
                        ? "Model metadata publishing was rejected; check permissions and profile configuration."
                        : detail,
                    response.StatusCode
                );
            }
            return element["data"] ?? throw new PublishingValidationException(
                "FentaZa returned no model result."
            );

            // For example, base "host/" and workspace 7 with path "imports/defs/3" give
            // "host/api/wid/7/imports/defs/3".
            string ApiUrl(string path) =>
                connection.TenantApiBaseUrl.TrimEnd('/') +
                "/api/wid/" + connection.WorkspaceId + "/" + path;
        }
        var api = new FentaZaApiClient(
            http,
            connection
        );
        var manager = new AuthManager(
            api,
            connection.AuthenticationMode,
            _authStorage
        ) { PersistTokens = true };
        // A given session supplies the token; otherwise a delegated token for the executing
        // account is requested.
        var token = activeSession == null
            ? await manager.GetDelegatedPublishingTokenAsync(
                source.ExecutingUserEmail,
                ct
            )
            : await activeSession.GetTokenAsync(
                source.ExecutingUserEmail,
                ct
            );
        api.SetBearerToken(token.Token);
        var profileId = await api.ResolveImportProfileAsync(
            settings.ModelMetadataProfile,
            ct
        );
        var profile = await CallApiAsync(
            $"imports/defs/{profileId}"
        );
        // Configuration 2 is the only accepted value, and the profile must also be enabled.
        if (profile["isEnabled"]?.GetValue<bool>() != true ||
            profile["configuration"]?.GetValue<int>() != 2)
            throw new PublishingValidationException(
                "Choose an enabled main-item metadata profile for model publishing."
            );
        var maps = profile["maps"]!.AsArray();
        // Resolving the stamped metadata before import yields the item name and, if one exists,
        // its entity id.
        var preResolved = await CallApiAsync(
            $"imports/defs/{profileId}/resolve-item",
            metadata
        );
        var key = Text(preResolved["name"]);
        if (string.IsNullOrWhiteSpace(key))
            throw new PublishingValidationException(
                "Map a creation number to Name in the model Import Profile."
            );
        // Unwraps JSON strings, serializes other nodes to JSON text and maps null to "", so a
        // number 5 becomes "5".
        static string Text(JsonNode? value) =>
            value is JsonValue json && json.TryGetValue<string>(out var text)
                ? text : value?.ToJsonString() ?? "";
        // At least one map must feed sys_Revision from Revision or Vault Revision.
        if (!maps.Any(m => Text(m?["targetField"]) == "sys_Revision" &&
            Text(m?["sourceColumn"]) is "Revision" or "Vault Revision")
        ) {
            throw new PublishingValidationException(
                "Map Revision or Vault Revision to the model's engineering Revision."
            );
        }
        // Order matters: indices 0, 1 and 2 are read later as identity, file version and iteration
        // id.
        var provenance = new[] {
            ModelTrackingProperty("Vault Source Identity"),
            ModelTrackingProperty("Vault File Version"),
            ModelTrackingProperty("Vault File Iteration Id")
        };
        // Returns the target property id of the single main-item Property map for the field, or
        // null when unmapped. Two such maps, or one lacking propertyDefId, throw.
        int? ModelTrackingProperty(string field) {
            var values = maps
                .Where(
                    m => Text(m?["sourceColumn"]) == field &&
                    Text(m?["targetType"]) == "Property" &&
                    m?["isMainItem"]?.GetValue<bool>() == true
                )
                .ToArray();
            if (values.Length == 0) return null;
            if (values.Length != 1 ||
                values[0]?["propertyDefId"] is not JsonNode target)
            {
                throw new PublishingValidationException(
                    "Map each optional Vault tracking field at most once."
                );
            }
            return target.GetValue<int>();
        }
        // For example, version and iteration both mapped to property 12 gives [12, 12] and is
        // rejected.
        var mappedProvenance = provenance.Where(p => p.HasValue)
            .Select(p => p!.Value).ToArray();
        if (mappedProvenance.Distinct().Count() != mappedProvenance.Length)
        {
            throw new PublishingValidationException(
                "Model tracking fields must use distinct properties."
            );
        }
        // Yields "" for an unmapped field without touching the entity. SingleOrDefault throws if
        // two custom properties share the id.
        static string EntityPropertyValue(
            JsonNode entity,
            int? property
        ) => property == null
            ? ""
            : Text(entity["customProperties"]!.AsArray().SingleOrDefault(
                p => p == null
                    ? property == null
                    : p["propertyDefId"]?.GetValue<int>() == property
            )?["value"]);
        var existingId = preResolved["entityId"]?.GetValue<int>();
        // A null or zero entity id compares false, so new items skip the fetch and the
        // source-version check.
        var before = existingId > 0
            ? await CallApiAsync(
                "entities/definitions/" + preResolved["entityId"]!.GetValue<int>()
            )
            : null;
        if (before != null)
        {
            // Unmapped provenance reaches the shared check as "".
            DrawingPublisher.ValidateSourceVersion(
                EntityPropertyValue(before, provenance[0]),
                EntityPropertyValue(before, provenance[1]),
                EntityPropertyValue(before, provenance[2]),
                identity,
                source.Version,
                source.IterationId
            );
        }
        // Passing the existing category lets the preview report the effective target category and
        // the properties classification would set.
        var preview = await CallApiAsync(
            $"imports/defs/{profileId}/classification-preview",
            new {
                Metadata = metadata,
                ExistingCategoryId = before?["categoryId"]?.GetValue<int>()
            }
        );
        // Classification must not write any property that carries tracking values.
        if (preview["properties"]!.AsArray().Any(p =>
            mappedProvenance.Contains(p!["propertyDefId"]!.GetValue<int>())))
        {
            throw new PublishingValidationException(
                "Classification cannot override exported Vault tracking values."
            );
        }
        var assignedProperties = await CallApiAsync(
            $"categories/{preview["categoryId"]}/assigned-properties"
        );
        var assigned = assignedProperties.AsArray()
            .Select(p => p!["propertyDefId"]!.GetValue<int>()).ToHashSet();
        // Every mapped tracking property must be assigned to the previewed category, or its value
        // would have nowhere to be stored.
        if (mappedProvenance.Any(p => !assigned.Contains(p)))
        {
            throw new PublishingValidationException(
                "Assign mapped Vault tracking properties to the model's effective target category."
            );
        }
        var published = await api.PublishAsync(
            profileId,
            metadata,
            ct
        );
        // Any warning or error row fails the publish, and an existing item must resolve to the
        // same entity id.
        if (
            !published.Success || published.MainEntityId is not > 0 ||
            published.Warnings.Count != 0 ||
            published.RowResults.Any(r => r.Action == "Error") ||
            (before is not null &&
            before["entityId"]!.GetValue<int>() != published.MainEntityId)
        )
            throw new PublishingValidationException(
                "The model import did not resolve the expected item."
            );
        var verified = await CallApiAsync(
            $"entities/definitions/{published.MainEntityId}"
        );
        // Name compares case-insensitively, revision exactly, and each provenance field only when
        // it is mapped.
        if (!string.Equals(Text(verified["name"]), key, StringComparison.OrdinalIgnoreCase) ||
            verified["categoryId"]?.GetValue<int>() !=
                preview["categoryId"]?.GetValue<int>() ||
            Text(verified["revision"]) != source.Revision ||
            (provenance[0] is not null &&
                EntityPropertyValue(verified, provenance[0]) != identity) ||
            (provenance[1] is not null &&
                EntityPropertyValue(verified, provenance[1]) !=
                source.Version.ToString(
                    System.Globalization.CultureInfo.InvariantCulture
                )) ||
            (provenance[2] is not null &&
                EntityPropertyValue(verified, provenance[2]) !=
                source.IterationId.ToString(
                    System.Globalization.CultureInfo.InvariantCulture
                )))
        {
            throw new PublishingValidationException(
                "The saved model revision or provenance did not match the exact Vault source."
            );
        }
        // Runs only after verification; assets may be null and are passed through.
        var modelAssets = await api.PublishLatestModelAssetsAsync(
            published.MainEntityId.Value,
            profileId,
            assets,
            ct
        );
        return new ModelPublishingResult(
            published.MainEntityId.Value,
            source.Revision
        ) {
            Assets = modelAssets
        };
    }
}

/// <summary>
/// Groups the inputs of one publication.
/// </summary>
public sealed record PublicationRequest(
    PublisherSettings Settings,
    PublishingSource Source,
    PublishingFiles Files
);
