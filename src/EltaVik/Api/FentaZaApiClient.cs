/*
 * Wraps an HttpClient to call a Core service for sign-in and workspace lookup, and a per-workspace
 * tenant API for check-out, check-in, downloads, imports, drawings and model assets.
 * Authentication runs in one of two modes: a bearer token placed on the shared client's default
 * headers, or an API-key workspace stored by SetKeyConnection, which makes the workspace lookups
 * answer locally instead of calling Core. Workspace calls build their address through Wid from the
 * current ConnectionSettings, so UpdateConnection changes where later requests go. Data-bearing
 * responses are unwrapped by ReadEnvelopeAsync, which expects an envelope with an Ok flag, Data
 * and Error. EnsureOkAsync handles calls whose success carries no data.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using EltaVik.Config;

namespace EltaVik.Api;

/// <summary>
/// State lives in three places: the connection settings, the key workspace pair, and the
/// HttpClient's default headers. Token and connection changes therefore affect every later call
/// through this instance, and through any other code that uses the same HttpClient.
/// </summary>
public sealed class FentaZaApiClient
{
    private readonly HttpClient _http;
    /// <summary>
    /// Replaced as a whole by UpdateConnection and read afresh by every call; nothing here edits it
    /// in place.
    /// </summary>
    private ConnectionSettings _connection;
    /// <summary>
    /// Holds the API-key workspace, but only counts while CoreBaseUrl still equals _keyCore (see
    /// KeyWorkspace).
    /// </summary>
    private WorkspaceResolveDto? _keyWorkspace;
    /// <summary>
    /// The CoreBaseUrl captured when the key workspace was stored, so that pointing the client at
    /// another Core turns key mode off without clearing the field.
    /// </summary>
    private string? _keyCore;
    /// <summary>
    /// Case-insensitive so camelCase names in server responses bind to the PascalCase DTO
    /// properties. Used only for parsing responses, not for request bodies.
    /// </summary>
    private readonly JsonSerializerOptions _json = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public FentaZaApiClient(HttpClient http, ConnectionSettings connection)
    {
        _http = http;
        _connection = connection;
    }

    /// <summary>
    /// A base ending in '/' loses it, so appending "/api/..." yields a single slash.
    /// </summary>
    public string CoreBaseUrl => _connection.CoreBaseUrl.TrimEnd('/');
    /// <summary>
    /// Round-trips through JSON to return a separate instance, so a caller editing the snapshot
    /// does not change the settings this client uses.
    /// </summary>
    public ConnectionSettings GetConnectionSnapshot() =>
        JsonSerializer.Deserialize<ConnectionSettings>(
            JsonSerializer.Serialize(_connection))!;

    // ── Core auth (no workspace context) ────────────────────────────────────

    public async Task<TokenResponse> LoginWithApiKeyAsync(
        string clientId,
        string clientSecret,
        CancellationToken ct = default,
        string? executingUserEmail = null)
    {
        // Accepts an absolute https address, or http only when the host is loopback. An address
        // carrying user info, a query or a fragment is rejected as well, before any credentials
        // are sent.
        if (!Uri.TryCreate(CoreBaseUrl, UriKind.Absolute, out var coreUri)
            || (coreUri.Scheme != Uri.UriSchemeHttps
                && (coreUri.Scheme != Uri.UriSchemeHttp || !coreUri.IsLoopback))
            || !string.IsNullOrEmpty(coreUri.UserInfo)
            || !string.IsNullOrEmpty(coreUri.Query)
            || !string.IsNullOrEmpty(coreUri.Fragment))
        {
            throw new InvalidOperationException("API-key authentication requires an HTTPS Core address (HTTP is allowed only for localhost).");
        }
        // Blank or whitespace-only values fail here rather than being sent to the server.
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            throw new ArgumentException("Client ID and client secret are required.");
        if (string.IsNullOrWhiteSpace(executingUserEmail))
            throw new ArgumentException("Executing user email is required.");

        var url = CoreBaseUrl + "/api/auth/api-token";
        // Goes through PostAuthenticationAsync so the request overrides whatever Authorization
        // header the shared client carries.
        using var res = await PostAuthenticationAsync(url, new
        {
            clientId,
            clientSecret,
            executingUserEmail,
        }, ct);
        // sensitive keeps the response body out of the log, since it holds tokens.
        // includeFailureReason lets the server's own error message reach the caller instead of the
        // generic authentication text.
        return await ReadEnvelopeAsync<TokenResponse>(
            res,
            ct,
            sensitive: true,
            includeFailureReason: executingUserEmail != null);
    }

    /// <summary>
    /// Performs the same address and credential checks as LoginWithApiKeyAsync, then asks Core
    /// which workspace the key belongs to. The result is what SetKeyConnection expects to store.
    /// </summary>
    public async Task<WorkspaceResolveDto> VerifyApiKeyConnectionAsync(
        string clientId,
        string clientSecret,
        CancellationToken ct = default)
    {
        if (!Uri.TryCreate(CoreBaseUrl, UriKind.Absolute, out var coreUri)
            || (coreUri.Scheme != Uri.UriSchemeHttps
                && (coreUri.Scheme != Uri.UriSchemeHttp || !coreUri.IsLoopback))
            || !string.IsNullOrEmpty(coreUri.UserInfo)
            || !string.IsNullOrEmpty(coreUri.Query)
            || !string.IsNullOrEmpty(coreUri.Fragment))
        {
            throw new InvalidOperationException("API-key authentication requires an HTTPS Core address (HTTP is allowed only for localhost).");
        }
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            throw new ArgumentException("Client ID and client secret are required.");

        var url = CoreBaseUrl + "/api/auth/api-key/connection";
        // Sends the configured WorkspaceSlug, which may be empty; the check below only compares
        // slugs when one is configured.
        using var response = await PostAuthenticationAsync(url, new
        {
            clientId,
            clientSecret,
            workspaceSlug = _connection.WorkspaceSlug,
        }, ct);
        var workspace = await ReadEnvelopeAsync<WorkspaceResolveDto>(response, ct, sensitive: true);
        // The answer is rejected unless it has a positive id and a tenant API address. When a slug
        // is configured, it must also match case-insensitively; for example, configured "Eng"
        // accepts "eng" but rejects "sales".
        if (workspace.WorkspaceId <= 0
            || string.IsNullOrWhiteSpace(workspace.TenantApiBaseUrl)
            || (!string.IsNullOrWhiteSpace(_connection.WorkspaceSlug)
                && !string.Equals(workspace.Slug, _connection.WorkspaceSlug, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("The API key is not configured for this workspace.");
        }
        return workspace;
    }

    public void SetKeyConnection(WorkspaceResolveDto workspace)
    {
        // ClearBearerToken also nulls _keyWorkspace, so it must run before the assignment below or
        // the new workspace would be wiped.
        ClearBearerToken();
        _keyWorkspace = workspace;
        // Records which Core this key workspace came from; KeyWorkspace compares against it on
        // every read.
        _keyCore = CoreBaseUrl;
    }

    /// <summary>
    /// Yields null once UpdateConnection has moved CoreBaseUrl to a different value, even though
    /// _keyWorkspace is still set.
    /// </summary>
    private WorkspaceResolveDto? KeyWorkspace =>
        _keyCore == CoreBaseUrl ? _keyWorkspace : null;

    public int WorkspaceId => _connection.WorkspaceId;

    /// <summary>
    /// Creates a concurrent-safe client for the selected workspace and token.
    /// The caller owns disposal of the supplied handler/client resources.
    /// </summary>
    public FentaZaApiClient CreatePublishingClient(HttpClient http, string token)
    {
        // The new client gets its own copy of the settings, so a later UpdateConnection on either
        // client does not affect the other. The key workspace is not carried over.
        var connection = JsonSerializer.Deserialize<ConnectionSettings>(
            JsonSerializer.Serialize(_connection))!;
        var client = new FentaZaApiClient(http, connection);
        // The token lands on the supplied HttpClient's default headers, not on this client's.
        client.SetBearerToken(token);
        return client;
    }

    public async Task<LoginResponse> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        // Builds the address from the raw setting rather than CoreBaseUrl, with the same
        // trailing-slash trim.
        var url = _connection.CoreBaseUrl.TrimEnd('/') + "/api/auth/login";
        Diagnostics.ConnectLogger.Log("API", "POST " + url + "  email=" + email);
        using var res = await PostAuthenticationAsync(url, new { email, password }, ct);
        return await ReadEnvelopeAsync<LoginResponse>(res, ct, sensitive: true);
    }

    /// <summary>
    /// Only the redirect is escaped, so characters such as '&amp;' or '?' inside it stay part of
    /// the parameter value. The provider is inserted as given.
    /// </summary>
    public string ExternalLoginUrl(string provider, string redirectUrl) =>
        $"{_connection.CoreBaseUrl.TrimEnd('/')}/api/auth/external/{provider}?redirect={Uri.EscapeDataString(redirectUrl)}";

    public async Task<LoginResponse> ExchangeExternalCodeAsync(string code, CancellationToken ct = default)
    {
        var url = _connection.CoreBaseUrl.TrimEnd('/') + "/api/auth/external/exchange";
        Diagnostics.ConnectLogger.Log("API", "POST " + url);
        using var res = await PostAuthenticationAsync(url, new { code }, ct);
        return await ReadEnvelopeAsync<LoginResponse>(res, ct, sensitive: true);
    }

    public async Task<TokenResponse> RefreshAsync(string accessToken, string refreshToken, CancellationToken ct = default)
    {
        var url = _connection.CoreBaseUrl.TrimEnd('/') + "/api/auth/refresh-token";
        // Both the expired access token and the refresh token are sent. The result comes back
        // through the sensitive path, so its body is never logged.
        using var res = await PostAuthenticationAsync(url, new { Token = accessToken, RefreshToken = refreshToken }, ct);
        return await ReadEnvelopeAsync<TokenResponse>(res, ct, sensitive: true);
    }

    public async Task<WorkspaceResolveDto> ResolveWorkspaceAsync(string slug, CancellationToken ct = default)
    {
        // In key mode no request is made. The stored workspace is returned only for its own slug,
        // compared case-insensitively, and any other slug is refused.
        if (KeyWorkspace is { } key)
        {
            if (!string.Equals(key.Slug, slug, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The API key belongs to another workspace.");
            return key;
        }

        // The slug is escaped so characters like '/' or spaces cannot alter the path.
        var url = _connection.CoreBaseUrl.TrimEnd('/') + "/api/workspaces/resolve/" + Uri.EscapeDataString(slug);
        using var res = await _http.GetAsync(url, ct);
        return await ReadEnvelopeAsync<WorkspaceResolveDto>(res, ct);
    }

    public async Task<List<UserWorkspaceDto>> GetMyWorkspacesAsync(CancellationToken ct = default)
    {
        // In key mode the list is built locally with the single key workspace.
        if (KeyWorkspace is { } key)
            return [new UserWorkspaceDto { WorkspaceId = key.WorkspaceId, Slug = key.Slug, Name = key.Name }];

        var url = _connection.CoreBaseUrl.TrimEnd('/') + "/api/user/workspaces";
        using var res = await _http.GetAsync(url, ct);
        return await ReadEnvelopeAsync<List<UserWorkspaceDto>>(res, ct);
    }

    /// <summary>
    /// The signed-in user's DefaultWorkspaceId setting, or null when unset (&lt;= 0).
    /// </summary>
    public async Task<int?> GetDefaultWorkspaceIdAsync(CancellationToken ct = default)
    {
        // Key mode has no user setting, so no default workspace is reported.
        if (KeyWorkspace is not null)
            return null;

        var url = _connection.CoreBaseUrl.TrimEnd('/') + "/api/user/setting?key=DefaultWorkspaceId";
        using var res = await _http.GetAsync(url, ct);
        // A 404 means the setting was never stored, and is treated as unset rather than as an
        // error.
        if (res.StatusCode == HttpStatusCode.NotFound)
            return null;
        var setting = await ReadEnvelopeAsync<UserSettingDto>(res, ct);
        // Only a positive integer counts. For example, "12" gives 12, while "0", "-3" or "abc"
        // give null.
        return int.TryParse(setting.Value, out var id) && id > 0 ? id : null;
    }

    // ── Check-Out ────────────────────────────────────────────────────────────

    public async Task CheckOutAsync(int storedFileId, string machine, CancellationToken ct = default)
    {
        // Wid routes the call to the tenant API of the current workspace. The machine name goes in
        // a JSON body, and only success or failure is reported.
        var url = Wid($"documents/stored-files/{storedFileId}/checkout");
        using var res = await _http.PostAsJsonAsync(url, new { machine }, ct);
        await EnsureOkAsync(res, ct);
    }

    // ── Check-In ──────────────────────────────────────────────────────────────

    public async Task<CheckInResult> CheckInAsync(int storedFileId, string filePath, CancellationToken ct = default)
    {
        var url = Wid($"documents/stored-files/{storedFileId}/checkin");

        // The form, file stream and response are all disposed when the method returns, after the
        // upload has completed.
        using var form = new MultipartFormDataContent();
        await using var stream = File.OpenRead(filePath);
        var formStreamContent = new StreamContent(stream);
        formStreamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The part name "File" and the file's own name are what the server receives as the
        // uploaded file.
        form.Add(formStreamContent, "File", Path.GetFileName(filePath));
        
        // The local timestamps are sent alongside the content in round-trip "O" format, e.g.
        // 2024-…T10:15:30.0000000Z, which keeps the UTC kind and full precision.
        var lastModifiedUtc = File.GetLastWriteTimeUtc(filePath);
        var createdUtc = File.GetCreationTimeUtc(filePath);
        
        form.Add(new StringContent(lastModifiedUtc.ToString("O")), "FileLastModifiedUtc");
        form.Add(new StringContent(createdUtc.ToString("O")), "FileCreatedUtc");

        using var res = await _http.PostAsync(url, form, ct);
        return await ReadEnvelopeAsync<CheckInResult>(res, ct);
    }

    /// <summary>
    /// Ids the server reports for the checked-in entity, its new version and the stored file.
    /// </summary>
    public sealed record CheckInResult(int EntityId, int EntityVerId, int StoredFileId);

    /// <summary>
    /// Sends the PNG bytes together with the property definition, entity version and target as
    /// separate form fields. PublishLatestModelAssetsAsync calls it with target "Self" and checks
    /// the returned flags.
    /// </summary>
    public async Task<InventorThumbnailResult> UploadInventorThumbnailAsync(
        int documentEntityId,
        int documentEntityVerId,
        int propertyDefId,
        string target,
        byte[] png,
        CancellationToken ct = default)
    {
        var url = Wid($"documents/entities/{documentEntityId}/inventor-thumbnail");
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(propertyDefId.ToString()), "PropertyDefId");
        form.Add(new StringContent(documentEntityVerId.ToString()), "EntityVerId");
        form.Add(new StringContent(target), "Target");
        var content = new ByteArrayContent(png);
        content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        form.Add(content, "File", "inventor-thumbnail.png");
        using var res = await _http.PostAsync(url, form, ct);
        return await ReadEnvelopeAsync<InventorThumbnailResult>(res, ct);
    }

    /// <summary>
    /// Skipped and Written report what the server did with the image; StoredFileId is null when
    /// nothing was stored.
    /// </summary>
    public sealed record InventorThumbnailResult(
        int TargetEntityId,
        int? StoredFileId,
        bool Written,
        bool Skipped);

    /// <summary>Uploads a GLB asset for the given entity version and purpose.</summary>
    public async Task<int> UploadVersionAssetAsync(
        int entityId, int? entityVerId, string purpose, string filePath, CancellationToken ct = default)
    {
        // A version id is added only when it is positive. For example, entityVerId 5 gives
        // ".../assets/Viewer3D?entityVerId=5", while null or 0 adds nothing. Wid then prefixes the
        // base and workspace.
        var url = Wid($"documents/entities/{entityId}/assets/{purpose}" +
                      (entityVerId is > 0 ? $"?entityVerId={entityVerId}" : ""));
        using var form = new MultipartFormDataContent();
        await using var stream = File.OpenRead(filePath);
        var content = new StreamContent(stream);
        content.Headers.ContentType = new MediaTypeHeaderValue("model/gltf-binary");
        form.Add(content, "File", Path.GetFileName(filePath));
        using var res = await _http.PostAsync(url, form, ct);
        // The envelope's Data is the new asset's id, which the caller checks for a positive value.
        return await ReadEnvelopeAsync<int>(res, ct);
    }

    // ── Undo Check-Out ────────────────────────────────────────────────────────

    public async Task UndoCheckOutAsync(int storedFileId, CancellationToken ct = default)
    {
        var url = Wid($"documents/stored-files/{storedFileId}/undo-checkout");
        // A bodiless POST; the storedFileId in the path identifies what to release.
        using var res = await _http.PostAsync(url, null, ct);
        await EnsureOkAsync(res, ct);
    }

    // ── Download ──────────────────────────────────────────────────────────────

    public async Task<byte[]> DownloadFileAsync(int storedFileId, CancellationToken ct = default)
    {
        var url = Wid($"documents/stored-files/{storedFileId}/content");
        using var res = await _http.GetAsync(url, ct);
        // Unlike the envelope helpers, a failure here raises HttpRequestException rather than
        // ApiException. On success the whole file is read into memory.
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadAsByteArrayAsync(ct);
    }

    // ── Publish (import) ──────────────────────────────────────────────────────

    /// <summary>
    /// Looks up the import profile by name rather than hardcoding IDs.
    /// Profile names differ per customer database.
    /// </summary>
    public async Task<int> ResolveImportProfileAsync(string profileName, CancellationToken ct = default)
    {
        var url = Wid("imports/defs");
        Diagnostics.ConnectLogger.Log("API", $"GET {url}  looking for profile: {profileName}");

        using var res = await _http.GetAsync(url, ct);
        // The body is read before the status is checked, so the log holds it even for failed
        // calls.
        var body = await res.Content.ReadAsStringAsync(ct);
        Diagnostics.ConnectLogger.Log("ResolveImportProfile",
            $"Status: {(int)res.StatusCode}  Body: {body}");

        // A missing envelope, Ok not true, or null Data all end in ApiException, using the
        // server's message when there is one.
        var env = JsonSerializer.Deserialize<ApiEnvelope<List<ImportDefDto>>>(body, _json);
        if (env?.Ok != true || env.Data is null)
            throw new ApiException(env?.Error?.Message ?? "Failed to load import profiles.", res.StatusCode, null);

        // The first name match wins, compared case-insensitively, so "Models" finds a profile
        // named "models".
        var match = env.Data.FirstOrDefault(d =>
            string.Equals(d.Name, profileName, StringComparison.OrdinalIgnoreCase));

        if (match is null)
        {
            throw new ApiException(
                $"Import profile '{profileName}' not found. " +
                "Ask your FentaZa administrator to create it.",
                HttpStatusCode.NotFound, null);
        }

        return match.ImportDefId;
    }

    public async Task<PublishResult> PublishAsync(
        int importDefId,
        Dictionary<string, string> metadata,
        CancellationToken ct = default)
    {
        var url = Wid("imports/publish");
        // Serialized with default options, so the property names stay as written (ImportDefId,
        // Metadata). The JSON travels as a form part named "Request", with no file part.
        var requestJson = JsonSerializer.Serialize(new { ImportDefId = importDefId, Metadata = metadata });
        Diagnostics.ConnectLogger.Log("API", $"POST {url}  importDefId={importDefId}  (no file)");

        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(requestJson, System.Text.Encoding.UTF8, "application/json"), "Request");

        using var res = await _http.PostAsync(url, form, ct);
        return await ReadEnvelopeAsync<PublishResult>(res, ct);
    }

    /// <summary>
    /// This overload carries a workbook file next to the same "Request" part. It can also ask the
    /// server to update the latest version instead of creating one.
    /// </summary>
    public async Task<PublishResult> PublishAsync(
        int importDefId,
        string xlsxPath,
        Dictionary<string, string> metadata,
        bool updateLatestVersion = false,
        CancellationToken ct = default,
        IReadOnlyList<Dictionary<string, string>>? componentRows = null)
    {
        var url = Wid(updateLatestVersion
            ? "imports/publish?updateLatestVersion=true"
            : "imports/publish");
        // A null componentRows becomes an empty array, so the request JSON always contains a
        // ComponentRows list.
        var requestJson = JsonSerializer.Serialize(new
        {
            ImportDefId = importDefId,
            Metadata = metadata,
            ComponentRows = componentRows ?? Array.Empty<Dictionary<string, string>>()
        });
        Diagnostics.ConnectLogger.Log("API", $"POST {url}  importDefId={importDefId}  file={Path.GetFileName(xlsxPath)}");

        using var form = new MultipartFormDataContent();
        // XLSX as multipart file — read-only from this side (we never write back)
        await using var fs = File.OpenRead(xlsxPath);
        var fileContent = new StreamContent(fs);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        form.Add(fileContent, "File", Path.GetFileName(xlsxPath));

        // Metadata sent as a JSON blob so we can pass arbitrary string values
        form.Add(new StringContent(requestJson, System.Text.Encoding.UTF8, "application/json"), "Request");

        using var res = await _http.PostAsync(url, form, ct);
        return await ReadEnvelopeAsync<PublishResult>(res, ct);
    }

    public sealed record PublishResult(
        bool Success,
        string Message,
        int? MainEntityId,
        string? MainItemAction,
        List<string> Warnings,
        List<PublishRowResult> RowResults);

    public sealed record PublishRowResult(
        int RowNumber,
        string? ExternalKey,
        string Action,
        int? EntityId,
        string? Error);

    // ── Entity search (drawing link resolution) ───────────────────────────────

    /// <summary>
    /// Searches catalog entity definitions by a single name value and returns the first
    /// exact Name match's EntityId, or 0 when not found.
    /// </summary>
    public async Task<int> FindEntityByKeyAsync(
        string searchValue,
        CancellationToken ct = default)
    {
        // Blank input short-circuits to 0 without a request.
        if (string.IsNullOrWhiteSpace(searchValue)) return 0;
        var url = Wid("entities/definitions/search");
        // Asks for the first page of up to 10 rows sorted by Name. Only an exact, case-insensitive
        // Name match among those rows is accepted, so a match beyond the first ten is not found.
        var body = new
        {
            Query = searchValue,
            PageNumber = 1,
            PageSize = 10,
            Columns = new[] { "Name" },
            Sort = new { Key = "Name", Dir = "asc" },
            Filters = Array.Empty<object>()
        };
        Diagnostics.ConnectLogger.Log("API", $"POST {url}  searchValue={searchValue}");
        using var res = await _http.PostAsJsonAsync(url, body, ct);
        // Errors from reading or parsing the response yield 0, the same result as no match. Errors
        // raised while sending the request propagate.
        try
        {
            var result = await ReadEnvelopeAsync<EntitySearchResultDto>(res, ct);
            var row = result.Rows.FirstOrDefault(r =>
                string.Equals(r.Name, searchValue, StringComparison.OrdinalIgnoreCase));
            Diagnostics.ConnectLogger.Log("Publish",
                $"FindEntityByKey — match: {row?.EntityId.ToString() ?? "not found"}");
            return row?.EntityId ?? 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Uploads a PDF file as a FentaZa drawing document linked to the given parent entity.
    /// Returns the new document EntityId.
    /// </summary>
    public async Task<int> PublishDrawingDocumentAsync(
        int parentEntityId,
        string filePath,
        CancellationToken ct = default)
    {
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(parentEntityId.ToString()), "parentEntityId");
        await using var fs = File.OpenRead(filePath);
        var fileContent = new StreamContent(fs);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        form.Add(fileContent, "file", Path.GetFileName(filePath));

        using var response = await _http.PostAsync(Wid("documents/publish-drawing"), form, ct);
        var result = await ReadEnvelopeAsync<DrawingDocumentResult>(response, ct);
        // Both a false Success and a missing or non-positive DocumentEntityId are failures, using
        // the server's Error text when given.
        if (!result.Success || result.DocumentEntityId is not > 0)
            throw new InvalidOperationException(result.Error ?? "Drawing document publication failed.");
        return result.DocumentEntityId.Value;
    }

    /// <summary>
    /// Response shape for drawing publication, bound through the case-insensitive options.
    /// </summary>
    private sealed class DrawingDocumentResult
    {
        public bool Success { get; set; }
        public int? DocumentEntityId { get; set; }
        public string? Error { get; set; }
    }

    public async Task SetDrawingRevisionAsync(
        int documentId,
        string revision,
        CancellationToken ct = default)
    {
        // Re-reads the entity definition each time it is called. Used once before the change and
        // once after it to confirm the result.
        async Task<System.Text.Json.JsonElement> GetAsync()
        {
            using var resGet = await _http.GetAsync(Wid($"entities/definitions/{documentId}"), ct);
            return await ReadEnvelopeAsync<System.Text.Json.JsonElement>(resGet, ct);
        }

        var definition = await GetAsync();
        // A null revision is treated as "". When the stored revision already equals the requested
        // one, no update is sent.
        var current = definition.GetProperty("revision").GetString() ?? "";
        if (current == revision) return;

        // Sends the version id and revision just read as expected values, so the server can refuse
        // the change if the entity moved on in between.
        using var response = await _http.PutAsJsonAsync(
            Wid($"entities/{documentId}/revision"),
            new
            {
                Revision = revision,
                ExpectedEntityVerId = definition.GetProperty("entityVerId").GetInt32(),
                ExpectedRevision = current
            },
            ct);
        await ReadEnvelopeAsync<System.Text.Json.JsonElement>(response, ct);
        // A fresh read confirms the server kept the requested revision; any other value raises an
        // error.
        var verified = await GetAsync();
        if (verified.GetProperty("revision").GetString() != revision)
            throw new InvalidOperationException("The drawing document revision was not preserved.");
    }

    /// <summary>
    /// Attaches a PDF directly to an existing drawing document entity.
    /// </summary>
    public async Task UploadFileToEntityAsync(
        int entityId,
        string filePath,
        CancellationToken ct = default)
    {
        // Unlike PublishDrawingDocumentAsync, this attaches to an existing entity and returns
        // nothing; failures surface through EnsureOkAsync.
        var url = Wid("documents/upload-file-to-document");

        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(entityId.ToString()), "DocumentEntityId");
        await using var fs = File.OpenRead(filePath);
        var fileContent = new StreamContent(fs);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        form.Add(fileContent, "File", Path.GetFileName(filePath));

        Diagnostics.ConnectLogger.Log("API", $"POST {url}  entityId={entityId}  file={Path.GetFileName(filePath)}");
        using var res = await _http.PostAsync(url, form, ct);
        await EnsureOkAsync(res, ct);
    }

    // ── Auth token header management ──────────────────────────────────────────

    public void SetBearerToken(string token)
    {
        // Setting a token ends key mode, so the workspace lookups go back to calling Core.
        _keyWorkspace = null;
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }
    public void ClearBearerToken()
    {
        // Also ends key mode; SetKeyConnection relies on this before storing its workspace.
        _keyWorkspace = null;
        _http.DefaultRequestHeaders.Authorization = null;
    }

    /// <summary>
    /// Later calls read the new settings. Key mode stays active only if CoreBaseUrl is unchanged.
    /// </summary>
    public void UpdateConnection(ConnectionSettings settings) => _connection = settings;

    private async Task<HttpResponseMessage> PostAuthenticationAsync(
        string url, object payload, CancellationToken ct)
    {
        // Request bodies are built by JsonContent from the anonymous objects the callers pass.
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(payload),
        };
        // Explicitly override connectivity-only default credentials for this request.
        request.Headers.TryAddWithoutValidation("Authorization", string.Empty);
        // The caller owns the returned response and disposes it; the request message is disposed
        // when this method returns.
        return await _http.SendAsync(request, ct);
    }

    // ── Envelope helpers ──────────────────────────────────────────────────────

    private string Wid(string path)
    {
        // Prefer the workspace's TenantApiBaseUrl; fall back to CoreBaseUrl when it is not set.
        var baseUrl = string.IsNullOrWhiteSpace(_connection.TenantApiBaseUrl)
            ? _connection.CoreBaseUrl
            : _connection.TenantApiBaseUrl;
        // Example: WorkspaceId 7 and "imports/defs" give "{base}/api/wid/7/imports/defs"; a
        // trailing slash on the base is dropped, as the other calls drop it.
        return $"{baseUrl.TrimEnd('/')}/api/wid/{_connection.WorkspaceId}/{path}";
    }

    /// <summary>
    /// Used by every data-returning call. It logs the status and address, and logs the body only
    /// when not sensitive. It then requires a non-empty body, a success status, Ok true and
    /// non-null Data.
    /// </summary>
    private async Task<T> ReadEnvelopeAsync<T>(
        HttpResponseMessage res,
        CancellationToken ct,
        bool sensitive = false,
        bool includeFailureReason = false)
    {
        var body = await res.Content.ReadAsStringAsync(ct);
        Diagnostics.ConnectLogger.Log("API", $"{(int)res.StatusCode} {res.RequestMessage?.Method} {res.RequestMessage?.RequestUri}");
        // Sensitive responses may carry credential material, so their bodies are never logged.
        if (!sensitive)
            Diagnostics.ConnectLogger.Log("API", "Response: " + body);
        // An empty body fails before parsing, reporting the status and address.
        if (string.IsNullOrWhiteSpace(body))
            throw new ApiException($"Empty response ({(int)res.StatusCode}) from {res.RequestMessage?.RequestUri}", res.StatusCode, null);
        try
        {
            var env = JsonSerializer.Deserialize<ApiEnvelope<T>>(body, _json);
            // A success status alone is not enough. For example, a 200 response whose envelope has
            // Ok false, or Data null, still throws.
            if (!res.IsSuccessStatusCode || env is not { Ok: true } || env.Data is null)
            {
                var detailedMessage = env?.Error?.Message ?? "Request failed.";
                // For sensitive calls without includeFailureReason, the server's message is
                // replaced by a generic authentication text.
                var safeMessage = !sensitive || includeFailureReason
                    ? detailedMessage
                    : "Authentication failed. Check the credentials and account permissions.";
                // The status inside the envelope's Error takes precedence over the HTTP status.
                // The ApiException is not a JsonException, so it passes through the catch below.
                throw new ApiException(
                    safeMessage,
                    env?.Error?.Status is { } s ? (HttpStatusCode)s : res.StatusCode,
                    env?.Error?.Code);
            }
            return env.Data;
        }
        catch (JsonException je)
        {
            // Malformed JSON is reported with up to 200 characters of the body, or only the status
            // for sensitive calls.
            var message = sensitive
                ? $"Invalid authentication response ({(int)res.StatusCode})."
                : $"Invalid JSON ({(int)res.StatusCode}): {je.Message}. Body: {body[..Math.Min(200, body.Length)]}";
            throw new ApiException(message, res.StatusCode, null);
        }
    }

    /// <summary>
    /// For calls with no data to return. Success needs only a 2xx status, and the body is ignored.
    /// </summary>
    private async Task EnsureOkAsync(HttpResponseMessage res, CancellationToken ct)
    {
        var body = await res.Content.ReadAsStringAsync(ct);
        Diagnostics.ConnectLogger.Log("API", $"{(int)res.StatusCode} {res.RequestMessage?.Method} {res.RequestMessage?.RequestUri}");
        // Log error bodies only — success bodies may be large
        if (!res.IsSuccessStatusCode)
            Diagnostics.ConnectLogger.Log("API", $"Error response: {body}", true);

        if (res.IsSuccessStatusCode) return;

        string? msg = null;
        string? code = null;
        try
        {
            // Parsing is best effort: an error body that is not an envelope falls back to the
            // reason phrase, then to a fixed text.
            var env = JsonSerializer.Deserialize<ApiEnvelope<object>>(body, _json);
            msg = env?.Error?.Message;
            code = env?.Error?.Code;
        }
        catch { }

        throw new ApiException(
            msg ?? res.ReasonPhrase ?? "Request failed.",
            res.StatusCode,
            code);
    }

    // ── Model assets ─────────────────────────────────────────────────────────

    /// <summary>
    /// Replaces the published definition's viewer assets after import instead of
    /// publishing them together with the metadata workbook.
    /// </summary>
    public async Task<ModelAssetsResult?> PublishLatestModelAssetsAsync(
        int entityId,
        int profileId,
        ModelAssetFiles? files,
        CancellationToken ct = default)
    {
        // Fetches a workspace path through the envelope helper and turns the result into a mutable
        // JsonNode for indexed access.
        async Task<System.Text.Json.Nodes.JsonNode> GetAsync(string path)
        {
            using var resGet = await _http.GetAsync(Wid(path), ct);
            var element = await ReadEnvelopeAsync<System.Text.Json.JsonElement>(resGet, ct);
            return System.Text.Json.Nodes.JsonNode.Parse(element.GetRawText())!;
        }

        // Does nothing when there are no files. The rest needs the import profile, the entity's
        // current version and, for thumbnails, the category's assigned properties.
        if (files is null || !files.HasFiles)
            return null;
        var profile = await GetAsync($"imports/defs/{profileId}");
        // settingsJson is itself a JSON string inside the profile, so it is parsed a second time.
        // A blank value leaves every option at its default.
        var settingsText = profile["settingsJson"]?.GetValue<string>();
        var settings = string.IsNullOrWhiteSpace(settingsText)
            ? null : System.Text.Json.Nodes.JsonNode.Parse(settingsText);
        var options = settings?["ModelAssets"];
        // Both switches default to true when the profile, the ModelAssets section or the key is
        // absent. When both are false, no further requests are made.
        var thumbnailEnabled = options?["PublishThumbnail"]?.GetValue<bool>() ?? true;
        var glbEnabled = options?["PublishGlb"]?.GetValue<bool>() ?? true;
        var optimizationOptions = GlbOptimizationOptions.Read(options?["GlbOptimization"]);
        if (!thumbnailEnabled && !glbEnabled)
            return null;
        var version = await GetAsync($"entities/definitions/{entityId}");
        // Assets are attached to the version current after import; a missing or non-positive id
        // stops here.
        var versionId = version["entityVerId"]?.GetValue<int>() ?? 0;
        if (versionId <= 0)
            throw new InvalidOperationException("The published model has no current version for its assets.");
        int? thumbnailId = null;
        int? glbId = null;
        // The thumbnail warning from the file set is kept only when thumbnails are enabled. A GLB
        // optimizer warning is appended later, separated by a space.
        string? warning = thumbnailEnabled ? files.ThumbnailWarning : null;
        GlbOptimizationReport? optimization = null;
        if (thumbnailEnabled && !string.IsNullOrWhiteSpace(files.ThumbnailPath))
        {
            var properties = await GetAsync($"categories/{version["categoryId"]}/assigned-properties");
            // Keeps assigned properties whose dataTypeId is 130. A positive ThumbnailPropertyDefId
            // in the profile narrows them to that one definition.
            var candidates = properties.AsArray().Where(p => p?["dataTypeId"]?.GetValue<int>() == 130).ToArray();
            var configured = options?["ThumbnailPropertyDefId"]?.GetValue<int>() ?? 0;
            if (configured > 0)
                candidates = candidates.Where(p => p!["propertyDefId"]!.GetValue<int>() == configured).ToArray();
            // Exactly one candidate must remain; zero or several raise an error rather than
            // picking one.
            if (candidates.Length != 1)
                throw new InvalidOperationException("Choose one assigned Thumbnail property in the model Import Profile before publishing thumbnails.");
            var png = await File.ReadAllBytesAsync(files.ThumbnailPath, ct);
            var thumbnail = await UploadInventorThumbnailAsync(
                entityId, versionId, candidates[0]!["propertyDefId"]!.GetValue<int>(), "Self", png, ct);
            // The upload counts only if it was not skipped, targeted this same entity and stored a
            // positive file id.
            if (thumbnail.Skipped || thumbnail.TargetEntityId != entityId || thumbnail.StoredFileId is not > 0)
                throw new InvalidOperationException("FentaZa did not replace the model thumbnail.");
            thumbnailId = thumbnail.StoredFileId;
        }
        if (glbEnabled && !string.IsNullOrWhiteSpace(files.GlbPath))
        {
            var glbBytes = await File.ReadAllBytesAsync(files.GlbPath, ct);
            // Optimization works on the bytes in memory. Its report travels back in the result,
            // and any warning joins the others.
            var optimized = GlbOptimization.Optimize(glbBytes, optimizationOptions, ct);
            optimization = optimized.Report;
            if (!string.IsNullOrWhiteSpace(optimization.Warning))
                warning = string.IsNullOrWhiteSpace(warning) ? optimization.Warning : warning + " " + optimization.Warning;
            if (optimized.Report.Applied)
            {
                // When optimization applied, the optimized bytes go to a uniquely named temp file
                // because UploadVersionAssetAsync reads from a path.
                var temporary = Path.Combine(
                    Path.GetTempPath(), "FentaZa-" + Guid.NewGuid().ToString("N") + ".glb");
                // The temp file is deleted whether or not the upload succeeds.
                try
                {
                    await File.WriteAllBytesAsync(temporary, optimized.Glb, ct);
                    glbId = await UploadVersionAssetAsync(entityId, versionId, "Viewer3D", temporary, ct);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            else
            {
                // Without optimization the original file is uploaded unchanged.
                glbId = await UploadVersionAssetAsync(entityId, versionId, "Viewer3D", files.GlbPath, ct);
            }
            // A missing or non-positive asset id means the GLB was not stored.
            if (glbId is not > 0)
                throw new InvalidOperationException("FentaZa did not replace the model GLB.");
        }
        // Ids are null for assets that were disabled or had no file. Optimization is null unless a
        // GLB was processed.
        return new ModelAssetsResult(thumbnailId, glbId, warning)
        {
            Optimization = optimization,
        };
    }
}
